using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

namespace Sollevia {
    /// <summary>
    /// Plays back a remote player's updates 0.15 s late against that player's estimated clock. It
    /// interpolates between buffered states, extrapolates at most 0.15 s when data runs out, and
    /// blends away the jump after an extrapolation.
    /// </summary>
    public class RemotePlayerNetworkComponent : EntityComponent {
        static readonly TimeSpan StoredUpdatesSpan = TimeSpan.FromSeconds(1);
        static readonly TimeSpan DelayTimeSpan = TimeSpan.FromSeconds(0.15);
        static readonly TimeSpan MaximumExtrapolation = TimeSpan.FromSeconds(0.15);
        /// <summary>
        /// How many states fit in one second of buffer at the network update rate. Example: a 1/20
        /// s rate gives 20.
        /// </summary>
        static readonly int StoredUpdatesCount = (int)(StoredUpdatesSpan.Ticks / NetworkManager.UpdateRate.Ticks);

        NetworkGamer networkGamer;
        RollingAverage clockDelta = new RollingAverage(100);
        RollingAverage clockRateDelta = new RollingAverage(100);
        Queue<PlayerState> receivedPlayerStates = new Queue<PlayerState>(StoredUpdatesCount);
        TimeSpan smoothedLastSendTime;
        bool wasAlive;
        bool prevJumped;
        bool receivedNewPacket;
        float prevExtrapolation;
        Queue<DelayedEnterPortal> delayedEnterPortals = new Queue<DelayedEnterPortal>(1);

        PlayerState? prevPlayerState;
        ErrorCorrectionInterpolator errorCorrector;

        public NetworkGamer NetworkGamer {
            get { return networkGamer; }
            set { networkGamer = value; }
        }

        public void ReceivePacket(PacketType packetType, PacketReader packetReader) {
            switch(packetType) {
                case PacketType.PlayerSettings:
                    ReceivePlayerSettings(packetReader);
                    break;
                case PacketType.PlayerUpdate:
                    ReceiveUpdate(packetReader);
                    break;
                case PacketType.PlayerLoadout:
                    ReceivePlayerLoadout(packetReader);
                    break;
                case PacketType.PlayerWeaponChanged:
                    ReceiveWeaponChanged(packetReader);
                    break;
                case PacketType.PlayerWeaponFire:
                    ReceiveWeaponFire(packetReader);
                    break;
                case PacketType.PlayerWeaponAltFire:
                    ReceiveWeaponAltFire(packetReader);
                    break;
                case PacketType.PlayerStartReload:
                    ReceiveStartReload(packetReader);
                    break;
                case PacketType.PlayerTryBlock:
                    ReceiveTryBlock(packetReader);
                    break;
                case PacketType.PlayerEnterPortal:
                    ReceiveEnterPortal(packetReader);
                    break;
            }
        }

        /// <summary>
        /// The read order must match the sender's write order field for field; any difference
        /// misreads every field that follows.
        /// </summary>
        public void ReceiveUpdate(PacketReader packetReader) {
            Player player = (Player)Entity;

            PlayerState playerState = new PlayerState();

            playerState.Position = packetReader.ReadPosition();
            playerState.Velocity = packetReader.ReadVelocity();
            playerState.RayHitPosition = packetReader.ReadPosition();
            playerState.AimDistance = packetReader.ReadShortFloat(0, 1000);
            playerState.StateFlags = (Player.StateFlag)packetReader.ReadByte();

            // A ground normal is only sent while the LegsReady flag is clear; otherwise it is Up.
            if((playerState.StateFlags & Player.StateFlag.LegsReady) == 0) {
                playerState.GroundNormal = packetReader.ReadNormal();
            } else {
                playerState.GroundNormal = Vector3.Up;
            }

            playerState.SendTime = TimeSpan.FromSeconds(packetReader.ReadSingle());

            TimeSpan localTime = Game.Instance.LocalLevelTime;

            // Work out how different this remote client's timer is from our timer.
            TimeSpan delta = localTime - playerState.SendTime;

            clockDelta.AddValue(delta);

            // Work out how different this remote client's timer is from our timer,
            // after the base difference between their times has been removed.
            TimeSpan rateDelta = delta - clockDelta.AverageValue;

            // Take an average of those time differences, so if one packet happens
            // to get some unusual lag, we won't be thrown off by it.
            clockRateDelta.AddValue(rateDelta);

            // Re-adjust the send time by that average time difference.
            rateDelta -= clockRateDelta.AverageValue;

            // Now, this is the time at which the packet should've arrived if
            // it had experienced average lag and no packet loss.
            smoothedLastSendTime = playerState.SendTime + rateDelta;

            // Dropping the oldest entries keeps the buffer at one second and leaves it in SendTime
            // order, assuming packets arrive in order.
            while(receivedPlayerStates.Count >= StoredUpdatesCount) {
                receivedPlayerStates.Dequeue();
            }

            receivedPlayerStates.Enqueue(playerState);

            receivedNewPacket = true;
        }

        /// <summary>
        /// Must be called every frame, since smoothedLastSendTime is advanced here by the frame
        /// time between packets.
        /// </summary>
        public void Update(TimeSpan elapsedTime) {
            // Advance the theoretical smoothed local time.
            smoothedLastSendTime += elapsedTime;

            // Work out the point in time we'd like to be displaying for the peer player.
            TimeSpan targetSendTime = smoothedLastSendTime - DelayTimeSpan;

            // Create a place to hold the interpolation state.
            InterpolationState interpolationState;
            float extrapolation;
            PlayerState? newPlayerState = GetInterpolatedPlayerState(targetSendTime, out interpolationState, out extrapolation);

            if(newPlayerState.HasValue) {
                // If we're just starting to extrapolate again or if we're starting with a new velocity,
                // then set up interpolation to the old extrapolation position.
                if(receivedNewPacket && prevPlayerState != null && prevExtrapolation != 0) {
                    errorCorrector.SetPreviousState(prevPlayerState.Value, Math.Abs(prevExtrapolation));
                }

                // Set the new position into View.
                PlayerState state = newPlayerState.Value;

                // Lerp between the last state and the new state if necessary
                if(errorCorrector.Active) {
                    state = errorCorrector.InterpolateTo(state, elapsedTime);
                }

                // Changes for the player aren't run by the EntitySystem, but we
                // still want them to be done because it affects other things we're
                // going to do, so do them now
                bool isAlive = (state.StateFlags & Player.StateFlag.Alive) != 0;
                bool jumped = (state.StateFlags & Player.StateFlag.Jumping) != 0;

                // Just restarted live - need to respawn
                if(isAlive) {
                    // Respawn runs only on the dead-to-alive frame, so it happens once per life.
                    if(!wasAlive) {
                        ((Player)Entity).Respawn();
                    }
                }

                // The Jumping flag stays set across several packets; only its first frame counts
                // as a jump, and later frames have the flag cleared.
                if(jumped) {
                    if(!prevJumped) {
                        state.StateFlags |= Player.StateFlag.Jumping;
                    } else {
                        state.StateFlags &= ~Player.StateFlag.Jumping;
                    }
                }

                wasAlive = isAlive;
                prevJumped = jumped;

                SetPlayerState(state);
            } else {
                // With no data there is no last shown state, so the next packet won't start an
                // error correction.
                prevPlayerState = null;
            }

            // Portal entries are delayed to the same playback time as movement, so the teleport
            // lines up with the shown position. Only one is handled per frame.
            if(delayedEnterPortals.Count > 0) {
                DelayedEnterPortal delayedEnterPortal = delayedEnterPortals.Peek();

                if(delayedEnterPortal.SendTime <= targetSendTime) {
                    delayedEnterPortal.Portal.EntityEnter(Entity);
                    delayedEnterPortals.Dequeue();
                }
            }

            receivedNewPacket = false;
            prevExtrapolation = extrapolation;
        }

        /// <summary>
        /// Finds the pair of buffered states around sendTime. If one side is missing it
        /// extrapolates from the nearest state, limited to ±MaximumExtrapolation; a negative value
        /// means the playback time is before the oldest state.
        /// </summary>
        private PlayerState? GetInterpolatedPlayerState(
                TimeSpan sendTime,
                out InterpolationState interpolationState,
                out float extrapolation) {

            PlayerState? lastPlayerState = null;
            PlayerState? nextPlayerState = null;
            extrapolation = 0;

            // Relies on the queue being ordered by SendTime, stopping at the first state that is
            // later than sendTime.
            foreach(PlayerState playerState in receivedPlayerStates) {
                if(playerState.SendTime > sendTime) {
                    nextPlayerState = playerState;
                    break;
                }

                lastPlayerState = playerState;
            }

            // First, work out the easy cases: we don't have the required data.
            if(lastPlayerState == null && nextPlayerState == null) {
                interpolationState = InterpolationState.None;
                return null;
            }
            if(lastPlayerState == null || nextPlayerState == null) {
                PlayerState extrapolationState;
                if(lastPlayerState == null) {
                    extrapolationState = nextPlayerState.Value;
                    interpolationState = InterpolationState.Behind;
                } else {
                    extrapolationState = lastPlayerState.Value;
                    interpolationState = InterpolationState.Ahead;
                }

                TimeSpan timeDiff = sendTime - extrapolationState.SendTime;
                extrapolation = MathHelper.Clamp((float)timeDiff.TotalSeconds, -(float)MaximumExtrapolation.TotalSeconds, (float)MaximumExtrapolation.TotalSeconds);

                extrapolationState.SendTime = sendTime;
                Vector3 projectionDist = extrapolation * extrapolationState.Velocity;
                extrapolationState.Position += projectionDist;
                extrapolationState.RayHitPosition += projectionDist;

                return extrapolationState;
            }

            interpolationState = InterpolationState.WithinRange;

            // Like Respawning, if the state transistion is from Dead to Alive,
            // we just go straight to that state, no tweening required.
            if(((lastPlayerState.Value.StateFlags & Player.StateFlag.Alive) == 0) &&
                    ((nextPlayerState.Value.StateFlags & Player.StateFlag.Alive) != 0)) {
                return nextPlayerState.Value;
            }

            // Work how far we are between the last two update packets.
            double d = sendTime.TotalSeconds;
            double dLast = lastPlayerState.Value.SendTime.TotalSeconds;
            double dNext = nextPlayerState.Value.SendTime.TotalSeconds;
            // dNext is greater than dLast here, so the division is safe. Example: sendTime 1.05
            // between 1.0 and 1.1 gives w = 0.5.
            float w = (float)((d - dLast) / (dNext - dLast));

            // Do the interpolation by w.
            return new PlayerState() {
                SendTime = sendTime,
                Position = Vector3.Lerp(lastPlayerState.Value.Position, nextPlayerState.Value.Position, w),
                Velocity = Vector3.Lerp(lastPlayerState.Value.Velocity, nextPlayerState.Value.Velocity, w),
                RayHitPosition = Vector3.Lerp(lastPlayerState.Value.RayHitPosition, nextPlayerState.Value.RayHitPosition, w),
                AimDistance = MathHelper.Lerp(lastPlayerState.Value.AimDistance, nextPlayerState.Value.AimDistance, w),
                StateFlags = nextPlayerState.Value.StateFlags,
                GroundNormal = Vector3.Lerp(lastPlayerState.Value.GroundNormal, nextPlayerState.Value.GroundNormal, w)
            };
        }

        private void SetPlayerState(PlayerState playerState) {
            Player player = (Player)Entity;

            player.Position = playerState.Position;
            player.Velocity = playerState.Velocity;
            // Remote players aim from their current eye position, since eye positions aren't sent.
            player.AimEyePosition = player.EyePosition;
            player.RayHitPosition = playerState.RayHitPosition;
            player.OnGround = (playerState.StateFlags & Player.StateFlag.OnGround) != 0;
            player.Jumped = (playerState.StateFlags & Player.StateFlag.Jumping) != 0;

            // aimDir may stay zero if the hit point is at the eye, which puts the aim point at the
            // eye.
            Vector3 aimDir = player.RayHitPosition - player.EyePosition;
            Util.SafeNormalize(ref aimDir);
            player.AimPosition = player.EyePosition + (aimDir * playerState.AimDistance);

            player.GroundNormal = playerState.GroundNormal;

            prevPlayerState = playerState;
        }

        public void ReceivePlayerLoadout(PacketReader packetReader) {
            Player player = (Player)Entity;

            // Helmet and Vest
            player.HasHelmet = packetReader.ReadBoolean();
            player.HasVest = packetReader.ReadBoolean();

            // Weapons
            player.RemoveWeapons();
            int weaponsCount = (int)packetReader.ReadByte();
            for(int i = 0; i < weaponsCount; i++) {
                WeaponType type = (WeaponType)packetReader.ReadSByte();
                byte ammoInClip = packetReader.ReadByte();
                byte spareAmmo = packetReader.ReadByte();
                if(!Enum.IsDefined(typeof(WeaponType), type)) {
                    continue;
                }
                Weapon weapon = EntityManager.Instance.GetWeapon(type);
                weapon.AmmoInClip = ammoInClip;
                weapon.SpareAmmo = spareAmmo;
                player.AddWeapon(weapon);
            }

            WeaponType selectedWeapon = (WeaponType)packetReader.ReadSByte();
            // None is sent when no weapon is selected, and it leaves the current selection alone.
            if(selectedWeapon != WeaponType.None && Enum.IsDefined(typeof(WeaponType), selectedWeapon)) {
                player.SelectWeapon(selectedWeapon);
            }
        }

        public void ReceivePlayerSettings(PacketReader packetReader) {
            Player player = (Player)Entity;

            player.Name = packetReader.ReadString();
            player.PlayerColor = packetReader.ReadColor();
            player.Team = (Team)packetReader.ReadByte();
        }

        public void ReceiveWeaponChanged(PacketReader packetReader) {
            Player player = (Player)Entity;

            WeaponType newWeapon = (WeaponType)packetReader.ReadSByte();
            if(Enum.IsDefined(typeof(WeaponType), newWeapon)) {
                player.SelectWeapon(newWeapon);
            }
        }

        public void ReceiveWeaponFire(PacketReader packetReader) {
            Player player = (Player)Entity;

            // The ammo bytes are only read when a weapon is selected; the same holds for alt fire
            // and block below.
            if(player.SelectedWeapon != null) {
                // Setting animations, playing sounds, and reducing ammo is done locally
                player.WeaponFire();

                // However, remote players haven't actually been registered as having fired the weapon,
                // so we just apply the weapon fire the player sent to us.
                player.SelectedWeapon.AmmoInClip = packetReader.ReadByte();
                player.SelectedWeapon.SpareAmmo = packetReader.ReadByte();
            }
        }

        public void ReceiveWeaponAltFire(PacketReader packetReader) {
            Player player = (Player)Entity;

            if(player.SelectedWeapon != null) {
                player.WeaponAltFire();
                player.SelectedWeapon.AmmoInClip = packetReader.ReadByte();
                player.SelectedWeapon.SpareAmmo = packetReader.ReadByte();
            }
        }

        public void ReceiveStartReload(PacketReader packetReader) {
            Player player = (Player)Entity;
            player.StartReload();
        }

        private void ReceiveTryBlock(PacketReader packetReader) {
            Player player = (Player)Entity;

            Katana katana = player.SelectedWeapon as Katana;
            if(katana != null) {
                katana.TryBlock = packetReader.ReadBoolean();
            }
        }

        public void ReceiveEnterPortal(PacketReader packetReader) {
            byte portalIndex = packetReader.ReadByte();

            TimeSpan sendTime = TimeSpan.FromSeconds(packetReader.ReadSingle());

            List<Portal> portals = ComponentBase<BlockManager>.Instance.Portals;
            // Out-of-range indices are dropped, because portal lists may differ between peers.
            if(portalIndex < portals.Count) {
                Portal portal = portals[portalIndex];

                DelayedEnterPortal item;
                item.SendTime = sendTime;
                item.Portal = portal;
                delayedEnterPortals.Enqueue(item);
            }
        }
    }
}
