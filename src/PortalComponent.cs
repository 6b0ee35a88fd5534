/*
 * Carries an entity through a portal over a short timed transit. EnterPortal hides the entity,
 * disables its rigid body and character controller, works out the exit pose and velocity, and
 * starts a looping sound and a one-shot timer. Update moves the entity between entrance and exit
 * positions and turns a chasecam player's crosshair. When the timer finishes, ExitPortal restores
 * visibility and physics, applies the exit pose and velocity, stops the sound and notifies the
 * exit portal and listeners.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Sollevia
{
    public class PortalComponent : EntityComponent
    {
        public event PortalEventHandler EnterPortalEvent;
        public event PortalEventHandler ExitPortalEvent;

        bool inPortal;
        GameTimer transitTime;
        Matrix entranceMatrix;
        Matrix exitMatrix;
        Vector3 exitVelocity;
        Portal entrancePortal;
        Portal exitPortal;
        Portal justExitedPortal;
        Cue portalSound;

        public bool InPortal { get { return inPortal; } }

        public Portal JustExitedPortal
        {
            get { return justExitedPortal; }
            set { justExitedPortal = value; }
        }

        public Matrix ExitMatrix { get { return exitMatrix; } }
        public Vector3 ExitVelocity { get { return exitVelocity; } }

        public override void Reset()
        {
            inPortal = false;
            transitTime.Stop();
        }

        public void EnterPortal(Portal portal)
        {
            inPortal = true;
            entity.Visible = false;

            RigidBodyComponent rigidBody = entity.GetComponent<RigidBodyComponent>();
            if (rigidBody != null)
                rigidBody.Enabled = false;

            CharacterControllerComponent characterController =
                entity.GetComponent<CharacterControllerComponent>();
            if (characterController != null)
                characterController.Enabled = false;

            entranceMatrix = entity.WorldMatrix;
            // The exit pose is the current pose followed by the portal transform. Velocity uses
            // TransformNormal, so the transform's translation is not applied to it.
            exitMatrix = entity.WorldMatrix * portal.PortalTransform;
            exitVelocity = Vector3.TransformNormal(entity.Velocity, portal.PortalTransform);

            // Transit time grows with the square root of the distance: portals 100 units apart
            // give 0.1 × 10 = 1 second.
            transitTime = new GameTimer(
                    System.TimeSpan.FromSeconds(0.1 * System.Math.Sqrt(portal.PortalDistance))
                    );
            transitTime.PlayOnce();

            entrancePortal = portal;
            exitPortal = portal.ExitPortal;

            portalSound = SoundManager.Instance.Play3DCue("Portal Loop", entity, true);

            if (EnterPortalEvent != null)
                EnterPortalEvent(portal);
        }

        void ExitPortal()
        {
            justExitedPortal = exitPortal;
            inPortal = false;
            entity.Visible = true;

            RigidBodyComponent rigidBody = entity.GetComponent<RigidBodyComponent>();
            if (rigidBody != null)
                rigidBody.Enabled = true;

            CharacterControllerComponent characterController =
                entity.GetComponent<CharacterControllerComponent>();
            if (characterController != null)
                characterController.Enabled = true;

            // The pose and velocity worked out at entry are applied now, not recalculated.
            entity.WorldMatrix = exitMatrix;
            entity.Velocity = exitVelocity;

            portalSound.Stop(AudioStopOptions.AsAuthored);
            portalSound = null;

            exitPortal.OnEntityExitPortal(entity);

            if (ExitPortalEvent != null)
                ExitPortalEvent(exitPortal);
        }

        public void Update(System.TimeSpan elapsedTime)
        {
            float t = transitTime.TimeFraction;
            // Smoothstep easing: t = 0.25 becomes 0.15625 and t = 0.5 stays 0.5, so movement
            // starts and ends slowly but still runs fully from entrance to exit.
            t = 3 * t * t - 2 * t * t * t;
            Vector3 position = Vector3.Lerp(entranceMatrix.Translation, exitMatrix.Translation, t);
            entity.Position = position;

            Player player = entity as Player;
            if (player != null && player.ControlStyle == ControlStyle.Chasecam)
            {
                // Rotate the chasecam's X & Y.
                double frameFraction = elapsedTime.TotalSeconds / transitTime.TimerInterval.TotalSeconds;
                Vector2 crosshairPos = player.CrosshairNormalisedPosition;
                double theta = System.Math.Atan2(crosshairPos.Y, crosshairPos.X);
                double r = crosshairPos.Length();

                // Quarter-turn difference between the two portals' block rotations, offset by two
                // and wrapped: entrance 3 and exit 0 give 5, wrapped to 1.
                int rotateCount = entrancePortal.Block.BlockRotation -
                        exitPortal.Block.BlockRotation + 2;
                if (rotateCount > 2)
                    rotateCount -= 4;

                // Each frame adds its share of the total turn, so across the transit the crosshair
                // angle changes by rotateCount quarter turns while its distance r from the centre
                // is kept.
                theta += frameFraction * (rotateCount * MathHelper.PiOver2);

                crosshairPos.X = (float)(System.Math.Cos(theta) * r);
                crosshairPos.Y = (float)(System.Math.Sin(theta) * r);

                player.CrosshairNormalisedPosition = crosshairPos;
            }

            if (transitTime.AddTime(elapsedTime))
            {
                ExitPortal();
            }
        }
    }
}
