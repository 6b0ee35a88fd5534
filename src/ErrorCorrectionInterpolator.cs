using System;
using Microsoft.Xna.Framework;

namespace Sollevia {
    /// <summary>
    /// Blends from where a remote player would have been if left uncorrected towards the newly
    /// computed state, over a set time, so corrections don't jump.
    /// </summary>
    public struct ErrorCorrectionInterpolator {
        PlayerState prevPlayerState;
        float timeToReachTarget;
        float currentTime;

        /// <summary>
        /// Turns inactive once the blend time runs out, or when a respawn resets it.
        /// </summary>
        public bool Active {
            get { return timeToReachTarget > 0; }
        }

        /// <summary>
        /// time must be positive, or Active stays false and the blend never runs.
        /// </summary>
        public void SetPreviousState(PlayerState state, float time) {
            prevPlayerState = state;
            timeToReachTarget = time;
            currentTime = 0;
        }

        public PlayerState InterpolateTo(PlayerState targetPlayerState, TimeSpan elapsedTime) {
            currentTime += (float)elapsedTime.TotalSeconds;

            // A dead-to-alive change snaps to the target straight away, because blending from the
            // death position would slide the player across the map.
            bool justRespawned = ((prevPlayerState.StateFlags & Player.StateFlag.Alive) == 0) &&
                                    ((targetPlayerState.StateFlags & Player.StateFlag.Alive) != 0);

            if(currentTime < timeToReachTarget && !justRespawned) {
                // Project the player state as it would be if it wasn't corrected
                Vector3 projectionAmount = prevPlayerState.Velocity * currentTime;

                // Calculate the amount we need to tween the values so they're
                // fluid.
                float amount = currentTime / timeToReachTarget;

                // Now work out a new player state halfway between (or places along)
                // the projection, and the new target player state.
                return new PlayerState() {
                    SendTime = targetPlayerState.SendTime,
                    Position = Vector3.Lerp(prevPlayerState.Position + projectionAmount, targetPlayerState.Position, amount),
                    Velocity = Vector3.Lerp(prevPlayerState.Velocity, targetPlayerState.Velocity, amount),
                    RayHitPosition = Vector3.Lerp(prevPlayerState.RayHitPosition + projectionAmount, targetPlayerState.RayHitPosition, amount),
                    AimDistance = MathHelper.Lerp(prevPlayerState.AimDistance, targetPlayerState.AimDistance, amount),

                    // We can't tween certain values and such as StateFlags so they
                    // just become what they are in the target player state.
                    StateFlags = targetPlayerState.StateFlags,
                    GroundNormal = Vector3.Lerp(prevPlayerState.GroundNormal, targetPlayerState.GroundNormal, amount)
                };
            }

            // If we're passed the amount of time to reach the target, of if the last state
            // and the current state are uneven, reset everything to normal.
            currentTime = 0;
            // Zero blend time makes Active false, so the caller stops calling until
            // SetPreviousState runs again.
            timeToReachTarget = 0;

            // And return the original state
            return targetPlayerState;
        }
    }
}
