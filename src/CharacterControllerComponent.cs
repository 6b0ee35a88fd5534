/*
 * Moves a player's capsule with its own kinematic integration rather than a physics solver.
 * Synchronize trades state between the Player entity and private position and velocity copies, and
 * reads input and jump presses. UpdateInThread then applies ground or air acceleration, speed
 * caps, jumps and wall jumps, gravity, and push-out collision resolution, and finally writes the
 * result to the rigid body. A position or velocity on the entity that differs from the value last
 * exchanged is treated as set by other code and wins over the simulated one. Remote players are
 * only placed, never simulated.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// A component that wraps a RigidBody instance and implements
    /// movement constraints, such as walking speed, maximum slope,
    /// gravity, and jumps.
    /// </summary>
    class CharacterControllerComponent : EntityComponent
    {
        public const float PlayerRadius = 2.5f;
        public const float PlayerHeight = 7.0f;

        private const float moveSpeed = 22.0f;
        private const float groundAcceleration = 200.0f;
        private const float airAcceleration = 10.0f;
        private const float jumpHeight = 5.0f;
        private const float maxSlopeAngle = 60.0f;

        /// <summary>
        /// About -98 units per second squared, downward.
        /// </summary>
        private static readonly Vector3 gravity = new Vector3(0.0f, -4.0f * 9.8f * 2.5f, 0.0f);
        /// <summary>
        /// cos 60 degrees = 0.5. A contact normal whose Y exceeds this counts as ground; anything
        /// flatter counts as wall.
        /// </summary>
        private static readonly float maxSlopeValue = (float)Math.Cos(MathHelper.ToRadians(maxSlopeAngle));
        /// <summary>
        /// sqrt(2 * 98 * 5) ≈ 31.3 units per second, the launch speed that peaks at jumpHeight
        /// under this gravity.
        /// </summary>
        private static readonly float jumpSpeed = (float)Math.Sqrt(2.0f * -gravity.Y * jumpHeight);
        private static readonly TimeSpan jumpCooldownTime = TimeSpan.FromSeconds(0.1);
        private static readonly TimeSpan katanaCooldownTime = TimeSpan.FromSeconds(0.5);

        private enum CollisionState
        {
            OnGround = 0,
            InAir,
            TouchingWall,
        }

        /// <summary>
        /// TryingToJump is a buffered press, Cooldown blocks new presses, and Jumping lasts only
        /// until the next Synchronize turns it back to None.
        /// </summary>
        private enum JumpState
        {
            TryingToJump = 0,
            Cooldown,
            Jumping,
            None
        }

        /// <summary>
        /// Shared by all controllers and pre-incremented in Initialize, so each rigid body gets its
        /// own SystemGroup value starting at 1.
        /// </summary>
        private static int rigidBodySystemGroupCount = 0;

        public static float MoveSpeed { get { return moveSpeed; } }
        public static float JumpSpeed { get { return jumpSpeed; } }

        private RigidBody rigidBody;
        public RigidBody RigidBody { get { return rigidBody; } }

        /// <summary>
        /// The setter is only queued until Synchronize, so reading right after a set still returns
        /// the old state.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return rigidBody.Enabled;
            }
            set
            {
                queuedEnabled = value;
            }
        }

        private CollisionState collisionState = CollisionState.OnGround;
        private Vector3 lastCollisionNormal = Vector3.Zero;
        private JumpState jumpState = JumpState.None;
        private TimeSpan jumpTimer;

        private bool queuedEnabled = true;

        /// <summary>
        /// These are the values last exchanged with the entity. A mismatch in Synchronize means
        /// other code changed the entity.
        /// </summary>
        private Vector3 prevPosition;
        private Vector3 prevVelocity;

        /// <summary>
        /// The simulated state. UpdateInThread advances it, and it reaches the entity only through
        /// Synchronize.
        /// </summary>
        private Vector3 position;
        private Vector3 velocity;
        private Vector3 moveDir;
        private Player.StateFlag stateFlags;
        /// <summary>
        /// An offset added to position once, at the next Synchronize of a local player, and then
        /// cleared.
        /// </summary>
        private Vector3 animationMove = Vector3.Zero;
        public Vector3 AnimationMove { get { return animationMove; } set { animationMove = value; } }

        private Vector3 groundNormal = Vector3.UnitY;

        public override void Initialize()
        {
            rigidBody = new RigidBody();
            // Starts in the dead layer. Synchronize switches the layer to match Player.Alive.
            rigidBody.PhysicsLayer = PhysicsLayer.CharacterDead;
            rigidBody.SystemGroup = ++rigidBodySystemGroupCount;
            // The segment runs from 2.5 to 4.5 above the body position, and the 2.5 radius makes
            // the capsule span heights 0 to 7, so position is at the feet.
            rigidBody.AddShape(new CollisionCapsule(Vector3.UnitY * PlayerRadius,
                                                    Vector3.UnitY * (PlayerHeight - PlayerRadius),
                                                    PlayerRadius));
            rigidBody.Entity = Entity;
        }

        public void Synchronize()
        {
            rigidBody.Enabled = queuedEnabled;
            if (!rigidBody.Enabled) return;

            Player player = (Player)entity;

            // The entity's position was changed elsewhere, so adopt it. Otherwise push the
            // simulated position onto the entity.
            if (entity.Position != prevPosition)
            {
                position = entity.Position;
            }
            else
            {
                entity.Position = position;
            }
            prevPosition = position;

            // An outside velocity change sends the character airborne and puts jumping on a 0.5 s
            // cooldown. The cooldown only runs down while the legs are ready.
            if (entity.Velocity != prevVelocity)
            {
                velocity = entity.Velocity;
                collisionState = CollisionState.InAir;
                jumpState = JumpState.Cooldown;
                jumpTimer = katanaCooldownTime;
            }
            else
            {
                if (!player.OnGround && collisionState == CollisionState.OnGround)
                {
                    // Reads the entity's vertical speed before entity.Velocity below is set to the
                    // simulated one.
                    player.OnHitGround(Math.Abs(player.Velocity.Y));
                }

                entity.Velocity = velocity;
            }
            prevVelocity = velocity;

            // Only local players feed input and jump presses into the simulation. Remote ones just
            // mirror what the network sets on the entity.
            if (player.PlayerType != PlayerType.Remote)
            {
                // Set before Jumping is reset below, so Jumped is true for exactly one Synchronize
                // after a jump.
                player.Jumped = (jumpState == JumpState.Jumping);
                player.OnGround = (collisionState == CollisionState.OnGround);

                position += animationMove;
                animationMove = Vector3.Zero;
                stateFlags = player.StateFlags;
                // Maps the 2D input onto the horizontal XZ plane.
                moveDir = new Vector3(player.MoveDirection.X, 0.0f, player.MoveDirection.Y);
                if (player.ControlStyle == ControlStyle.Chasecam)
                {
                    Vector3 ld = player.LookDirection;
                    // The yaw turns input pointing along -Z toward the horizontal look direction.
                    // Example: looking along +X gives atan2(-1, 0) = -90 degrees, which maps
                    // forward input onto +X. Vertical look has no effect.
                    float lookYaw = (float)Math.Atan2(-ld.X, -ld.Z);
                    Quaternion yawOrientation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, lookYaw);
                    moveDir = Vector3.Transform(moveDir, yawOrientation);
                }

                // A press is only taken from None, which ignores presses during a buffered jump or
                // a cooldown.
                if (jumpState == JumpState.None)
                {
                    if (player.IsActionPressed(InputAction.Jump))
                    {
                        jumpState = JumpState.TryingToJump;
                        jumpTimer = jumpCooldownTime;
                    }
                }
                else if (jumpState == JumpState.Jumping)
                {
                    jumpState = JumpState.None;
                    jumpTimer = TimeSpan.Zero;
                }

                player.GroundNormal = groundNormal;
            }

            // The layer is written only when it differs, so the rigid body is not touched every
            // frame.
            if (player.Alive)
            {
                if (rigidBody.PhysicsLayer != PhysicsLayer.CharacterAlive)
                    rigidBody.PhysicsLayer = PhysicsLayer.CharacterAlive;
            }
            else
            {
                if (rigidBody.PhysicsLayer != PhysicsLayer.CharacterDead)
                    rigidBody.PhysicsLayer = PhysicsLayer.CharacterDead;
            }
        }

        public void DrawDebug(Camera camera)
        {
        }

        public void UpdateInThread(TimeSpan elapsedTime)
        {
            if (!rigidBody.Enabled) return;
            // Remote players' positions come from the network through Synchronize. Only the rigid
            // body is moved.
            if (((Player)Entity).PlayerType == PlayerType.Remote)
            {
                rigidBody.Position = position;
                return;
            }

            float dt = (float)elapsedTime.TotalSeconds;

            // Without LegsReady the jump state and move input are cleared, so the character can
            // only brake and fall.
            if ((stateFlags & Player.StateFlag.LegsReady) != 0)
            {
                if (jumpState == JumpState.TryingToJump ||
                    jumpState == JumpState.Cooldown)
                {
                    // Timing: a press stays buffered for 0.1 s. If it hasn't been used by then, a
                    // further 0.1 s cooldown follows before a new press counts. So pressing up to
                    // 0.1 s before landing still jumps.
                    jumpTimer -= elapsedTime;
                    if (jumpTimer <= TimeSpan.Zero)
                    {
                        if (jumpState == JumpState.TryingToJump)
                        {
                            jumpState = JumpState.Cooldown;
                            jumpTimer = jumpCooldownTime;
                        }
                        else
                        {
                            jumpState = JumpState.None;
                            jumpTimer = TimeSpan.Zero;
                        }
                    }
                }
            }
            else
            {
                jumpState = JumpState.None;
                jumpTimer = TimeSpan.Zero;
                moveDir = Vector3.Zero;
            }

            switch (collisionState)
            {
                case CollisionState.OnGround:
                    {
                        // First move against sideways velocities
                        Vector3 antiVelocity;

                        // antiVelocity opposes the horizontal part of velocity that is off the
                        // move direction. Example: moving along +X with velocity (0,0,10) and dt
                        // 0.016 takes off 3.2 per frame, reaching 0 in about 4 frames.
                        Vector3 md = moveDir;
                        if (Util.SafeNormalize(ref md))
                        {
                            antiVelocity = -(velocity - md * Vector3.Dot(md, velocity));
                        }
                        else
                        {
                            // With no input antiVelocity is the velocity itself. The add below
                            // then gives a positive proj, so subtracting proj removes all
                            // horizontal velocity at once.
                            antiVelocity = velocity;
                        }
                        antiVelocity.Y = 0.0f;
                        if (antiVelocity.LengthSquared() > 1e-6)
                        {
                            antiVelocity.Normalize();
                            velocity += antiVelocity * (groundAcceleration * dt);
                            float proj = Vector3.Dot(velocity, antiVelocity);
                            // Stops the braking from overshooting past zero into the opposite
                            // direction.
                            if (proj > 0)
                            {
                                velocity -= antiVelocity * proj;
                            }
                        }

                        // Then add velocity in move direction
                        velocity += moveDir * (groundAcceleration * dt);

                        // normalize velocity to not go too fast
                        float scale = velocity.X * velocity.X + velocity.Z * velocity.Z;
                        // Caps horizontal speed at 22 and leaves Y untouched. Example: (30,0,40)
                        // has length 50, so it scales by 22/50 to (13.2,0,17.6).
                        if (scale > moveSpeed * moveSpeed)
                        {
                            scale = (float)Math.Sqrt(scale);
                            velocity.X *= moveSpeed / scale;
                            velocity.Z *= moveSpeed / scale;
                        }

                        // jump
                        if (jumpState == JumpState.TryingToJump)
                        {
                            // Jumps start only from ground. Setting InAir here also stops the
                            // ground-snap check later in this call from pulling the character back
                            // down.
                            velocity.Y = jumpSpeed;
                            collisionState = CollisionState.InAir;
                            jumpState = JumpState.Jumping;
                        }
                    }
                    break;

                // In the air the cap is the larger of the current horizontal speed and moveSpeed.
                // Steering can turn existing momentum but cannot add speed beyond it.
                case CollisionState.InAir:
                case CollisionState.TouchingWall:
                    {
                        // clamp of air moving speed
                        float max = MathHelper.Max(velocity.X * velocity.X + velocity.Z * velocity.Z,
                                                    moveSpeed * moveSpeed);

                        velocity += moveDir * (airAcceleration * dt);

                        // normalize velocity to not go too fast
                        float scale = velocity.X * velocity.X + velocity.Z * velocity.Z;
                        if (scale > max)
                        {
                            float length = (float)Math.Sqrt(scale);
                            float targetLength = (float)Math.Sqrt(max);
                            velocity.X *= targetLength / length;
                            velocity.Z *= targetLength / length;
                        }

                        // wall jump
                        if (collisionState == CollisionState.TouchingWall &&
                            jumpState == JumpState.TryingToJump &&
                            velocity.Y >= -15.0f)
                        {
                            // The launch direction is the wall normal plus the part of
                            // (velocity/22 + input) that runs along the wall, flattened. Example:
                            // normal (1,0,0), zero velocity and input (0,0,-1) give
                            // (0.707,0,-0.707) * 22 ≈ (15.6,0,-15.6), with Y set to 31.3.
                            Vector3 reflectedNormal = lastCollisionNormal;
                            Vector3 inputInfluence = velocity / moveSpeed;
                            inputInfluence += moveDir;
                            inputInfluence -= Vector3.Dot(inputInfluence, lastCollisionNormal) * lastCollisionNormal;
                            reflectedNormal += inputInfluence;
                            reflectedNormal.Y = 0.0f;
                            reflectedNormal.Normalize();
                            velocity = moveSpeed * reflectedNormal;
                            velocity.Y = jumpSpeed;

                            collisionState = CollisionState.InAir;
                            jumpState = JumpState.Jumping;
                        }
                    }
                    break;
            }

            // Applying half the gravity before and half after the move advances position with the
            // average velocity, which is exact under constant gravity.
            velocity += gravity * (dt * 0.5f);
            position += velocity * dt;
            velocity += gravity * (dt * 0.5f);

            // resolve collisions
            CollisionState prevState = collisionState;
            // ResolveCollisions rebuilds collisionState from scratch, starting at InAir.
            ResolveCollisions();

            // Stepping off a ledge or down a slope briefly loses contact. A 1-unit downward ray
            // against world detail snaps the character back onto close ground instead of letting
            // it go airborne.
            if (prevState == CollisionState.OnGround && collisionState != CollisionState.OnGround)
            {
                // try further resolving by a check below the character to determine if it should stick to the ground
                float scale;
                Vector3 normal;
                Ray down = new Ray(position, Vector3.Down);
                RigidBody contactBody;
                if (ComponentBase<PhysicsManager>.Instance.RayCast(down, 1.0f, new CollisionFilter(PhysicsLayerFlags.WorldDetail), out scale, out normal, out contactBody))
                {
                    // then there is ground directly under us that got missed
                    position = down.Position + scale * down.Direction;
                    ResolveCollisions();
                    collisionState = CollisionState.OnGround;
                }
            }
            rigidBody.Position = position;
        }

        /// <summary>
        /// Moves the rigid body to the simulated position before testing. Other characters block
        /// only while this one is alive.
        /// </summary>
        private bool DetectCollisions(out ContactInfo contact, out RigidBody contactBody)
        {
            rigidBody.Position = position;
            CollisionFilter filter = new CollisionFilter();
            filter.LayerFlags = PhysicsLayerFlags.WorldSimple |
                                PhysicsLayerFlags.InvisibleWalls;
            if (rigidBody.PhysicsLayer == PhysicsLayer.CharacterAlive)
            {
                filter.LayerFlags |= PhysicsLayerFlags.CharacterAlive;
            }
            return ComponentBase<PhysicsManager>.Instance.RigidBodyIntersection(rigidBody, filter, out contact, out contactBody);
        }

        /// <summary>
        /// Pushes the capsule out of overlaps up to 5 times, recording the last normal and the
        /// ground normal.
        /// </summary>
        private void ResolveCollisions()
        {
            collisionState = CollisionState.InAir;
            const int maxIterations = 5;
            int iteration = 0;
            lastCollisionNormal = Vector3.Zero;
            groundNormal = Vector3.UnitY;

            ContactInfo contact;
            RigidBody contactBody;
            while (DetectCollisions(out contact, out contactBody))
            {
                lastCollisionNormal = contact.Normal;
                // Invisible walls and contacts in a pass that has already found ground never set
                // TouchingWall, so they cannot start a wall jump.
                if (contact.Normal.Y > maxSlopeValue)
                {
                    collisionState = CollisionState.OnGround;
                    groundNormal = lastCollisionNormal;
                }
                else if (collisionState != CollisionState.OnGround && contactBody.PhysicsLayer != PhysicsLayer.InvisibleWalls)
                {
                    collisionState = CollisionState.TouchingWall;
                }

                // Leaves a 0.1 skin. Contacts 0.1 deep or less end resolution without moving, so
                // resting contact is still detected next frame and keeps OnGround.
                contact.Depth = contact.Depth - 0.1f;
                if (contact.Depth < 0.0f) return;

                float dot;

                if (contact.Normal.Y > maxSlopeValue)
                {
                    // Ground is resolved by lifting straight up by depth/normal.Y, so the
                    // character does not slide down slopes. Example: depth 0.3 with normal.Y 0.6
                    // lifts 0.5.
                    position.Y += contact.Depth / contact.Normal.Y;

                    dot = Vector3.Dot(velocity, contact.Normal);
                    // Adjusts only Y so that velocity runs along the slope, then drops any upward
                    // part.
                    velocity -= (dot / contact.Normal.Y) * Vector3.UnitY;
                    if (velocity.Y > 0)
                    {
                        velocity.Y = 0;
                    }
                }
                else
                {
                    // Walls push out along the normal and remove only the velocity heading into
                    // the wall.
                    position += contact.Normal * contact.Depth;

                    dot = Vector3.Dot(velocity, contact.Normal);
                    if (dot < 0.0f)
                    {
                        velocity -= dot * contact.Normal;
                    }
                }
                ++iteration;
                if (iteration >= maxIterations) return;

                // Stops once the remaining overlap is negligible.
                if (contact.Depth < 0.001f) return;
            }
        }
    }
}
