/*
 * A jump pad on a map block that launches projectiles and living characters when they touch it.
 * Initialize creates a physics trigger in the block's frame and picks the launch velocity and
 * sound from the block type. The constructor only stores the block, so Initialize must run before
 * any contact is handled. On contact, OnContact replaces most of the entity's motion with the
 * boost and notifies the game mode.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class JumpPad
    {
        /// <summary>
        /// Launch velocities in the pad's unrotated frame: each trades forward (negative Z) speed
        /// for height.
        /// </summary>
        public static readonly Vector3 LongJumpPadVelocityBoost = new Vector3(0, 50, -60);

        public static readonly Vector3 MediumJumpPadVelocityBoost = new Vector3(0, 70, -30);
        
        public static readonly Vector3 HighJumpPadVelocityBoost = new Vector3(0, 90, -5);

        private Trigger trigger;

        private Block block;

        private Vector3 velocityBoost;

        private string soundCue;

        public JumpPad(Block block)
        {
            this.block = block;
        }

        public void Initialize()
        {
            // A 4 x 1 x 4 box in block space, from (3, 0.5, 3) to (7, 1.5, 7), placed by the
            // block's world matrix.
            BoundingBox triggerRegion = new BoundingBox(
                new Vector3(
                    3f,
                    0.5f,
                    3f),
                new Vector3(
                    7f,
                    1.5f,
                    7f));
            trigger = new Trigger();
            trigger.CollisionFilter = new CollisionFilter(
                PhysicsLayerFlags.Projectile | PhysicsLayerFlags.CharacterAlive);
            trigger.WorldMatrix = block.WorldMatrix;
            trigger.Shapes.Add(new CollisionBox(triggerRegion));
 
            trigger.ContactEvent += new TriggerContactEventHandler(OnContact);

            PhysicsManager.Instance.AddTrigger(trigger);

            switch (block.BlockTypeName)
            {
                case "Long Jump Pad":
                    velocityBoost = LongJumpPadVelocityBoost;
                    soundCue = "Long Jump Pad";
                    break;
                case "Medium Jump Pad":
                    velocityBoost = MediumJumpPadVelocityBoost;
                    soundCue = "Medium Jump Pad";
                    break;
                case "High Jump Pad":
                    velocityBoost = HighJumpPadVelocityBoost;
                    soundCue = "High Jump Pad";
                    break;
                default:
                    // Any block type name other than these three throws.
                    throw new NotImplementedException();
            }

            // Rotates the boost by the block's rotation, so the launch direction follows the way
            // the pad faces.
            velocityBoost = Vector3.Transform(velocityBoost, block.Rotation);
        }

        private void OnContact(Trigger trigger, RigidBody rigidBody)
        {
            Entity entity = rigidBody.Entity;

            Vector3 currentVelocity = entity.Velocity;
            // Vertical speed is dropped and horizontal speed kept at 20%: with velocity (10, -20,
            // 0) on an unrotated long pad the result is (2, 0, 0) + (0, 50, -60) = (2, 50, -60).
            currentVelocity.Y = 0;
            currentVelocity *= 0.2f;
            currentVelocity += velocityBoost;
            entity.Velocity = currentVelocity;

            SoundManager.Instance.Play3DCue(soundCue, entity);

            GameMode.Instance.OnEntityHitJumpPad(this, entity);
        }
    }
}
