using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// A character in the arena: a local human, a bot, the copy of a remote gamer, or the preview
    /// model of the settings menu. It holds the state every match runs on (life, health and
    /// armour, score, aim, input and weapons); movement, aiming, animation, AI and networking live
    /// in the components its type is given.
    /// </summary>
    public class Player : Entity
    {
        /// <summary>
        /// Sent to other machines as one byte: the flags up to Shooting fit in its eight bits, and
        /// Active, which only the bot that owns the player reads, stays behind.
        /// </summary>
        [Flags]
        public enum StateFlag
        {
            Alive = 0x01,
            OnGround = 0x02,
            /// <summary>
            /// The one-update pulse of a jump; on the wire it tells a jump since the last update.
            /// </summary>
            Jump = 0x04,
            /// <summary>
            /// From a jump until the player is back on the ground.
            /// </summary>
            Jumping = 0x08,
            /// <summary>
            /// The legs take move and jump input.
            /// </summary>
            LegsReady = 0x10,
            /// <summary>
            /// Dead: the body plays its death clip alone and stands upright. A living body plays its
            /// clips, its hips and spine turned by hand, and tilts with the ground.
            /// </summary>
            Ragdoll = 0x20,
            Reloading = 0x40,
            /// <summary>
            /// Set for one update when the selected weapon fires or alt-fires.
            /// </summary>
            Shooting = 0x80,
            /// <summary>
            /// Alive while the game is running, so the player acts.
            /// </summary>
            Active = 0x100,
        }

        /// <summary>
        /// Action bits for ActionsDown, named for what a bot does with them.
        /// </summary>
        public static class ActionFlags
        {
            public const int Jump = 1 << (int)InputAction.Jump;
            public const int Primary = 1 << (int)InputAction.Fire;
            public const int Secondary = 1 << (int)InputAction.AltFire;
            public const int ShootKatana = 1 << (int)InputAction.SelectKatana;
        }

        #region Constants
        const string NeckBoneName = "cou";
        const string BackBoneName = "vertebre_3";
        const string LeftFingersBoneName = "doigts_gauche";
        const string LeftWristBoneName = "poignet_gauche";
        const string RightWristBoneName = "poignet_droite";

        /// <summary>
        /// Height of the eyes above the feet of the 7 unit tall player.
        /// </summary>
        const float EyeHeight = 6.0f;
        const int SpawnHealth = 100;

        /// <summary>
        /// A dead body lies for this long and fades out over the last FadeTime of it; the respawn
        /// timer is as long.
        /// </summary>
        static readonly TimeSpan RespawnTime = TimeSpan.FromSeconds(3.0);
        static readonly TimeSpan FadeTime = TimeSpan.FromSeconds(1.0);

        /// <summary>
        /// A full-strength Coco Flash blinds for this long; a weaker one starts further into it.
        /// </summary>
        static readonly TimeSpan FlashTime = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// TurnAround turns the chase camera by half a turn over this time.
        /// </summary>
        const float TurnAroundTime = 0.25f;

        /// <summary>
        /// Footprints are placed this far to the side of the player's centre.
        /// </summary>
        const float FootOffset = 0.8f;

        // Chase camera: behind and above the player, looking at a point ahead of him
        const float ChaseDistance = 20.0f;
        const float ChaseHeight = 25.0f;
        const float ChaseLookAhead = 15.0f;

        /// <summary>
        /// Half the length of a crosshair arm, and the gap left in its centre, in pixels.
        /// </summary>
        const float CrosshairSize = 12.0f;
        const float CrosshairGap = 4.0f;
        #endregion

        #region Fields
        PlayerType playerType;

        bool alive;
        bool onGround;
        bool jumped;
        bool jumping;
        bool reloading;
        bool cancelReload;
        bool shooting;

        int health;
        int armor;
        bool hasHelmet;
        bool hasVest;
        Helmet helmet;
        Cigar cigar;

        string name = string.Empty;
        Color playerColor = Color.White;

        PlayerIndex localPlayerIndex = (PlayerIndex)(-1);
        ControlStyle controlStyle = ControlStyle.Classic;
        AutoSwitchType autoSwitchType = AutoSwitchType.None;
        float sensitivity = 1.0f;
        bool minimalHud;
        Vector2 crosshairNormalisedPosition;
        float turnAroundLeft;

        int actionsDown;
        int previousActionsDown;

        Vector2 moveDirection;
        Vector3 lookDirection = Vector3.Forward;
        Vector3 groundNormal = Vector3.Up;
        Vector3 aimEyePosition;
        Vector3 aimPosition;
        bool obstacleInTheWay;

        int neckBone = -1;
        int backBone = -1;
        int leftFingersBone = -1;
        int leftWristBone = -1;
        int rightWristBone = -1;

        List<Weapon> weapons = new List<Weapon>();
        Weapon selectedWeapon;
        GameTimer coolDownTimer;
        GameTimer reloadTimer;

        GameTimer respawnTimer = new GameTimer(RespawnTime);
        GameTimer flashTimer = new GameTimer(FlashTime);
        /// <summary>
        /// Time since death; a player who has never lived counts as long dead.
        /// </summary>
        TimeSpan timeDead = RespawnTime;

        static BasicEffect crosshairEffect;
        static readonly Vector2[] crosshairArms = { Vector2.UnitX, -Vector2.UnitX, Vector2.UnitY, -Vector2.UnitY };
        static VertexPositionColor[] crosshairVertices = new VertexPositionColor[8];
        #endregion

        #region Events
        public event PlayerEventHandler SelectedWeaponChanged;
        public event PlayerEventHandler WeaponFired;
        public event PlayerEventHandler WeaponAltFired;
        public event PlayerEventHandler ReloadStarted;
        public event PlayerEventHandler TryBlockChanged;
        #endregion

        #region Properties
        public PlayerType PlayerType { get { return playerType; } }

        public StateFlag StateFlags
        {
            get
            {
                StateFlag stateFlags = 0;
                if (alive)
                {
                    stateFlags |= StateFlag.Alive | StateFlag.LegsReady;
                    if (!ComponentBase<GameMode>.Instance.GameHasEnded)
                        stateFlags |= StateFlag.Active;
                }
                else
                    stateFlags |= StateFlag.Ragdoll;
                if (onGround)
                    stateFlags |= StateFlag.OnGround;
                if (jumped)
                    stateFlags |= StateFlag.Jump;
                if (jumping)
                    stateFlags |= StateFlag.Jumping;
                if (reloading)
                    stateFlags |= StateFlag.Reloading;
                if (shooting)
                    stateFlags |= StateFlag.Shooting;
                return stateFlags;
            }
        }

        public bool Alive { get { return alive; } }

        /// <summary>
        /// Landing ends a jump.
        /// </summary>
        public bool OnGround
        {
            get { return onGround; }
            set
            {
                onGround = value;
                if (onGround)
                    jumping = false;
            }
        }

        /// <summary>
        /// True for the one update in which a jump starts.
        /// </summary>
        public bool Jumped
        {
            get { return jumped; }
            set
            {
                jumped = value;
                if (jumped)
                    jumping = true;
            }
        }

        public GameTimer FlashTimer { get { return flashTimer; } }

        /// <summary>
        /// 1 while alive; a dead body fades to 0 over the last second before the respawn time.
        /// </summary>
        public float AlphaTransparency
        {
            get
            {
                if (alive || playerType == PlayerType.Menu)
                    return 1.0f;

                TimeSpan timeLeft = RespawnTime - timeDead;
                if (timeLeft <= TimeSpan.Zero)
                    return 0.0f;
                if (timeLeft < FadeTime)
                    return (float)timeLeft.Ticks / FadeTime.Ticks;
                return 1.0f;
            }
        }

        public int Health { get { return health; } set { health = value; } }
        public int Armor { get { return armor; } set { armor = value; } }

        /// <summary>
        /// A helmet is worn on the head while this is set.
        /// </summary>
        public bool HasHelmet
        {
            get { return hasHelmet; }
            set
            {
                hasHelmet = value;
                if (hasHelmet && helmet == null)
                {
                    helmet = ComponentBase<EntityManager>.Instance.CreateHelmet(this);
                }
                else if (!hasHelmet && helmet != null)
                {
                    ComponentBase<EntityManager>.Instance.RemoveEntity(helmet);
                    helmet = null;
                }
            }
        }

        public bool HasVest { get { return hasVest; } set { hasVest = value; } }

        public string Name { get { return name; } set { name = value; } }
        public Color PlayerColor { get { return playerColor; } set { playerColor = value; } }
        public Team Team { get; set; }
        public int Kills { get; set; }
        public int Deaths { get; set; }
        public int FlagCaps { get; set; }

        /// <summary>
        /// (PlayerIndex)(-1) while no controller is bound to a local player.
        /// </summary>
        public PlayerIndex LocalPlayerIndex { get { return localPlayerIndex; } }
        public ControlStyle ControlStyle { get { return controlStyle; } }
        public float Sensitivity { get { return sensitivity; } }
        public bool MinimalHud { get { return minimalHud; } }

        /// <summary>
        /// Classic: a point on the screen, (0, 0) at its centre and 1 at the edge of its longer
        /// side. Chasecam: the angle is the direction the camera looks in, in the XZ plane, and
        /// the length runs from the bottom of the view (0) to its top (1). Kept on the screen.
        /// </summary>
        public Vector2 CrosshairNormalisedPosition
        {
            get { return crosshairNormalisedPosition; }
            set
            {
                crosshairNormalisedPosition = value;

                if (controlStyle == ControlStyle.Chasecam)
                {
                    if (crosshairNormalisedPosition.LengthSquared() > 1.0f)
                        crosshairNormalisedPosition.Normalize();
                }
                else if (Camera != null)
                {
                    Viewport viewport = Camera.Viewport;
                    float viewportMax = Math.Max(viewport.Width, viewport.Height);
                    float maxX = viewport.Width / viewportMax;
                    float maxY = viewport.Height / viewportMax;
                    crosshairNormalisedPosition.X = MathHelper.Clamp(crosshairNormalisedPosition.X, -maxX, maxX);
                    crosshairNormalisedPosition.Y = MathHelper.Clamp(crosshairNormalisedPosition.Y, -maxY, maxY);
                }
            }
        }

        /// <summary>
        /// Bit 1 &lt;&lt; (int)InputAction for every action held this update.
        /// </summary>
        public int ActionsDown
        {
            get { return actionsDown; }
            set
            {
                previousActionsDown = actionsDown;
                actionsDown = value;
            }
        }

        /// <summary>
        /// X right and Y back in Classic (world X and Z); Chasecam turns it by the look direction.
        /// </summary>
        public Vector2 MoveDirection { get { return moveDirection; } set { moveDirection = value; } }

        /// <summary>
        /// From the aiming eye to the aim point. In Chasecam an aim point behind the player (the
        /// crosshair ray met a wall or a portal frame between the camera and him) gives the way
        /// the camera faces.
        /// </summary>
        public Vector3 LookDirection { get { return lookDirection; } }
        public Vector3 GroundNormal { get { return groundNormal; } set { groundNormal = value; } }
        public Vector3 EyePosition { get { return Position + Vector3.UnitY * EyeHeight; } }

        /// <summary>
        /// The eye position the aim was worked out from.
        /// </summary>
        public Vector3 AimEyePosition
        {
            get { return aimEyePosition; }
            set
            {
                aimEyePosition = value;
                UpdateLookDirection();
            }
        }

        public Vector3 AimPosition
        {
            get { return aimPosition; }
            set
            {
                aimPosition = value;
                UpdateLookDirection();
            }
        }

        public Vector3? AutoAimPosition { get; set; }
        public Ray EyeAimRay { get { return new Ray(aimEyePosition, lookDirection); } }
        public Vector3 RayHitPosition { get; set; }
        public Vector3 RayHitNormal { get; set; }
        public RigidBody RayHitBody { get; set; }

        /// <summary>
        /// Something stands between the eye and the aim point; the crosshair turns red.
        /// </summary>
        public bool ObstacleInTheWay { get { return obstacleInTheWay; } set { obstacleInTheWay = value; } }

        // Bone indices into PlayerAnimationComponent.WorldTransforms
        public int NeckBone { get { return neckBone; } }
        public int BackBone { get { return backBone; } }
        public int LeftFingersBone { get { return leftFingersBone; } }
        public int LeftWristBone { get { return leftWristBone; } }
        public int RightWristBone { get { return rightWristBone; } }

        /// <summary>
        /// Held weapons in WeaponType order. Only the selected one is in the world.
        /// </summary>
        public List<Weapon> Weapons { get { return weapons; } }
        public Weapon SelectedWeapon { get { return selectedWeapon; } }

        /// <summary>
        /// The player asked to stop the shell-by-shell reload of the shotgun, to fire.
        /// </summary>
        public bool CancelReload { get { return cancelReload; } }
        #endregion

        #region Construction and Initialization
        /// <summary>
        /// Gives the player the components its type needs: every player is animated, the menu
        /// preview is nothing more; the others move, pass portals and have their HUD and score
        /// strings, and are driven by the input (humans), the AI (bots) or the network (remote).
        /// </summary>
        public Player(PlayerType playerType)
        {
            this.playerType = playerType;
            modelName = "Characters/player";

            AddComponent(new PlayerAnimationComponent());
            if (playerType == PlayerType.Menu)
                return;

            updateMe = true;
            // Hidden until spawned
            Visible = false;
            networkType = (playerType == PlayerType.Remote) ? EntityNetworkType.Remote : EntityNetworkType.Local;

            AddComponent(new CharacterControllerComponent());
            AddComponent(new PortalComponent());
            AddComponent(new PlayerHudComponent());

            switch (playerType)
            {
                case PlayerType.Human:
                    AddComponent(new PlayerAimComponent());
                    if (ComponentBase<NetworkManager>.Instance.IsNetworkGame)
                        AddComponent(new LocalPlayerNetworkComponent());
                    break;

                case PlayerType.Bot:
                    AddComponent(new BotComponent());
                    break;

                case PlayerType.Remote:
                    AddComponent(new RemotePlayerNetworkComponent());
                    break;
            }
        }

        public override void Initialize()
        {
            base.Initialize();

            SetTechnique("DrawPlayerWithShadowMap");

            neckBone = model.GetBoneIndexFromName(NeckBoneName);
            backBone = model.GetBoneIndexFromName(BackBoneName);
            leftFingersBone = model.GetBoneIndexFromName(LeftFingersBoneName);
            leftWristBone = model.GetBoneIndexFromName(LeftWristBoneName);
            rightWristBone = model.GetBoneIndexFromName(RightWristBoneName);

            // Bots are numbered in the order they join and get a colour of their own.
            if (playerType == PlayerType.Bot)
            {
                int botNumber = 1;
                foreach (Player player in ComponentBase<EntityManager>.Instance.PlayerEntities)
                {
                    if (player.PlayerType == PlayerType.Bot)
                        botNumber++;
                }
                name = string.Format("Bot {0}", botNumber);
                playerColor = Util.GetColorFromHue(Util.NextFloat(Util.Random, 360.0f));
            }
        }

        public void SetLocalPlayerIndex(PlayerIndex index)
        {
            localPlayerIndex = index;
            LoadPlayerSettings();
        }

        /// <summary>
        /// A local human takes name, colour and controls from the settings of his controller.
        /// Everyone else keeps what he has: bots play Classic, remote players get theirs from the
        /// network.
        /// </summary>
        public void LoadPlayerSettings()
        {
            if (playerType != PlayerType.Human || (int)localPlayerIndex == -1)
                return;

            PlayerSettings settings = ComponentBase<SettingsManager>.Instance.GetSettings(localPlayerIndex);
            name = settings.Name;
            playerColor = settings.Color;
            controlStyle = settings.ControlStyle;
            autoSwitchType = settings.AutoSwitchType;
            sensitivity = settings.Sensitivity;
            minimalHud = settings.MinimalHud;
        }
        #endregion

        #region Life and Death
        /// <summary>
        /// Brings the player back to life at the place the game mode chooses, with full health,
        /// no armour and the default weapons.
        /// </summary>
        public void Respawn()
        {
            alive = true;
            health = SpawnHealth;
            armor = 0;
            HasHelmet = false;
            HasVest = false;
            timeDead = TimeSpan.Zero;
            respawnTimer.Stop();
            flashTimer.Stop();
            jumping = false;
            turnAroundLeft = 0.0f;
            Velocity = Vector3.Zero;
            Visible = true;

            RemoveWeapons();
            ComponentBase<GameMode>.Instance.AssignDefaultWeaponLoadout(this);
            ComponentBase<GameMode>.Instance.SetRespawnPosition(this);
        }

        /// <summary>
        /// Called by the game mode after a death; the player respawns when it runs out, unless the
        /// game has ended. Remote players respawn when their owner says so.
        /// </summary>
        public void StartRespawnTimer()
        {
            respawnTimer.PlayOnce();
        }

        /// <summary>
        /// Damage is taken by the armour first and then by the health; a player left with no
        /// health dies through the game mode.
        /// </summary>
        public void Hit(Player aggressor, int damageAmount, DamageType damageType, Vector3 damageDirection)
        {
            if (!alive)
                return;

            int armorDamage = Math.Min(armor, damageAmount);
            armor -= armorDamage;
            health -= damageAmount - armorDamage;

            if (health <= 0)
            {
                health = 0;
                ComponentBase<GameMode>.Instance.OnDeath(this, aggressor, damageAmount, damageType, damageDirection);
            }
            else
            {
                // Flinch to the side the hit came from
                Vector3 right = Vector3.Cross(lookDirection, Vector3.Up);
                PlayerAnimationComponent.AnimationID hitAnimation = (Vector3.Dot(damageDirection, right) < 0.0f) ?
                    PlayerAnimationComponent.AnimationID.HitFrontRight : PlayerAnimationComponent.AnimationID.HitFrontLeft;
                GetComponent<PlayerAnimationComponent>().QueuePlayAnimation(hitAnimation,
                    AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.BlendOut);
            }
        }

        /// <summary>
        /// Called by the game mode when the player dies. The selected weapon is dropped if it can
        /// be, the others are put away. A death animation chosen elsewhere (the victim's own
        /// machine) is played as given; otherwise one is chosen from the damage and handed back.
        /// </summary>
        public void Killed(Player aggressor, int damageAmount, DamageType damageType, Vector3 damageDirection, ref PlayerAnimationComponent.AnimationID deathAnimation)
        {
            if (!alive)
                return;

            alive = false;
            health = 0;
            armor = 0;
            HasHelmet = false;
            HasVest = false;
            timeDead = TimeSpan.Zero;
            reloading = false;
            cancelReload = false;
            reloadTimer.Stop();

            Weapon weapon = selectedWeapon;
            if (weapon != null && weapon.CanDropWeapon)
            {
                weapons.Remove(weapon);
                selectedWeapon = null;
                weapon.OnDropWeapon();
            }
            RemoveWeapons();

            Vector3 direction = damageDirection;
            direction.Y = 0.0f;
            if (deathAnimation == PlayerAnimationComponent.AnimationID.None)
            {
                Vector3 look = lookDirection;
                look.Y = 0.0f;
                float forward = 0.0f;
                if (Util.SafeNormalize(ref direction) && Util.SafeNormalize(ref look))
                    forward = Vector3.Dot(direction, look);

                if (damageType == DamageType.RocketLauncher || damageType == DamageType.BananaCocktail ||
                    damageType == DamageType.ShockCombo)
                    deathAnimation = PlayerAnimationComponent.AnimationID.DieBalls;
                else if (forward > 0.5f)
                    deathAnimation = PlayerAnimationComponent.AnimationID.DieFlyForwards;
                else if (forward < -0.5f)
                    deathAnimation = PlayerAnimationComponent.AnimationID.DieFlyBack;
                else
                    deathAnimation = PlayerAnimationComponent.AnimationID.DieSideways;
            }
            GetComponent<PlayerAnimationComponent>().QueuePlayAnimation(deathAnimation,
                AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.HoldEndFrame);

            // Blood sprays away from the blow, onto the floor and the walls behind
            Util.SafeNormalize(ref direction);
            direction += Vector3.Down;
            direction.Normalize();
            ComponentBase<DecalManager>.Instance.CreateBigBloodSplat(Position + Vector3.UnitY * (0.5f * CharacterControllerComponent.PlayerHeight),
                3, 20.0f, 0.5f, direction);
        }

        /// <summary>
        /// A Coco Flash went off near the player; interpolant is its strength, 1 at most. A
        /// stronger flash replaces a weaker one.
        /// </summary>
        public void FlashPlayer(float interpolant)
        {
            float timeFraction = 1.0f - MathHelper.Clamp(interpolant, 0.0f, 1.0f);
            if (!flashTimer.Enabled || timeFraction < flashTimer.TimeFraction)
            {
                flashTimer.PlayOnce();
                flashTimer.TimeFraction = timeFraction;
            }

            ComponentBase<GameMode>.Instance.OnPlayerFlashed(this, interpolant);
        }

        public bool IsFriendly(Player other)
        {
            return other == this || (Team != Team.None && other.Team == Team);
        }
        #endregion

        #region Movement
        public void OnHitGround(float fallSpeed)
        {
            PlaceFootPrint(FootPrintType.Land);
        }

        /// <summary>
        /// Leaves the print of a foot (both on landing) where the ground takes footprints.
        /// </summary>
        public void PlaceFootPrint(FootPrintType footPrint)
        {
            if (!alive || !ComponentBase<Grid>.Instance.GetClosestSquare(Position).LeavesFootPrint())
                return;

            // The model faces +Z, so its left is +X
            Vector3 forward = Vector3.Transform(Vector3.UnitZ, Rotation);
            forward.Y = 0.0f;
            if (!Util.SafeNormalize(ref forward))
                return;
            Vector3 left = Vector3.Cross(Vector3.Up, forward);

            // A decal lies in its XY plane with +Y along the foot, turned onto the ground
            Quaternion orientation = Util.GetRotationTo(Vector3.UnitZ, groundNormal) *
                Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)Math.Atan2(-forward.X, -forward.Z));
            // The character controller leaves the feet slightly inside the ground
            Vector3 position = Position + groundNormal * 0.1f;

            if (footPrint != FootPrintType.Right)
                ComponentBase<DecalManager>.Instance.CreateFootPrint(position + left * FootOffset, orientation, FootPrintType.Left);
            if (footPrint != FootPrintType.Left)
                ComponentBase<DecalManager>.Instance.CreateFootPrint(position - left * FootOffset, orientation, FootPrintType.Right);
        }

        void UpdateLookDirection()
        {
            Vector3 direction = aimPosition - aimEyePosition;
            if (controlStyle == ControlStyle.Chasecam && Vector3.Dot(direction, ChaseForward) < 0.0f)
                direction = ChaseForward;
            if (Util.SafeNormalize(ref direction))
                lookDirection = direction;
        }
        #endregion

        #region Input and Camera
        public void OverrideActionsDown(int actionsDown)
        {
            // Held buttons count as held all along, so none of them is a press.
            this.actionsDown = actionsDown;
            previousActionsDown = actionsDown;
        }

        public bool IsActionDown(InputAction action)
        {
            return (actionsDown & (1 << (int)action)) != 0;
        }

        /// <summary>
        /// Down now and not in the previous update.
        /// </summary>
        public bool IsActionPressed(InputAction action)
        {
            int bit = 1 << (int)action;
            return (actionsDown & bit) != 0 && (previousActionsDown & bit) == 0;
        }

        /// <summary>
        /// How far the chase camera turns in this update: TurnAround turns it half a turn.
        /// </summary>
        public float GetTurnAmount(TimeSpan elapsedTime)
        {
            if (turnAroundLeft == 0.0f && IsActionPressed(InputAction.TurnAround))
                turnAroundLeft = MathHelper.Pi;

            float turnAmount = Math.Min(turnAroundLeft, MathHelper.Pi * (float)elapsedTime.TotalSeconds / TurnAroundTime);
            turnAroundLeft -= turnAmount;
            return turnAmount;
        }

        /// <summary>
        /// The way the chase camera faces, in the XZ plane.
        /// </summary>
        Vector3 ChaseForward
        {
            get
            {
                float angle = (float)Math.Atan2(crosshairNormalisedPosition.Y, crosshairNormalisedPosition.X);
                return new Vector3((float)Math.Cos(angle), 0.0f, (float)Math.Sin(angle));
            }
        }

        public override void SetCameraPosition(Camera camera)
        {
            if (controlStyle != ControlStyle.Chasecam)
            {
                base.SetCameraPosition(camera);
                return;
            }

            Vector3 forward = ChaseForward;
            camera.LookAt = Position + forward * ChaseLookAhead;
            camera.Position = Position - forward * ChaseDistance + Vector3.UnitY * ChaseHeight;
        }

        /// <summary>
        /// The crosshair in pixels of the camera's viewport.
        /// </summary>
        Vector2 GetCrosshairScreenPosition(Viewport viewport)
        {
            if (controlStyle == ControlStyle.Chasecam)
            {
                return new Vector2(0.5f * viewport.Width,
                    0.75f * viewport.Height * (1.0f - crosshairNormalisedPosition.Length()));
            }

            float viewportMax = Math.Max(viewport.Width, viewport.Height);
            return new Vector2(0.5f * (crosshairNormalisedPosition.X * viewportMax + viewport.Width),
                0.5f * (crosshairNormalisedPosition.Y * viewportMax + viewport.Height));
        }

        /// <summary>
        /// The ray from the camera through the crosshair.
        /// </summary>
        public Ray GetCrosshairRay()
        {
            Camera camera = Camera;
            if (camera == null)
                return new Ray(EyePosition, lookDirection);

            Viewport viewport = camera.Viewport;
            Vector2 screenPosition = GetCrosshairScreenPosition(viewport);
            // Unproject takes the position on the whole back buffer
            Vector3 near = new Vector3(viewport.X + screenPosition.X, viewport.Y + screenPosition.Y, 0.0f);
            Vector3 far = new Vector3(near.X, near.Y, 1.0f);
            near = viewport.Unproject(near, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            far = viewport.Unproject(far, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            return new Ray(near, Vector3.Normalize(far - near));
        }

        /// <summary>
        /// Draws the crosshair into the camera's viewport, red when the shot is blocked.
        /// </summary>
        public void DrawCrosshair(Camera camera)
        {
            GraphicsDevice graphicsDevice = Game.Instance.GraphicsDevice;
            if (crosshairEffect == null)
            {
                crosshairEffect = new BasicEffect(graphicsDevice);
                crosshairEffect.VertexColorEnabled = true;
            }

            Viewport viewport = camera.Viewport;
            Vector2 centre = GetCrosshairScreenPosition(viewport);
            Color color = obstacleInTheWay ? Color.Red : Color.White;
            for (int i = 0; i < crosshairArms.Length; i++)
            {
                Vector2 start = centre + crosshairArms[i] * CrosshairGap;
                Vector2 end = centre + crosshairArms[i] * CrosshairSize;
                crosshairVertices[i * 2] = new VertexPositionColor(new Vector3(start, 0.0f), color);
                crosshairVertices[i * 2 + 1] = new VertexPositionColor(new Vector3(end, 0.0f), color);
            }

            crosshairEffect.World = Matrix.Identity;
            crosshairEffect.View = Matrix.Identity;
            crosshairEffect.Projection = Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0, 0, 1);
            graphicsDevice.DepthStencilState = DepthStencilState.None;
            crosshairEffect.CurrentTechnique.Passes[0].Apply();
            graphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, crosshairVertices, 0, crosshairArms.Length);
            graphicsDevice.DepthStencilState = Util.DefaultDepthStencilState;
        }
        #endregion

        #region Weapons
        Weapon GetWeapon(WeaponType weaponType)
        {
            foreach (Weapon weapon in weapons)
            {
                if (weapon.WeaponType == weaponType)
                    return weapon;
            }
            return null;
        }

        public T GetWeapon<T>() where T : Weapon
        {
            foreach (Weapon weapon in weapons)
            {
                T found = weapon as T;
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The player holds a weapon of that type with ammo; the katana needs none.
        /// </summary>
        public bool CanSelectWeapon(WeaponType weaponType)
        {
            Weapon weapon = GetWeapon(weaponType);
            return weapon != null && (weaponType == WeaponType.Katana || weapon.TotalAmmo > 0);
        }

        /// <summary>
        /// Gives the player a weapon he does not hold yet; it is not selected.
        /// </summary>
        public void AddWeapon(Weapon weapon)
        {
            weapon.Owner = this;

            int index = 0;
            while (index < weapons.Count && weapons[index].WeaponType < weapon.WeaponType)
                index++;
            weapons.Insert(index, weapon);

            // A weapon picked up from the floor leaves the world until it is selected
            if (weapon.IsInScene)
                ComponentBase<EntityManager>.Instance.RemoveEntity(weapon);
        }

        /// <summary>
        /// Puts every held weapon back into its pool.
        /// </summary>
        public void RemoveWeapons()
        {
            SelectCigar(false);
            foreach (Weapon weapon in weapons)
            {
                // The owner stays set, so leaving the world does not hand it back a second time
                if (weapon.IsInScene)
                    ComponentBase<EntityManager>.Instance.RemoveEntity(weapon);
                weapon.ReleaseEntity();
            }
            weapons.Clear();
            selectedWeapon = null;
            reloading = false;
            reloadTimer.Stop();
        }

        /// <summary>
        /// Picks up a weapon from the floor or an item. A weapon type the player already holds
        /// only adds its ammo (a second machine gun is wielded in the other hand). The player's
        /// auto-switch setting decides whether he takes it in hand.
        /// </summary>
        public void PickupWeapon(Weapon weapon)
        {
            WeaponType weaponType = weapon.WeaponType;
            Weapon heldWeapon = GetWeapon(weaponType);

            bool switchToWeapon;
            switch (autoSwitchType)
            {
                case AutoSwitchType.FirstPickup:
                    switchToWeapon = (heldWeapon == null);
                    break;
                case AutoSwitchType.MorePowerful:
                    switchToWeapon = (selectedWeapon == null ||
                        GetWeaponPower(weaponType) > GetWeaponPower(selectedWeapon.WeaponType));
                    break;
                case AutoSwitchType.Always:
                    switchToWeapon = true;
                    break;
                default:
                    switchToWeapon = false;
                    break;
            }

            if (heldWeapon == null)
            {
                AddWeapon(weapon);
            }
            else
            {
                MachineGun machineGun = heldWeapon as MachineGun;
                if (machineGun != null && !machineGun.DualWield)
                    machineGun.DualWield = true;
                heldWeapon.SpareAmmo = Math.Min(heldWeapon.SpareAmmo + weapon.TotalAmmo, heldWeapon.MaxSpareAmmo);

                // Nobody holds the picked weapon any more
                if (weapon.IsInScene)
                    ComponentBase<EntityManager>.Instance.RemoveEntity(weapon);
                else
                    weapon.ReleaseEntity();
            }

            if (switchToWeapon && CanSelectWeapon(weaponType) &&
                (selectedWeapon == null || selectedWeapon.CanSwitchWeapon))
            {
                SelectWeapon(weaponType);
            }
        }

        /// <summary>
        /// Takes the held weapon of that type in hand, whatever the current one is doing.
        /// </summary>
        public void SelectWeapon(WeaponType weaponType)
        {
            Weapon weapon = GetWeapon(weaponType);
            if (weapon == null || weapon == selectedWeapon)
                return;

            if (selectedWeapon != null)
            {
                Katana katana = selectedWeapon as Katana;
                if (katana != null && katana.TryBlock)
                {
                    katana.TryBlock = false;
                    if (TryBlockChanged != null)
                        TryBlockChanged(this);
                }
                ComponentBase<EntityManager>.Instance.RemoveEntity(selectedWeapon);
            }
            reloading = false;
            cancelReload = false;
            reloadTimer.Stop();

            selectedWeapon = weapon;
            ComponentBase<EntityManager>.Instance.AddEntity(weapon);
            SelectCigar(weapon is BananaCocktail);

            if (SelectedWeaponChanged != null)
                SelectedWeaponChanged(this);
        }

        /// <summary>
        /// Fires the selected weapon; the checks are the caller's.
        /// </summary>
        public void WeaponFire()
        {
            Weapon weapon = selectedWeapon;
            weapon.Fire();
            shooting = true;
            coolDownTimer.TimerInterval = weapon.CoolDownTime;
            coolDownTimer.PlayOnce();

            if (WeaponFired != null)
                WeaponFired(this);
        }

        public void WeaponAltFire()
        {
            Weapon weapon = selectedWeapon;
            weapon.AltFire();
            shooting = true;
            coolDownTimer.TimerInterval = weapon.AltCoolDownTime;
            coolDownTimer.PlayOnce();

            if (WeaponAltFired != null)
                WeaponAltFired(this);
        }

        public void StartReload()
        {
            Weapon weapon = selectedWeapon;
            reloading = true;
            cancelReload = false;
            reloadTimer.TimerInterval = weapon.ReloadTime;
            reloadTimer.PlayOnce();

            if (weapon.ReloadSoundCue != null)
                ComponentBase<SoundManager>.Instance.Play3DCue(weapon.ReloadSoundCue, this);

            if (ReloadStarted != null)
                ReloadStarted(this);
        }

        /// <summary>
        /// Called when a shotgun shell has gone in during the reload animation.
        /// </summary>
        public void OnShotgunShellInserted()
        {
            Shotgun shotgun = selectedWeapon as Shotgun;
            if (shotgun != null)
                shotgun.InsertShell();
        }

        /// <summary>
        /// Called when the shotgun reload animation ends: the shotgun is full, out of spare shells
        /// or the reload was cancelled.
        /// </summary>
        public void OnShotgunReloadEnding()
        {
            reloading = false;
            cancelReload = false;
            reloadTimer.Stop();
        }

        /// <summary>
        /// Whether the player parries the attack with his katana: he must hold it up (alt-fire)
        /// and face shots, while a katana swing is parried from any side. The shock beam burns
        /// through.
        /// </summary>
        public bool TryBlock(Vector3 attackDirection, WeaponType weaponType)
        {
            Katana katana = selectedWeapon as Katana;
            if (!alive || katana == null || !katana.TryBlock || weaponType == WeaponType.ShockRifle)
                return false;

            Vector3 direction = attackDirection;
            direction.Y = 0.0f;
            Vector3 look = lookDirection;
            look.Y = 0.0f;
            bool fromFront = Util.SafeNormalize(ref direction) && Util.SafeNormalize(ref look) &&
                Vector3.Dot(direction, look) < 0.0f;
            if (!fromFront && weaponType != WeaponType.Katana)
                return false;

            GetComponent<PlayerAnimationComponent>().QueuePlayAnimation(
                fromFront ? PlayerAnimationComponent.AnimationID.BlockKatana2 : PlayerAnimationComponent.AnimationID.BlockKatana1,
                AnimationStartBehaviour.StartInstantly, AnimationEndBehaviour.BlendOut);
            return true;
        }

        /// <summary>
        /// The order auto-switch and running dry go by: the WeaponType order, with the Coco
        /// Flash, which does no damage, below the katana.
        /// </summary>
        static int GetWeaponPower(WeaponType weaponType)
        {
            return (weaponType == WeaponType.CocoFlash) ? -1 : (int)weaponType;
        }

        /// <summary>
        /// The next weapon along the held weapons that can be selected, or None.
        /// </summary>
        WeaponType GetNextWeapon(int step)
        {
            int count = weapons.Count;
            int index = weapons.IndexOf(selectedWeapon);
            for (int i = 1; i <= count; i++)
            {
                Weapon weapon = weapons[((index + i * step) % count + count) % count];
                if (CanSelectWeapon(weapon.WeaponType))
                    return weapon.WeaponType;
            }
            return WeaponType.None;
        }

        WeaponType GetMostPowerfulWeapon()
        {
            WeaponType best = WeaponType.None;
            foreach (Weapon weapon in weapons)
            {
                if (CanSelectWeapon(weapon.WeaponType) &&
                    (best == WeaponType.None || GetWeaponPower(weapon.WeaponType) > GetWeaponPower(best)))
                {
                    best = weapon.WeaponType;
                }
            }
            return best;
        }

        /// <summary>
        /// The banana cocktail is lit with a cigar: it is in the mouth while the cocktail is in
        /// hand, and in the hand while the fuse burns.
        /// </summary>
        void SelectCigar(bool smoking)
        {
            if (smoking && cigar == null)
            {
                cigar = ComponentBase<EntityManager>.Instance.CreateCigar(this);
            }
            else if (!smoking && cigar != null)
            {
                ComponentBase<EntityManager>.Instance.RemoveEntity(cigar);
                cigar = null;
            }
        }

        /// <summary>
        /// Timers of the selected weapon, and for local players the weapon actions of the input:
        /// select, block, reload, fire and alt-fire.
        /// </summary>
        void UpdateWeapons(TimeSpan elapsedTime)
        {
            coolDownTimer.AddTime(elapsedTime);
            if (reloadTimer.AddTime(elapsedTime))
            {
                reloading = false;
                selectedWeapon.ReloadComplete();
            }

            BananaCocktail bananaCocktail = selectedWeapon as BananaCocktail;
            if (cigar != null && bananaCocktail != null)
                cigar.InHand = !bananaCocktail.CanSwitchWeapon && bananaCocktail.BananaState == BananaCocktail.State.Lighting;

            // Remote players act on what the network tells
            if (playerType == PlayerType.Remote)
                return;

            // Infinite ammo keeps a local player's spare ammo at its most
            if (playerType == PlayerType.Human && ComponentBase<CheatsManager>.Instance.InfiniteAmmo)
            {
                foreach (Weapon heldWeapon in weapons)
                    heldWeapon.SpareAmmo = heldWeapon.MaxSpareAmmo;
            }

            Weapon weapon = selectedWeapon;
            if (weapon == null || weapon.CanSwitchWeapon)
            {
                WeaponType nextWeapon = WeaponType.None;
                for (WeaponType weaponType = WeaponType.Katana; weaponType < WeaponType.Count; weaponType++)
                {
                    if (IsActionPressed(InputAction.SelectKatana + (int)weaponType) && CanSelectWeapon(weaponType))
                        nextWeapon = weaponType;
                }
                if (IsActionPressed(InputAction.NextWeapon))
                    nextWeapon = GetNextWeapon(1);
                if (IsActionPressed(InputAction.PreviousWeapon))
                    nextWeapon = GetNextWeapon(-1);
                // A weapon out of ammo is put away
                if (weapon != null && weapon.Empty && !reloading)
                    nextWeapon = GetMostPowerfulWeapon();

                if (nextWeapon != WeaponType.None)
                    SelectWeapon(nextWeapon);
                weapon = selectedWeapon;
            }
            if (weapon == null)
                return;

            Katana katana = weapon as Katana;
            if (katana != null && katana.TryBlock != IsActionDown(InputAction.AltFire))
            {
                katana.TryBlock = !katana.TryBlock;
                if (TryBlockChanged != null)
                    TryBlockChanged(this);
            }

            if (reloading)
            {
                // Firing stops the shotgun reload after the shell going in
                if (weapon is Shotgun && weapon.CanFire && IsActionDown(InputAction.Fire))
                    cancelReload = true;
                return;
            }
            if (weapon.CanReload && (weapon.NeedsReload || IsActionPressed(InputAction.Reload)))
                StartReload();
            else if (coolDownTimer.Enabled)
                return;
            else if (weapon.CanFire && IsActionDown(InputAction.Fire) && (katana == null || !katana.TryBlock))
                WeaponFire();
            else if (weapon.CanAltFire && IsActionDown(InputAction.AltFire))
                WeaponAltFire();
        }
        #endregion

        #region Update and Draw
        public override void Update(TimeSpan elapsedTime)
        {
            // Shooting lasts one update
            shooting = false;

            LocalPlayerNetworkComponent localNetwork = GetComponent<LocalPlayerNetworkComponent>();
            if (localNetwork != null)
                localNetwork.Update(elapsedTime);
            RemotePlayerNetworkComponent remoteNetwork = GetComponent<RemotePlayerNetworkComponent>();
            if (remoteNetwork != null)
                remoteNetwork.Update(elapsedTime);

            if (flashTimer.AddTime(elapsedTime))
                ComponentBase<GameMode>.Instance.OnPlayerFlashEnded(this);

            if (alive)
            {
                UpdateWeapons(elapsedTime);
            }
            else
            {
                timeDead += elapsedTime;
                // The faded body leaves the world's sight
                if (timeDead >= RespawnTime)
                    Visible = false;

                if (respawnTimer.AddTime(elapsedTime) && !ComponentBase<GameMode>.Instance.GameHasEnded &&
                    (playerType == PlayerType.Bot || (playerType == PlayerType.Human && (int)localPlayerIndex != -1)))
                {
                    Respawn();
                }
            }
        }

        public override void OnEntityRemoved()
        {
            RemoveWeapons();
            HasHelmet = false;
            base.OnEntityRemoved();
        }

        /// <summary>
        /// The skinned model is drawn with this player's pose and colour.
        /// </summary>
        void SetSkinParameters()
        {
            Matrix[] skinTransforms = GetComponent<PlayerAnimationComponent>().SkinTransforms;
            Vector3 color = playerColor.ToVector3();
            foreach (SolleviaModel.ModelPart modelPart in model.ModelParts)
            {
                modelPart.Effect.Parameters[ModelShaderParams.Bones].SetValue(skinTransforms);
                modelPart.Effect.Parameters[ModelShaderParams.TargetColor].SetValue(color);
            }
        }

        public override void Draw(Camera camera)
        {
            TransparencyState state = Util.SetTransparency(model, AlphaTransparency);
            if (state == TransparencyState.FullyTransparent)
                return;

            SetSkinParameters();
            base.Draw(camera);

            if (state == TransparencyState.Translucent)
                Game.Instance.GraphicsDevice.BlendState = Util.DefaultBlendState;
        }

        public override void DrawShadowOccluder(Camera camera, Matrix lightViewProjection)
        {
            // A body more than half faded casts no shadow
            if (AlphaTransparency <= 0.5f)
                return;

            SetSkinParameters();
            base.DrawShadowOccluder(camera, lightViewProjection);
        }

        public override void DrawNormalDepth(Camera camera)
        {
            TransparencyState state = Util.SetTransparency(model, AlphaTransparency);
            if (state == TransparencyState.FullyTransparent)
                return;

            SetSkinParameters();
            base.DrawNormalDepth(camera);

            if (state == TransparencyState.Translucent)
                Game.Instance.GraphicsDevice.BlendState = Util.DefaultBlendState;
        }
        #endregion
    }
}
