#region Using directives

using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

#endregion

namespace Sollevia
{
    #region PlayerAnimationComponent
    /// <summary>
    /// Animation component for the Player.
    /// </summary>
    public class PlayerAnimationComponent : EntityComponent
    {
        #region Animations

        /// <summary>
        /// Identifies the different player animations.
        /// </summary>
        public enum AnimationID
        {
            /// <summary>
            /// No animation.
            /// </summary>
            None = -1,

            /// <summary>
            /// The player is running forwards.
            /// </summary>
            Run = 0,

            /// <summary>
            /// The player is running backwards.
            /// </summary>
            Reverse,

            /// <summary>
            /// The player is holding a two-handed machine gun.
            /// </summary>
            HoldMg2Hands,

            /// <summary>
            /// The player is firing a two-handed machine gun.
            /// </summary>
            FireMg2Hands,

            /// <summary>
            /// The player is reloading a two-handed machine gun.
            /// </summary>
            ReloadMg2Hands,

            /// <summary>
            /// The player is holding a one-handed machine gun.
            /// </summary>
            HoldMg1Hand,

            /// <summary>
            /// The player is firing a one-handed machine gun.
            /// </summary>
            FireMg1Hand,
            
            /// <summary>
            /// The player is reloading a one-handed machine gun.
            /// </summary>
            ReloadMg1Hand,

            /// <summary>
            /// The player is jumping.
            /// </summary>
            Jump,

            /// <summary>
            /// The player is landing.
            /// </summary>
            Land,

            /// <summary>
            /// The player was hit in the front right torso.
            /// </summary>
            HitFrontRight,

            /// <summary>
            /// The player was hit in the front left torso.
            /// </summary>
            HitFrontLeft,

            /// <summary>
            /// The player is dying by exploding. The animation when a RocketLauncher is active.
            /// </summary>
            DieBalls,

            /// <summary>
            /// The player is dying by flying backwards.
            /// </summary>
            DieFlyBack,

            /// <summary>
            /// The player is holding a RocketLancher.
            /// </summary>
            HoldRl,

            /// <summary>
            /// The player is firing a RocketLancher.
            /// </summary>
            FireRl,

            /// <summary>
            /// The player is reloading a RocketLauncher.
            /// </summary>
            ReloadRl,

            /// <summary>
            /// The player is holding a katana.
            /// </summary>
            HoldKatana,

            /// <summary>
            /// The player is attacking with a katana.
            /// </summary>
            AttackKatana,

            /// <summary>
            /// The player is blocking with a katana behind his back.
            /// </summary>
            BlockKatana1,

            /// <summary>
            /// The player is blocking with a katana above his head.
            /// </summary>
            BlockKatana2,

            /// <summary>
            /// The player is holding an banana cocktail.
            /// </summary>
            HoldCocktail,

            /// <summary>
            /// The player is smoking while holding a banana cocktail.
            /// </summary>
            SmokeCocktail,

            /// <summary>
            /// The player is throwing a banana cocktail.
            /// </summary>
            ThrowCocktail,

            /// <summary>
            /// The player is lighting a banana cocktail.
            /// </summary>
            LightCocktail,

            /// <summary>
            /// The player is holding a shotgun.
            /// </summary>
            HoldShotgun,

            /// <summary>
            /// Starts the shotgun reloading.
            /// </summary>
            ReloadShotgunStart,

            /// <summary>
            /// One shell is inserted into the shotgun.
            /// </summary>
            ReloadShotgunMiddle,

            /// <summary>
            /// The shotgun is reloaded and ready to fire.
            /// </summary>
            ReloadShotgunEnd,

            /// <summary>
            /// The player is firing a shotgun.
            /// </summary>
            FireShotgun,

            /// <summary>
            /// The animation shown on the settings menu.
            /// </summary>
            SettingsAnim,

            /// <summary>
            /// The player is holding a shock rifle.
            /// </summary>
            HoldShock,

            /// <summary>
            /// The player is firing a shock rifle.
            /// </summary>
            FireShock,

            /// <summary>
            /// The player is dying by flying forwards.
            /// </summary>
            DieFlyForwards,

            /// <summary>
            /// The player is dying by flying sideways.
            /// </summary>
            DieSideways,

            /// <summary>
            /// The total number of animations.
            /// </summary>
            Count
        }

        #endregion

        #region Fields

        /// <summary>
        /// How quickly the aim will snap to a new look direction.
        /// 0.1 seconds is pretty start.
        /// </summary>
        public const float AimSmoothTime = 0.1f;

        // Maximum angle between the torso and the feet
        const float torsoRelativeLimit = MathHelper.PiOver4;

        // Maximum tilt of the player towards the ground normal
        const float torsoRotationLimit = MathHelper.PiOver4;

        // Maximum downward bend of the spine
        const float torsoBendLimit = 0.5235988f;

        // The following bones are used to articulate the player
        int hipBone = -1;
        int rightWristBone = -1;
        int leftWristBone = -1;
        int[] spineBones = new int[4] { -1, -1, -1, -1 };

        // Current upper and lower animation
        AnimationID upperAnimation = AnimationID.None;
        AnimationID lowerAnimation = AnimationID.None;
        TimeSpan machineGunAnimTime = TimeSpan.FromSeconds(0.2);

        // Whether the player was alive in the last frame, used to restart his animations when he's respawning
        bool wasAlive;

        // Whether the player was on the ground in the last frame, used to play landing animation
        bool wasOnGround;

        // Whether the player was reloading in the last frame
        bool wasReloading;

        // Whether a new shotgun shell has absorbed itself into the shotgun
        bool shotgunShellInserted;

        // Whether the katana attack has ended
        bool katanaAttackEnded;

        // The type of foot print to place on the ground
        FootPrintType footPrint;

        Matrix[] skinTransforms;
        Matrix[] worldTransforms;
        Matrix movementTransform;

        int feetAnim;
        int prevFeetAnim;
        float prevTorsoRelativeAngle;
        float torsoSmoothTime;
        float prevElevation;
        float prevLookAngleAdjustment;
        Vector3 currentUpAxis = Vector3.Up;
        GameTimer cigarPuffTimer = new GameTimer(TimeSpan.FromSeconds(10));

        // The time since the player last fired, used to keep the machine gun firing animation running
        TimeSpan timeSinceLastFire;

        // Each animation will be queued here until the next animation update
        CommandBuffer<PlayAnimationCommand> playAnimationCommands;

        // Stores information needed to update the animation in an independent thread
        AnimationPlayer animationPlayer;
        Vector3 velocity;
        Vector3 lookDirection = Vector3.UnitX;
        float lookDistance;
        Quaternion rotation;
        Player.StateFlag stateFlags;
        Vector3 groundNormal = Vector3.Up;
        Type selectedWeaponType;
        float weaponSideOffset;
        // The current banana cocktail state to select the right shooting animation (From the final update)
        BananaCocktail.State bananaState;
        bool dualWield;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the skin transformation matrices from the last update.
        /// </summary>
        public Matrix[] SkinTransforms
        {
            get { return skinTransforms; }
        }

        /// <summary>
        /// Gets the world transformation matrices from the last update.
        /// </summary>
        public Matrix[] WorldTransforms
        {
            get { return worldTransforms; }
        }

        /// <summary>
        /// Gets the movement transformation matrix from the last update.
        /// </summary>
        public Matrix MovementTransform
        {
            get { return movementTransform; }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Constructs a new Player animation component.
        /// </summary>
        public PlayerAnimationComponent()
        {
            // Cigar puff time
            cigarPuffTimer.InfiniteLoop();
        }

        /// <summary>
        /// Initializes this instance.
        /// Must be called when the parent <see cref="Player"/> has been added.
        /// </summary>
        public override void Initialize()
        {
            // Clip slots are filled in enum order, so each clip index equals its AnimationID
            // value. The model's clips must be named exactly like the enum members, and Count
            // itself gets no slot.
            string[] animationNames = new string[(int)AnimationID.Count];
            for (int i = 0; i < (int)AnimationID.Count; i++)
            {
                animationNames[i] = ((AnimationID)i).ToString();
            }
            animationPlayer = new AnimationPlayer(entity.Model, animationNames);
            skinTransforms = new Matrix[entity.Model.Bones.Count];
            worldTransforms = new Matrix[entity.Model.Bones.Count];

            // Get indices of manual bones
            hipBone = entity.Model.GetBoneIndexFromName("vertebre_1");
            rightWristBone = entity.Model.GetBoneIndexFromName("poignet_droite");
            leftWristBone = entity.Model.GetBoneIndexFromName("poignet_gauche");
            for (int i = 0; i < 4; i++)
            {
                // The loop reads bones vertebre_2 to vertebre_5 into spineBones[0..3]. vertebre_1
                // is the hip bone above.
                spineBones[i] = entity.Model.GetBoneIndexFromName("vertebre_" + (i + 2).ToString());
            }

            // We need to know when the shotgun shell has absorbed itself into the shotgun
            animationPlayer.GetClipState((int)AnimationID.ReloadShotgunStart).ClipReachedEnd += ShotgunReloadAnimationEnded;
            // Both the start and the middle reload clips report a shell inserted when they reach
            // their end.
            animationPlayer.GetClipState((int)AnimationID.ReloadShotgunMiddle).ClipReachedEnd += ShotgunReloadAnimationEnded;

            // When the katana animation has ended, we need to hide the blade.
            animationPlayer.GetClipState((int)AnimationID.AttackKatana).ClipReachedEnd += KatanaAttackAnimationEnded;

            // The rocket launcher reload animation plays at double speed
            animationPlayer.SetClipSpeedModifier((int)AnimationID.ReloadRl, 2.0f);

            // Setup command buffer for queued animations
            playAnimationCommands = new CommandBuffer<PlayAnimationCommand>(ProcessPlayAnimationCommand);
        }

        /// <summary>
        /// Processes an animation command.
        /// </summary>
        /// <param name="input">Contains information on which animation to play and how.</param>
        void ProcessPlayAnimationCommand(PlayAnimationCommand input)
        {
            animationPlayer.PlayClip((int)input.animationID, input.startBehaviour, input.endBehaviour);
        }
        #endregion

        #region Updates

        /// <summary>
        /// Synchronizes the state defining info from the player into the animation.
        /// </summary>
        public void Synchronize()
        {
            Player player = (Player)entity;

            // Calculate rotation
            Vector3 direction = player.LookDirection;
            if (player.Alive)
            {
                // Atan2(X, Z) gives the yaw around Y, with 0 along +Z. Only the change since the
                // last look direction is applied, and only while alive, so a dead player keeps his
                // last facing.
                float currentAngle = (float)Math.Atan2((double)lookDirection.X, (double)lookDirection.Z);
                float newAngle = (float)Math.Atan2((double)direction.X, (double)direction.Z);
                float angleOffset = newAngle - currentAngle;

                // Rotate by the angle difference (avoid gimbal locks)
                rotation *= Quaternion.CreateFromYawPitchRoll(angleOffset, 0.0f, 0.0f);
            }

            // Avoid copying reference type and clone
            for (int i = 0; i < entity.Model.Bones.Count; i++)
            {
                // Elements are copied one by one so that callers of SkinTransforms and
                // WorldTransforms keep stable arrays while the animation player writes into its
                // own.
                skinTransforms[i] = animationPlayer.SkinTransforms[i];
                worldTransforms[i] = animationPlayer.WorldTransforms[i];
            }
            movementTransform = animationPlayer.MovementTransform;
            entity.Rotation = rotation;
            velocity = player.Velocity;
            lookDirection = direction;
            // The distance to the ray hit is used later to correct the aim for the weapon's side
            // offset.
            lookDistance = Vector3.Distance(player.RayHitPosition, player.EyePosition);
            stateFlags = player.StateFlags;
            groundNormal = player.GroundNormal;
            Weapon weapon = player.SelectedWeapon;
            if (weapon != null)
            {
                weaponSideOffset = weapon.SideOffset;
                // Without a weapon, the previous weapon type and offset stay in effect.
                selectedWeaponType = weapon.GetType();
            }
            if (weapon is MachineGun)
            {
                dualWield = ((MachineGun)weapon).DualWield;
            }

            // Play shotgun reloading specific animations
            if (shotgunShellInserted)
            {
                // The flag is cleared first, so each clip end advances the reload by exactly one
                // shell.
                shotgunShellInserted = false;
                if (selectedWeaponType == typeof(Shotgun))
                {
                    player.OnShotgunShellInserted();
                    // Both reload clips are stopped instantly so the middle clip restarts from its
                    // first frame for every shell.
                    animationPlayer.StopClip((int)AnimationID.ReloadShotgunStart, AnimationEndBehaviour.StopInstantly);
                    animationPlayer.StopClip((int)AnimationID.ReloadShotgunMiddle, AnimationEndBehaviour.StopInstantly);

                    // If the player has fully reloaded his shotgun or cancelled the reload
                    // jump directly to the idle pose.
                    if (weapon != null && weapon.CanReload && !player.CancelReload)
                    {
                        // HoldEndFrame keeps the clip from looping, so ClipReachedEnd fires once
                        // per shell.
                        animationPlayer.PlayClip((int)AnimationID.ReloadShotgunMiddle, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.HoldEndFrame);
                    }
                    else
                    {
                        animationPlayer.PlayClip((int)AnimationID.ReloadShotgunEnd, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.StopInstantly);
                        player.OnShotgunReloadEnding();

                    }
                }
            }

            // Hide and remove katana blade when the attack has ended
            if (katanaAttackEnded)
            {
                katanaAttackEnded = false;
                Katana katana = player.GetWeapon<Katana>();
                if (katana != null)
                {
                    katana.BladeHidden = true;
                }
            }

            // Add foot print to player
            if (footPrint != FootPrintType.None)
            {
                // The footprint was detected in the update thread and is placed here, then reset
                // so it is placed only once.
                player.PlaceFootPrint(footPrint);
                footPrint = FootPrintType.None;
            }

            // Update banana cocktail state
            BananaCocktail bananaCocktail = weapon as BananaCocktail;
            if (bananaCocktail != null)
            {
                bananaState = bananaCocktail.BananaState;
            }
            
            // Play queued animations to the draw thread
            playAnimationCommands.Synchronize();
        }

        /// <summary>
        /// Updates the player animation in the update thread.
        /// </summary>
        /// <param name="elapsedTime">The time passed since the last update.</param>
        public void UpdateInThread(TimeSpan elapsedTime)
        {
            // Add to fire time
            timeSinceLastFire += elapsedTime;

            // Order matters. UpdateTorsoRotation overwrites rotation, and
            // UpdateRotationRelativeToGround then multiplies the ground tilt onto it. Swapping the
            // two would lose the tilt.
            UpdateAnimations(elapsedTime);
            UpdateTorsoRotation(elapsedTime);
            UpdateRotationRelativeToGround(elapsedTime);
            UpdateAimElevationTransforms(elapsedTime);

            // Store the time fraction of the animation before the update and after it
            // to check if the animation has passed either foot contact time
            float oldTimeFraction = 0.0f;
            if (lowerAnimation == AnimationID.Run || lowerAnimation == AnimationID.Reverse)
            {
                // The fraction is sampled before the update, so a foot contact crossed during this
                // update can be detected below.
                oldTimeFraction = animationPlayer.GetClipState((int)lowerAnimation).TimeFraction;
            }

            // While alive, update the animation and enable manual transforms on top of it
            // As a result, the hips and spine bones will be turned by us towards the aim, the other
            // ones follow the clips alone.
            animationPlayer.EnableManualTransforms = (stateFlags & Player.StateFlag.Ragdoll) == 0;
            animationPlayer.Update(elapsedTime);

            // Check for footprint
            if (lowerAnimation == AnimationID.Run || lowerAnimation == AnimationID.Reverse)
            {
                float newTimeFraction = animationPlayer.GetClipState((int)lowerAnimation).TimeFraction;
                // Contacts are at 0.25 and 0.75 of the run cycle. Reverse plays the cycle
                // mirrored, so the feet are swapped.
                if (oldTimeFraction < 0.25f && newTimeFraction >= 0.25f)
                {
                    footPrint = lowerAnimation == AnimationID.Run ? FootPrintType.Left : FootPrintType.Right;
                }
                else if (oldTimeFraction < 0.75f && newTimeFraction >= 0.75f)
                {
                    footPrint = lowerAnimation == AnimationID.Run ? FootPrintType.Right : FootPrintType.Left;
                }
            }
        }

        /// <summary>
        /// Updates the player animation in the update thread when on the menu screen.
        /// </summary>
        /// <param name="elapsedTime">The time passed since the last update.</param>
        public void UpdateMenuAnimation(TimeSpan elapsedTime)
        {
            animationPlayer.PlayClip((int)AnimationID.SettingsAnim, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.Loop);
            animationPlayer.Update(elapsedTime);
        }

        /// <summary>
        /// Sets the action for the specified player animation.
        /// </summary>
        /// <param name="animation">The animation to set.</param>
        /// <param name="blend">Whether to blend over to the new animation or transit it hardly.</param>
        void SetUpperAnimation(AnimationID animation, bool blend)
        {
            // Restarting the same looping clip would reset it every frame, so an unchanged ID does
            // nothing.
            if (animation == upperAnimation)
            {
                // This animation is already running
                return;
            }
            // Stop current animation
            if (upperAnimation != AnimationID.None)
            {
                animationPlayer.StopClip((int)upperAnimation, blend ? AnimationEndBehaviour.BlendOut : AnimationEndBehaviour.StopInstantly);
            }

            // Start new one
            upperAnimation = animation;
            if (upperAnimation != AnimationID.None)
            {
                animationPlayer.PlayClip((int)upperAnimation, blend ? AnimationStartBehaviour.BlendIn : AnimationStartBehaviour.StartInstantly,
                    AnimationEndBehaviour.Loop);
            }
        }

        /// <summary>
        /// Sets the action for the specified player animation.
        /// </summary>
        /// <param name="animation">The animation to set.</param>
        /// <param name="blend">Whether to blend over to the new animation or transit it hardly.</param>
        void SetLowerAnimation(AnimationID animation, bool blend)
        {
            if (animation == lowerAnimation)
            {
                // This animation is already running
                return;
            }

            // Stop current animation
            if (lowerAnimation != AnimationID.None)
            {
                animationPlayer.StopClip((int)lowerAnimation, blend ? AnimationEndBehaviour.BlendOut : AnimationEndBehaviour.StopInstantly);
            }

            // Start new one
            lowerAnimation = animation;
            if (lowerAnimation != AnimationID.None)
            {
                animationPlayer.PlayClip((int)lowerAnimation, blend ? AnimationStartBehaviour.BlendIn : AnimationStartBehaviour.StartInstantly,
                    AnimationEndBehaviour.Loop);
            }
        }

        /// <summary>
        /// Updates the different animations.
        /// </summary>
        /// <param name="elapsedTime">The time passed since last call.</param>
        void UpdateAnimations(TimeSpan elapsedTime)
        {
            // Do not start new animations when we're in respawn
            if ((stateFlags & Player.StateFlag.Ragdoll) == 0)
            {
                // Restart all clips again when spawning
                if (!wasAlive)
                {
                    // Every clip is cut so the respawned player starts from a clean pose.
                    animationPlayer.StopAllClips(AnimationEndBehaviour.StopInstantly);
                }

                // Upper body animations
                // Katana holding
                if (selectedWeaponType == typeof(Katana))
                {
                    SetUpperAnimation(AnimationID.HoldKatana, true);
                }
                // Chaingun firing
                else if (selectedWeaponType == typeof(MachineGun))
                {
                    bool blendIn = true;

                    // Do not start firing animation immediately when still reloading
                    if (upperAnimation == AnimationID.FireMg1Hand || upperAnimation == AnimationID.HoldMg1Hand
                        || upperAnimation == AnimationID.FireMg2Hands || upperAnimation == AnimationID.HoldMg2Hands)
                    {
                        // Once a hold or fire clip is fully weighted, switching between hold and
                        // fire is done hard instead of fading through zero.
                        if (animationPlayer.GetClipState((int)upperAnimation).Weight == 1.0f)
                        {
                            blendIn = false;
                        }
                    }

                    // If we're firing...
                    if (timeSinceLastFire <= machineGunAnimTime)
                    {
                        // The fire pose is kept for machineGunAnimTime (0.2 s) after the last
                        // shot, so continuous fire does not flicker back to holding.
                        SetUpperAnimation(dualWield ? AnimationID.FireMg2Hands : AnimationID.FireMg1Hand, blendIn);
                    }
                    // If not, just hold the weapon ready to fire
                    else
                    {
                        SetUpperAnimation(dualWield ? AnimationID.HoldMg2Hands : AnimationID.HoldMg1Hand, blendIn);
                    }
                }
                // Shotgun reloading and firing automatically controlled by the animation states
                else if (selectedWeaponType == typeof(Shotgun))
                {
                    SetUpperAnimation(AnimationID.HoldShotgun, true);
                }
                // Banana cocktail holding
                else if (selectedWeaponType == typeof(BananaCocktail))
                {
                    SetUpperAnimation(AnimationID.HoldCocktail, true);

                    // Always play the cigar animation at random intervals
                    if (cigarPuffTimer.AddTime(elapsedTime))
                    {
                        // After each puff the next interval is picked at random between 5 and 15
                        // seconds.
                        cigarPuffTimer.TimerInterval = TimeSpan.FromSeconds(Util.NextFloat(Util.Random, 5.0f, 15.0f));
                        animationPlayer.PlayClip((int)AnimationID.SmokeCocktail, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.StopInstantly);
                    }
                }
                // RocketLauncher laser and firing
                else if (selectedWeaponType == typeof(RocketLauncher))
                {
                    SetUpperAnimation(AnimationID.HoldRl, true);
                }
                // Shock rifle holding
                else if (selectedWeaponType == typeof(ShockRifle))
                {
                    SetUpperAnimation(AnimationID.HoldShock, true);
                }
                else if (selectedWeaponType == typeof(CocoFlash))
                {
                    SetUpperAnimation(AnimationID.HoldCocktail, true);
                }


                // Start jump
                if ((stateFlags & Player.StateFlag.Jumping) != 0)
                {
                    animationPlayer.PlayClip((int)AnimationID.Jump, AnimationStartBehaviour.BlendIn, AnimationEndBehaviour.HoldEndFrame);
                }

                // Start weapon firing
                if ((stateFlags & Player.StateFlag.Shooting) != 0)
                {
                    timeSinceLastFire = TimeSpan.Zero;

                    // Katana attack
                    if (selectedWeaponType == typeof(Katana))
                    {
                        animationPlayer.PlayClip((int)AnimationID.AttackKatana, AnimationStartBehaviour.BlendIn, AnimationEndBehaviour.BlendOut);
                    }
                    // Shotgun firing
                    else if (selectedWeaponType == typeof(Shotgun))
                    {
                        animationPlayer.PlayClip((int)AnimationID.FireShotgun, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.BlendOut);
                    }
                    // Coco throwing
                    else if (selectedWeaponType == typeof(CocoFlash))
                    {
                        animationPlayer.PlayClip((int)AnimationID.ThrowCocktail, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.BlendOut);
                    }
                    // Banana cocktail firing, when lighting is active, play special animation
                    else if (selectedWeaponType == typeof(BananaCocktail))
                    {
                        if (bananaState == BananaCocktail.State.Lighting)
                        {
                            animationPlayer.PlayClip((int)AnimationID.LightCocktail, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.BlendOut);
                        }
                        else if (bananaState == BananaCocktail.State.Throwing)
                        {
                            animationPlayer.PlayClip((int)AnimationID.ThrowCocktail, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.BlendOut);
                        }
                    }
                    // Rocket launcher firing
                    else if (selectedWeaponType == typeof(RocketLauncher))
                    {
                        animationPlayer.PlayClip((int)AnimationID.FireRl, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.BlendOut);
                    }
                    // Shock rifle firing
                    else if (selectedWeaponType == typeof(ShockRifle))
                    {
                        animationPlayer.PlayClip((int)AnimationID.FireShock, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.BlendOut);
                    }
                }

                // Reload weapon
                // If the player is in reload state beginning in this very frame, start reloading
                if (((stateFlags & Player.StateFlag.Reloading) != 0) && !wasReloading)
                {
                    // Chaingun and spinfusor reloading
                    if (selectedWeaponType == typeof(MachineGun))
                    {
                        // A reload clip starts only on the frame the Reloading flag turns on, not
                        // on every frame it stays on.
                        animationPlayer.PlayClip(dualWield ? (int)AnimationID.ReloadMg2Hands : (int)AnimationID.ReloadMg1Hand,
                            AnimationStartBehaviour.BlendIn, AnimationEndBehaviour.BlendOut);
                    }
                    else if (selectedWeaponType == typeof(Shotgun))
                    {
                        animationPlayer.PlayClip((int)AnimationID.ReloadShotgunStart, AnimationStartBehaviour.BlendIn, AnimationEndBehaviour.HoldEndFrame);
                    }
                    else if (selectedWeaponType == typeof(RocketLauncher))
                    {
                        animationPlayer.PlayClip((int)AnimationID.ReloadRl, AnimationStartBehaviour.BlendIn, AnimationEndBehaviour.BlendOut);
                    }
                }
                // End reloading when the state has changed in this frame
                // Stop all reloading animations
                else if (((stateFlags & Player.StateFlag.Reloading) == 0) && wasReloading)
                {
                    // Every reload clip is stopped, because the weapon that was reloading may no
                    // longer be selected.
                    animationPlayer.StopClip((int)AnimationID.ReloadMg2Hands, AnimationEndBehaviour.BlendOut);
                    animationPlayer.StopClip((int)AnimationID.ReloadMg1Hand, AnimationEndBehaviour.BlendOut);
                    animationPlayer.StopClip((int)AnimationID.ReloadShotgunStart, AnimationEndBehaviour.BlendOut);
                    animationPlayer.StopClip((int)AnimationID.ReloadShotgunMiddle, AnimationEndBehaviour.BlendOut);
                    animationPlayer.StopClip((int)AnimationID.ReloadRl, AnimationEndBehaviour.BlendOut);
                }

                // Lower body animations
                // On the ground
                if ((stateFlags & Player.StateFlag.OnGround) != 0)
                {
                    // When the player was in the air in the last frame, play landing animation
                    if (!wasOnGround)
                    {
                        animationPlayer.StopClip((int)AnimationID.Jump,  AnimationEndBehaviour.BlendOut);
                        animationPlayer.PlayClip((int)AnimationID.Land, AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.BlendOut);
                    }

                    // Update animation speeds
                    Vector3 flatten = velocity;
                    // Only horizontal speed drives the legs. For example, a speed of 10 gives a
                    // clip speed of 0.06 × 10 = 0.6.
                    float velLen = (float)Math.Sqrt(flatten.X * flatten.X + flatten.Z * flatten.Z);
                    if (velLen > AimSmoothTime)
                    {
                        if (feetAnim == 0)
                        {
                            SetLowerAnimation(AnimationID.Run, true);
                            animationPlayer.SetClipSpeedModifier((int)AnimationID.Run, 0.06f * velLen);

                            // Skip to such a frame where the foot contacts the ground
                            if (!wasOnGround)
                            {
                                // On landing the run starts at a foot contact frame instead of
                                // mid-stride.
                                animationPlayer.GetClipState((int)AnimationID.Run).TimeFraction = 0.25f;
                            }
                        }
                        else
                        {
                            SetLowerAnimation(AnimationID.Reverse, true);
                            animationPlayer.SetClipSpeedModifier((int)AnimationID.Reverse, 0.06f * velLen);

                            // Skip to such a frame where the foot contacts the ground
                            if (!wasOnGround)
                            {
                                animationPlayer.GetClipState((int)AnimationID.Reverse).TimeFraction = 0.25f;
                            }
                        }
                    }
                    else
                    {
                        SetLowerAnimation(AnimationID.None, true);
                        // Smoothing restarts so the torso eases back when the legs stop.
                        torsoSmoothTime = 0.2f;
                    }

                    // Adjust the cocktail holding animation speed to the movement
                    if (upperAnimation == AnimationID.HoldCocktail)
                    {
                        // A standing player gets speed 0, which freezes the cocktail sway.
                        animationPlayer.SetClipSpeedModifier((int)AnimationID.HoldCocktail, 0.06f * velLen);
                    }
                }
                // Not on the ground (air)
                else
                {
                    if (wasOnGround)
                    {
                        SetLowerAnimation(AnimationID.None, true);
                    }

                    // Pause the cocktail holding animation
                    if (upperAnimation == AnimationID.HoldCocktail)
                    {
                        animationPlayer.SetClipSpeedModifier((int)AnimationID.HoldCocktail, 0.0f);
                    }
                }
            }
            // If not alive, disable all animations
            else
            {
                if (wasAlive)
                {
                    animationPlayer.StopClip((int)AnimationID.Jump, AnimationEndBehaviour.BlendOut);
                }
                SetUpperAnimation(AnimationID.None, true);
                SetLowerAnimation(AnimationID.None, true);
            }

            // Update queued animations
            playAnimationCommands.UpdateInThread();

            // Update state-depending variables for the next update of this routine
            wasAlive = (stateFlags & Player.StateFlag.Ragdoll) == 0;
            // These are compared against the next frame's flags to detect landings, respawns and
            // reload starts and ends.
            wasOnGround = (stateFlags & Player.StateFlag.OnGround) != 0;
            wasReloading = (stateFlags & Player.StateFlag.Reloading) != 0;
        }

        /// <summary>
        /// Updates the torso rotation so that it looks into the direction the player is aiming to.
        /// </summary>
        /// <param name="elapsedTime">The time passed since the last call.</param>
        void UpdateTorsoRotation(TimeSpan elapsedTime)
        {
            float sec = (float)elapsedTime.TotalSeconds;
            float blend;

            // Rotate the player itself so that the torso looks into the correct direction
            float lookAngle = (float)Math.Atan2((double)lookDirection.X, (double)lookDirection.Z);

            // When aiming, take the items side offset into account so that the player does not aim
            // next to the ray hit point (calculated for the eye position)
            Vector3 right = Vector3.Cross(lookDirection, Vector3.UnitY);
            // right is zero when looking straight up or down. The side-offset correction is then
            // skipped.
            if (Util.SafeNormalize(ref right))
            {
                right.Normalize();
                // The hit point is shifted by the weapon's side offset, so the weapon rather than
                // the eye points at the hit.
                Vector3 hit = lookDirection * lookDistance - right * weaponSideOffset;
                float newAngle = (float)Math.Atan2((double)hit.X, (double)hit.Z);
                float newAngleOffset = newAngle - lookAngle;
                // The offset is wrapped into [-π, π] so smoothing never turns the long way round.
                if (newAngleOffset < -MathHelper.Pi)
                {
                    newAngleOffset += MathHelper.TwoPi;
                }
                if (newAngleOffset > MathHelper.Pi)
                {
                    newAngleOffset -= MathHelper.TwoPi;
                }

                // Smoothly interpolate
                blend = 1.0f;
                // Frames shorter than AimSmoothTime move only part of the way. At 1/60 s the blend
                // is about 0.17 of the remaining gap. Longer frames snap.
                if (sec < AimSmoothTime)
                {
                    blend = sec / AimSmoothTime;
                }
                newAngleOffset = prevLookAngleAdjustment + blend * (newAngleOffset - prevLookAngleAdjustment);

                lookAngle += newAngleOffset;
                prevLookAngleAdjustment = newAngleOffset;
            }
            
            // The feet follow the movement direction, or the look direction when standing still
            Vector3 flatten = velocity;
            flatten.Y = 0.0f;
            // Below a speed of 0.1 the feet face the look direction.
            if (flatten.LengthSquared() < 0.1f * 0.1f)
            {
                flatten = lookDirection;
            }

            // Calculate the feet's orientation
            float feetAngle = (float)Math.Atan2((double)flatten.X, (double)flatten.Z);

            // Calculate the angle between the player's torso and feet
            float angleDiff = lookAngle - feetAngle;
            feetAnim = 0;
            // The difference is folded into (-π/2, π/2) in steps of π. Each fold flips the feet
            // between facing forward and running backwards.
            while (angleDiff >= MathHelper.PiOver2)
            {
                angleDiff -= 2.0f * MathHelper.PiOver2;
                feetAnim--;
            }
            while (angleDiff <= -MathHelper.PiOver2)
            {
                angleDiff += 2.0f * MathHelper.PiOver2;
                feetAnim++;
            }

            // Restrict the angle between the torso and the feet
            if (angleDiff >= torsoRelativeLimit)
            {
                angleDiff = torsoRelativeLimit;
            }
            else if (angleDiff <= -torsoRelativeLimit)
            {
                angleDiff = -torsoRelativeLimit;
            }

            // Adding 2 before the modulo keeps the result non-negative. A count of -1 becomes 1,
            // so 0 means Run and 1 means Reverse.
            feetAnim += 2;
            feetAnim %= 2;

            // Smoothly interpolate
            if (feetAnim != prevFeetAnim)
            {
                // A switch between Run and Reverse flips the torso angle, so it is eased in over
                // 0.2 s.
                torsoSmoothTime = 0.2f;
            }
            blend = 1.0f;
            if (sec < torsoSmoothTime)
            {
                blend = sec / torsoSmoothTime;
            }
            angleDiff = prevTorsoRelativeAngle + blend * (angleDiff - prevTorsoRelativeAngle);
            prevTorsoRelativeAngle = angleDiff;
            prevFeetAnim = feetAnim;
            torsoSmoothTime -= sec;
            if (torsoSmoothTime < 0.0f)
            {
                torsoSmoothTime = 0.0f;
            }

            // The body yaw is the look angle minus the clamped difference. The hip bone then turns
            // by that difference, so the torso still faces the look direction.
            float finalAngle = lookAngle - angleDiff;

            // Rotate the player to the look direction
            rotation = Quaternion.CreateFromYawPitchRoll(finalAngle, 0.0f, 0.0f);

            // Set the torso bone transform
            animationPlayer.SetManualTransform(hipBone, Matrix.CreateRotationX(angleDiff));
        }

        /// <summary>
        /// Updates the rotation so that it aligns up with the current flat surface.
        /// </summary>
        /// <param name="elapsedTime">The time passed since the last call.</param>
        void UpdateRotationRelativeToGround(TimeSpan elapsedTime)
        {
            // Align to surface
            if ((stateFlags & Player.StateFlag.Ragdoll) == 0)
            {
                // Restrict the surface normal rotation up to 45 degrees from the default
                // when falling off an edge.
                float groundAngle = (float)Math.Acos((double)groundNormal.Y);
                // Acos of the normal's Y is the slope angle from vertical.
                if (groundAngle > torsoRotationLimit)
                {
                    // Steeper normals are clamped to the 45° cone, keeping their horizontal
                    // direction. At 45°, X and Z are scaled by sin ≈ 0.707 and Y becomes cos ≈
                    // 0.707.
                    groundNormal.Y = 0.0f;
                    Util.SafeNormalize(ref groundNormal);
                    float sin = (float)Math.Sin(torsoRotationLimit);
                    float cos = (float)Math.Cos(torsoRotationLimit);
                    groundNormal = new Vector3(groundNormal.X * sin, cos, groundNormal.Z * sin);
                }

                // If the ground angle has changed, transition the player's up axis smoothly into the new axis.
                // As fast as the player would walk up a hill it should update, limited by the max
                // ground angle.
                float maxUpRotation = MathHelper.PiOver2 * (float)elapsedTime.TotalSeconds;

                // Rotate up axis towards the ground normal
                Vector3 perpendicular = Vector3.Cross(currentUpAxis, groundNormal);
                // For unit vectors the cross product's length is the sine of the angle between
                // them.
                float sinAngle = perpendicular.Length();

                // Only if the angle between the up axis and ground normal is big enough
                if (sinAngle > 0.001)
                {
                    // The axis is normalized, and the length is clamped so rounding cannot push
                    // Asin above 1.
                    perpendicular /= sinAngle;
                    sinAngle = MathHelper.Clamp(sinAngle, -1.0f, 1.0f);
                    float angle = (float)Math.Asin((double)sinAngle);

                    // Restrict by the distance between both vectors
                    if (angle > maxUpRotation)
                    {
                        // The tilt turns at most π/2 rad per second, which is about 1.5° per frame
                        // at 60 fps.
                        angle = maxUpRotation;
                    }

                    Quaternion f = Quaternion.CreateFromAxisAngle(perpendicular, angle);
                    currentUpAxis = Vector3.Transform(currentUpAxis, f);
                }
                
                // Change the root bone according to the current up axis
                Quaternion normalAlignment = Util.GetRotationTo(Vector3.UnitY, currentUpAxis);
                // The alignment is applied after the yaw, so the player first turns and then tilts
                // with the ground.
                rotation = normalAlignment * rotation;
            }
            else
            {
                // In ragdoll the up axis resets, so alignment restarts from upright after respawn.
                currentUpAxis = Vector3.Up;
            }
        }

        /// <summary>
        /// Updates the arms and spine position so that the player is aiming at the specific look direction.
        /// Also applies "fire-at-will" recoil action through this, because the player throws its arms and torso
        /// upwards.
        /// </summary>
        /// <param name="elapsedTime">The time passed since the last call.</param>
        void UpdateAimElevationTransforms(TimeSpan elapsedTime)
        {
            // Calculate the pitch angle using the arcsin function
            float pitchAngle = (float)Math.Asin((double)lookDirection.Y);

            // Smoothly interpolate
            float blend = 1.0f;
            float sec = (float)elapsedTime.TotalSeconds;
            if (sec < AimSmoothTime)
            {
                blend = sec / AimSmoothTime;
            }
            // prevElevation carries the smoothed pitch between frames, using the same blend as the
            // yaw.
            pitchAngle = prevElevation + blend * (pitchAngle - prevElevation);
            prevElevation = pitchAngle;

            // Rotate the spine bones slightly towards the player's pitch angle
            // Arms and second spine bones in 1/3 strength
            // First and third spine bones in 2/3 strength
            float secondBoneAngle = pitchAngle * 2.0f / 3.0f;
            // For example, a pitch of -0.9 gives -0.6 for the spine and -0.3 for the arms.
            float thirdBoneAngle = pitchAngle * 1.0f / 3.0f;

            // Restrict angle so that the torso does not form a concave appearance
            if (secondBoneAngle < -torsoBendLimit)
            {
                // The spine bend stops at -30°, and the excess moves to the arms. A pitch of -1.2
                // gives spine -0.524 and arms about -0.676.
                float diff = secondBoneAngle + torsoBendLimit;
                secondBoneAngle -= diff;
                thirdBoneAngle += diff;
            }

            // Set transforms of spine bones
            for (int i = 1; i < 4; i++)
            {
                // The loop starts at 1, so spineBones[0] is left alone. Bones 1 and 2 bend by a
                // quarter of the angle and bone 3 bends back by the same amount.
                if (i != 3)
                {
                    animationPlayer.SetManualTransform(spineBones[i], Matrix.CreateRotationZ(-secondBoneAngle / 4.0f));
                }
                else
                {
                    animationPlayer.SetManualTransform(spineBones[i], Matrix.CreateRotationZ(secondBoneAngle / 4.0f));
                }
            }


            // Set transforms of arms
            animationPlayer.SetManualTransform(rightWristBone, Matrix.CreateRotationY(-thirdBoneAngle));
            animationPlayer.SetManualTransform(leftWristBone, Matrix.CreateRotationY(-thirdBoneAngle));
        }

        /// <summary>
        /// Called when a shotgun animation has ended.
        /// </summary>
        void ShotgunReloadAnimationEnded(AnimationClipState clipState)
        {
            // If we're reloading, set shotgun reloaded
            if ((stateFlags & Player.StateFlag.Reloading) != 0)
            {
                // This handler is raised during the animation update, so it only sets a flag that
                // Synchronize consumes.
                shotgunShellInserted = true;
            }
        }

        /// <summary>
        /// Called when the katana attack animation has ended.
        /// </summary>
        void KatanaAttackAnimationEnded(AnimationClipState clipState)
        {
            // The blade is hidden in Synchronize, where the player's weapons are touched.
            katanaAttackEnded = true;
        }

        /// <summary>
        /// Queues an animation to be played in the draw thread. Assumes the update thread is locked.
        /// </summary>
        /// <param name="animationID">Identifies the animation.</param>
        /// <param name="startBehaviour">How to play the animation.</param>
        /// <param name="endBehaviour">What to do when the animation has ended.</param>
        public void QueuePlayAnimation(AnimationID animationID, AnimationStartBehaviour startBehaviour, AnimationEndBehaviour endBehaviour)
        {
            PlayAnimationCommand command;
            command.animationID = animationID;
            command.startBehaviour = startBehaviour;
            command.endBehaviour = endBehaviour;
            // Commands wait in the buffer until Synchronize and UpdateInThread process them.
            playAnimationCommands.Enqueue(command);
        }

        #endregion
    }
    #endregion
}
