using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Contains logic for the tutorial mode.
    /// </summary>
    public class TutorialMode : GameMode
    {
        private static Rectangle checkBoxSourceChecked = GuiManager.Instance.SpriteSheet.SourceRectangle("checkbox_checked");
        private static Rectangle checkBoxSourceUnChecked = GuiManager.Instance.SpriteSheet.SourceRectangle("checkbox_unchecked");

        /// <summary>
        /// Describes an objective of a specified section of the tutorial. This is a single check box, once all objectives
        /// are completed, the player advances to the next section.
        /// </summary>
        private class Objective
        {
            private bool complete;
            private string text;
            private Vector2 size;

            /// <summary>
            /// Constructs a new objective.
            /// </summary>
            /// <param name="text">Objective text.</param>
            public Objective(string text)
            {
                // Word wrap text to stay on screen.
                var safeArea = Game.Instance.TitleSafeArea;
                // Leaves 200 pixels of the safe area for the left offset of 90, the 30 pixel gap
                // between check box and text, and a margin.
                var maxWidth = safeArea.Width - 200;
                var font = HudManager.Instance.HudSmallFont;
                var wrapString = GuiManager.Instance.WrapString(text, font, maxWidth);
                this.text = string.Join("\n", wrapString);

                // The size is measured once after wrapping. The HUD uses it to stack rows, so the
                // text must not change afterwards.
                this.size = font.MeasureString(this.text);
            }

            /// <summary>
            /// Retrieves whether the objective is complete.
            /// </summary>
            public bool Complete
            {
                get { return complete; }
                set
                {
                    // The cue plays only on the change from incomplete to complete. Setting true
                    // again is silent.
                    if (value != complete)
                    {
                        complete = value;

                        if (complete)
                            SoundManager.Instance.PlayCue("Tutorial Check");
                    }
                }
            }

            /// <summary>
            /// Retrieves the objecitve text.
            /// </summary>
            public string Text { get { return text; } }

            /// <summary>
            /// Retrieves the size of the rendered text.
            /// </summary>
            public Vector2 Size { get { return size; } }
        }

        /// <summary>
        /// Identifiers the various sections of the tutorial.
        /// </summary>
        private enum TutorialSection
        {
            Movement,
            Katana,
            MachineGun,
            Shotgun,
            BananaCocktail,
            RocketLauncher,
            ShockRifle,
            ShockCombo,
            FlashBang
        }

        // Keep a list of objectives for each tutorial section. When all objectives are complete, the player
        // advances to the next section.
        private List<Objective> movementObjectives = new List<Objective>()
        {
            new Objective("Use the left thumbstick to move"),
            new Objective("Use the right thumbstick to turn/aim"),
            new Objective("Walk through the blue portal"),
        };

        // The objective for the katana section.
        private List<Objective> katanaObjectives = new List<Objective>()
        {
            new Objective("Press the right trigger to attack and kill the enemy"),
            new Objective("Press A to jump"),
            new Objective("Walk through the cyan portal"),
        };

        // The objective for the machine gun section.
        private List<Objective> machineGunObjectives = new List<Objective>()
        {
            new Objective("Walk over the machine gun to pick it up"),
            new Objective("Kill the two enemies with the machine gun"),
            new Objective("Walk through the green portal"),
        };

        // The objective for the shotgun section.
        private List<Objective> shotgunObjectives = new List<Objective>()
        {
            new Objective("Pick up the shotgun"),
            new Objective("Kill the enemy with the shotgun"),
            new Objective("Perform a wall jump to reach the upper level (Press A while in mid-air and in contact with a wall)"),
            new Objective("Walk through the orange portal"),
        };

        // The objective for the banana cocktail section.
        private List<Objective> bananaCocktailObjectives = new List<Objective>()
        {
            new Objective("Pick up the banana cocktail and select it using shoulder buttons or D-pad"),
            new Objective("Light the fuse and throw it at the enemy"),
            new Objective("Walk through the purple portal"),
        };

        // The objective for the rocket launcher section.
        private List<Objective> rocketLauncherObjectives = new List<Objective>()
        {
            new Objective("Use jump pads to reach higher ground"),
            new Objective("Pick up the rocket launcher"),
            new Objective("Fire a rocket at the enemy to kill him"),
            new Objective("Walk through the red portal"),
        };

        // The objective for the shockrifle section.
        private List<Objective> shockRifleObjectives = new List<Objective>()
        {
            new Objective("Pick up the shock rifle"),
            new Objective("Shoot and kill the enemy with the laser beam"),
            new Objective("Fire a shock ball near the enemy with the left trigger and make it explode by shooting it with the right trigger"),
            new Objective("Walk through the yellow portal"),
        };

        // The objective for the flashbang section.
        private List<Objective> flashBangObjectives = new List<Objective>()
        {
            new Objective("Pick up and select the flash bang"),
            new Objective("Throw the flash bang in front of yourself to see the effect first hand"),
            new Objective("Perform a katana jump to get over the wall (Select the katana, jump against the wall, jump off the wall and strike with the katana)"),
            new Objective("Pickup the items to reach full health and armor"),
        };

        private string welcomeString =
            "Welcome to the tutorial mode, during the course of this tutorial you will learn the basics of how " +
            "to play Sollevia360: Gorilla Warfare. Once you are up to speed you will be able to play against " +
            "computer controlled bots or online against other players.";

        private string tutorialEndString =
            "Congratulations, this concludes the Sollevia tutorial! You should now know enough to stand a chance " +
            "in a real fight. Press A to return to the main menu and select Play Game from there.";

        // Windows that describe the purpose of the tutorial.
        private MessageBox welcomeWindow;
        private MessageBox tutorialEndWindow;

        // Positions of opponents.
        private List<GridSquare> spawnPositions = new List<GridSquare>();

        // List of tutorial bots.
        private List<Player> tutorialBots = new List<Player>();

        // Various portals that we need for the tutorial.
        Portal blueEntrancePortal;
        Portal blueExitPortal;

        Portal cyanEntrancePortal;
        Portal cyanExitPortal;

        Portal greenEntrancePortal;
        Portal greenExitPortal;

        Portal orangeEntrancePortal;
        Portal orangeExitPortal;

        Portal purpleEntrancePortal;
        Portal purpleExitPortal;

        Portal redEntrancePortal;
        Portal redExitPortal;

        Portal yellowEntrancePortal;
        Portal yellowExitPortal;

        /// <summary>
        /// The current section of the tutorial.
        /// </summary>
        private TutorialSection currentSection;

        // This flag is initially false, and is set to true when an objective is completed.
        // This prevents the player from skipping a level prematurely.
        private bool allowAdvance;

        // This flag is initially false, and is set to true the first time a player is flashed, so the
        // flash bang objective is only completed once.
        private bool hasBeenFlashed;

        // When the movement section starts, these variables sample the current player's position and orientation.
        // We can query these variables to determine when to progress to the next objective.
        //
        // Progression from this section is triggered by changing the orientation passed a threshold.
        private Vector3 initialPosition;
        private Vector3 initialLookDirection;

        private List<Objective> currentObjectives;

        /// <summary>
        /// Called when the mode is first constructed.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            this.welcomeWindow = new MessageBox(welcomeString, 800, MessageBoxButtons.OK);
            this.tutorialEndWindow = new MessageBox(tutorialEndString, 800, MessageBoxButtons.OK);
            this.tutorialEndWindow.SetOkText("Return to Main Menu");
            this.tutorialEndWindow.Closed += TutorialEndWindow_Closed;

            // Construct all tutorial bots.
            int i;
            // Eight bots are built up front, one per kill objective. Indices 0 to 7 map to the
            // sections in order: 0 katana, 1 and 2 machine gun, 3 shotgun, 4 banana cocktail, 5
            // rocket launcher, 6 shock rifle beam, 7 shock combo. RegisterDeath and
            // EntityExitPortal rely on this mapping.
            for (i = 0; i < 8; ++i)
            {
                var botEntity = new Player(PlayerType.Bot);
                // Bots are initialized here but not added to the entity manager; SpawnTutorialBot
                // adds and respawns each one only when its section starts.
                botEntity.Initialize();

                this.tutorialBots.Add(botEntity);
            }

            // This trigger is used to complete the katana jump objective of the tutorial.
            var triggerPosition = new Vector3(0, 0, 4);
            // This vector is passed as the box maximum, with triggerPosition as the minimum. The
            // box therefore spans 50 x 10 x 2 in local space, offset by the trigger position set
            // below.
            var triggerSize = new Vector3(50, 10, 6);
            Trigger katanaJumpTrigger = new Trigger();
            katanaJumpTrigger.CollisionFilter = new CollisionFilter(PhysicsLayerFlags.CharacterAlive);
            katanaJumpTrigger.Position = new Vector3(170, 10, 220);
            katanaJumpTrigger.Shapes.Add(new CollisionBox(new BoundingBox(triggerPosition, triggerSize)));
            katanaJumpTrigger.ContactEvent += KatanaJumpTrigger;
            // The trigger reports on enter only, and the handler also disables the trigger, so the
            // katana jump objective fires once.
            katanaJumpTrigger.ReportType = Trigger.Report.TriggerOnEnter;
            PhysicsManager.Instance.AddTrigger(katanaJumpTrigger);

            // Set the current objectives initially.
            this.currentObjectives = movementObjectives;
        }

        /// <summary>
        /// Called when the game begins.
        /// </summary>
        public override void BeginGame()
        {
            // Find all tutorial portals
            this.blueEntrancePortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Blue && x.ExitOnly == false);
            this.blueExitPortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Blue && x.ExitOnly == true);

            this.cyanEntrancePortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Cyan && x.ExitOnly == false);
            this.cyanExitPortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Cyan && x.ExitOnly == true);

            this.greenEntrancePortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Green && x.ExitOnly == false);
            this.greenExitPortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Green && x.ExitOnly == true);

            this.orangeEntrancePortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Orange && x.ExitOnly == false);
            this.orangeExitPortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Orange && x.ExitOnly == true);

            this.purpleEntrancePortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Purple && x.ExitOnly == false);
            this.purpleExitPortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Purple && x.ExitOnly == true);

            this.redEntrancePortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Red && x.ExitOnly == false);
            this.redExitPortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Red && x.ExitOnly == true);

            this.yellowEntrancePortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Yellow && x.ExitOnly == false);
            this.yellowExitPortal = Util.Find<Portal>(BlockManager.Instance.Portals, x => x.Color == Portal.PortalColor.Yellow && x.ExitOnly == true);

            foreach (var itemSpawn in BlockManager.Instance.ItemSpawns)
                itemSpawn.RespawnTime = TimeSpan.FromSeconds(10);

            // Bot placement below indexes this list up to 5, 7 and 8, so the map needs at least
            // nine deathmatch spawn squares. Index 0 is reserved for the player's start in the
            // movement section.
            this.spawnPositions = Grid.Instance.GetMatchingSquares("Player Spawn Deathmatch");

            ShowMessageBox(this.welcomeWindow);

            // Position the tutorial bots.
            this.tutorialBots[0].Position = this.spawnPositions[5].GetTopCenterPosition();
            // Spawn indices are not in bot order. Each bot is tied to the square inside the area
            // of its own section.
            this.tutorialBots[1].Position = this.spawnPositions[7].GetTopCenterPosition();
            this.tutorialBots[2].Position = this.spawnPositions[8].GetTopCenterPosition();
            this.tutorialBots[3].Position = this.spawnPositions[4].GetTopCenterPosition();
            this.tutorialBots[4].Position = this.spawnPositions[1].GetTopCenterPosition();
            this.tutorialBots[5].Position = this.spawnPositions[2].GetTopCenterPosition();
            this.tutorialBots[6].Position = this.spawnPositions[3].GetTopCenterPosition();
            this.tutorialBots[7].Position = this.spawnPositions[6].GetTopCenterPosition();

            // Portals, spawn squares and bot positions are all set before the base call, which may
            // spawn the local player and so call SetRespawnPosition, which reads
            // spawnPositions[0].
            base.BeginGame();
        }

        /// <summary>
        /// Called when dealing damage.
        /// </summary>
        public override void RegisterDamage(Player victim, Player aggressor, int damageAmount, DamageType damageType, Vector3 damageDirection)
        {
            // Damage is filtered so that bots can only be hurt by the weapon the current section
            // teaches. The local player always takes damage. Flash bangs never match, so they
            // cannot kill a bot.
            bool acceptDamage = false;

            // If the victim is the local player, accept damage.
            if (Game.Instance.LocalPlayers.Count > 0 && victim == Game.Instance.LocalPlayers[0].Target)
                acceptDamage = true;
            else if (this.currentSection == TutorialSection.Katana && damageType == DamageType.Katana)
                acceptDamage = true;
            else if (this.currentSection == TutorialSection.MachineGun && damageType == DamageType.MachineGun)
                acceptDamage = true;
            else if (this.currentSection == TutorialSection.Shotgun && damageType == DamageType.Shotgun)
                acceptDamage = true;
            else if (this.currentSection == TutorialSection.BananaCocktail && damageType == DamageType.BananaCocktail)
                acceptDamage = true;
            else if (this.currentSection == TutorialSection.RocketLauncher && damageType == DamageType.RocketLauncher)
                acceptDamage = true;
            else if (this.currentSection == TutorialSection.ShockRifle && damageType == DamageType.ShockRifle)
                acceptDamage = true;
            else if (this.currentSection == TutorialSection.ShockCombo && damageType == DamageType.ShockCombo)
                acceptDamage = true;

            // Inflict damage.
            if (acceptDamage)
                base.RegisterDamage(victim, aggressor, damageAmount, damageType, damageDirection);
        }

        /// <summary>
        /// Called when a bot dies.
        /// </summary>
        public override void RegisterDeath(Player victim, Player aggressor, int damageAmount, DamageType damageType, Vector3 damageDirection, ref PlayerAnimationComponent.AnimationID deathAnimation)
        {
            // Handle the death by calling Player.Killed.
            victim.Killed(
                aggressor,
                damageAmount,
                damageType,
                damageDirection,
                ref deathAnimation);

            // Each bot's death completes the kill objective of its section and unlocks the exit
            // portal through allowAdvance. The comparisons are by reference against the fixed bot
            // list.
            if (victim == this.tutorialBots[0])
            {
                // Player killed bot one.
                this.allowAdvance = true;
                this.katanaObjectives[0].Complete = true;
            }
            else if (victim == this.tutorialBots[1] || victim == this.tutorialBots[2])
            {
                // Player killed bot two or three.
                if (!this.tutorialBots[1].Alive && !this.tutorialBots[2].Alive)
                {
                    this.allowAdvance = true;
                    this.machineGunObjectives[1].Complete = true;
                }
            }
            else if (victim == this.tutorialBots[3])
            {
                // Player killed bot four.
                this.allowAdvance = true;
                this.shotgunObjectives[1].Complete = true;
            }
            else if (victim == this.tutorialBots[4])
            {
                // Player killed bot five.
                this.allowAdvance = true;
                this.bananaCocktailObjectives[1].Complete = true;
            }
            else if (victim == this.tutorialBots[5])
            {
                // Player killed bot six.
                this.allowAdvance = true;
                this.rocketLauncherObjectives[2].Complete = true;
            }
            else if (victim == this.tutorialBots[6])
            {
                // Player killed bot seven, spawn an additional bot for the shock combo.
                SpawnTutorialBot(7);

                // Killing the beam bot does not set allowAdvance. Instead the section moves on to
                // ShockCombo, so RegisterDamage now only accepts shock combo damage on bot seven.
                // The section stays ShockCombo until the yellow exit portal.
                this.currentSection = TutorialSection.ShockCombo;
                this.shockRifleObjectives[1].Complete = true;
            }
            else if (victim == this.tutorialBots[7])
            {
                // Player killed bot eight.
                this.allowAdvance = true;
                this.shockRifleObjectives[2].Complete = true;
            }
            else if (victim == Game.Instance.LocalPlayers[0].Target)
            {
                victim.StartRespawnTimer();
            }
        }

        /// <summary>
        /// Called when a player respawns.
        /// </summary>
        public override void SetRespawnPosition(Player player)
        {
            if (Game.Instance.LocalPlayers.Count > 0 && player == Game.Instance.LocalPlayers[0].Target)
            {
                Portal exitPortal = null;

                // The player respawns at the exit portal of the area they are in: the exit of the
                // portal they came through. This way a death never sends them back past finished
                // sections.
                switch (currentSection)
                {
                    case TutorialSection.Movement:
                        {
                            // Player spawns at the beginning.
                            SetPlayerPosition(player, this.spawnPositions[0]);

                            // Register the initial player position.
                            this.initialPosition = player.Position;
                            // These baselines are what Update compares against to detect the first
                            // move and the first turn. They are reset on every respawn during the
                            // movement section.
                            this.initialLookDirection = player.LookDirection;

                            break;
                        }

                    case TutorialSection.Katana:
                        {
                            exitPortal = this.blueExitPortal;
                            break;
                        }


                    case TutorialSection.MachineGun:
                        {
                            exitPortal = this.cyanExitPortal;
                            break;
                        }


                    case TutorialSection.Shotgun:
                        {
                            exitPortal = this.greenExitPortal;
                            break;
                        }


                    case TutorialSection.BananaCocktail:
                        {
                            exitPortal = this.orangeExitPortal;
                            break;
                        }


                    case TutorialSection.RocketLauncher:
                        {
                            exitPortal = this.purpleExitPortal;
                            break;
                        }


                    case TutorialSection.ShockRifle:
                    // ShockCombo still happens in the red area, so it shares the red exit portal.
                    case TutorialSection.ShockCombo:
                        {
                            exitPortal = this.redExitPortal;
                            break;
                        }


                    case TutorialSection.FlashBang:
                        {
                            exitPortal = this.yellowExitPortal;
                            break;
                        }


                    default:
                        {
                            exitPortal = this.blueExitPortal;
                            break;
                        }
                        
                }

                // Check exit portals
                if (exitPortal != null)
                {
                    // Place the player in corresponding exit portal
                    SetPlayerPosition(player, exitPortal.Position, (exitPortal.Block.BlockRotation + 2) % 4);
                }
            }
        }

        /// <summary>
        /// Called when a player respawns.
        /// </summary>
        public override void AssignDefaultWeaponLoadout(Player player)
        {
            // Equip the player with the default weapon.
            player.AddWeapon(EntityManager.Instance.GetKatana());
            player.SelectWeapon(WeaponType.Katana);
        }

        /// <summary>
        /// Called when an entity enters a portal.
        /// </summary>
        public override bool EntityEnterPortal(Portal portal, Entity entity)
        {
            // Only players are held back. Projectiles and other entities may always pass through.
            if (entity is Player)
            {
                // allowAdvance acts as a gate. It is set by the section's kill, or by turning in
                // the movement section, and cleared each time a bot spawns. Portals stay shut
                // until the current task is done.
                if (this.allowAdvance)
                {
                    // Complete objectives for each portal.
                    if (portal == blueEntrancePortal)
                        this.movementObjectives[2].Complete = true;
                    else if (portal == cyanEntrancePortal)
                        this.katanaObjectives[2].Complete = true;
                    else if (portal == greenEntrancePortal)
                        this.machineGunObjectives[2].Complete = true;
                    else if (portal == orangeEntrancePortal)
                        this.shotgunObjectives[3].Complete = true;
                    else if (portal == purpleEntrancePortal)
                        this.bananaCocktailObjectives[2].Complete = true;
                    else if (portal == redEntrancePortal)
                        this.rocketLauncherObjectives[3].Complete = true;
                    else if (portal == yellowEntrancePortal)
                        this.shockRifleObjectives[3].Complete = true;

                    // Allow player to pass
                    return true;
                }
                else
                {
                    // Don't let the player jump through the portal early.
                    return false;
                }
            }
            else
            {
                // Let other entites pass through
                return true;
            }
        }

        /// <summary>
        /// Called when an entity exits a portal.
        /// </summary>
        public override void EntityExitPortal(Portal portal, Entity entity)
        {
            // Each exit portal starts the next section. It spawns that section's bot, which also
            // clears allowAdvance, then switches both the section and the checklist shown on the
            // HUD.
            if (entity is Player)
            {
                // Spawn tutorial bots in correct order
                if (portal == blueExitPortal)
                {
                    SpawnTutorialBot(0);
                    this.currentSection = TutorialSection.Katana;
                    this.currentObjectives = katanaObjectives;
                }
                else if (portal == cyanExitPortal)
                {
                    SpawnTutorialBot(1);
                    SpawnTutorialBot(2);
                    this.currentSection = TutorialSection.MachineGun;
                    this.currentObjectives = machineGunObjectives;
                }
                else if (portal == greenExitPortal)
                {
                    SpawnTutorialBot(3);
                    this.currentSection = TutorialSection.Shotgun;
                    this.currentObjectives = shotgunObjectives;
                }
                else if (portal == orangeExitPortal)
                {
                    SpawnTutorialBot(4);
                    this.currentSection = TutorialSection.BananaCocktail;
                    this.currentObjectives = bananaCocktailObjectives;
                }
                else if (portal == purpleExitPortal)
                {
                    SpawnTutorialBot(5);
                    this.currentSection = TutorialSection.RocketLauncher;
                    this.currentObjectives = rocketLauncherObjectives;
                }
                else if (portal == redExitPortal)
                {
                    SpawnTutorialBot(6);
                    this.currentSection = TutorialSection.ShockRifle;
                    this.currentObjectives = shockRifleObjectives;
                }
                else if (portal == yellowExitPortal)
                {
                    // No bot spawns in the flash bang section, so allowAdvance is left as it was.
                    // No entrance portal follows this section anyway.
                    this.currentSection = TutorialSection.FlashBang;
                    this.currentObjectives = flashBangObjectives;
                }
            }
        }

        /// <summary>
        /// Called when a player hits a jump pad.
        /// </summary>
        public override void OnEntityHitJumpPad(JumpPad jumpPad, Entity entity)
        {
            // Any entity hitting any jump pad completes this objective, whatever the current
            // section.
            this.rocketLauncherObjectives[0].Complete = true;
        }

        /// <summary>
        /// Called when a player is flashed.
        /// </summary>
        public override void OnPlayerFlashed(Player player, float intensity)
        {
            // The flag stops the objective and its sound cue from being set again on later
            // flashes. Complete itself already ignores repeat sets.
            if (!this.hasBeenFlashed)
            {
                this.hasBeenFlashed = true;
                this.flashBangObjectives[1].Complete = true;
            }
        }

        /// <summary>
        /// Called when a player picked up an item.
        /// </summary>
        public override void OnPlayerPickupItem(Player player, ItemType itemType)
        {
            // The exact values 150 health and 100 armor are what count as full here. The check
            // runs only on pickup, so reaching full any other way does not count.
            if (player.Health == 150 && player.Armor == 100)
                this.flashBangObjectives[3].Complete = true;
        }

        /// <summary>
        /// Called when a player reaches the katana jump trigger.
        /// </summary>
        void KatanaJumpTrigger(Trigger trigger, RigidBody rigidBody)
        {
            // Only trigger once.
            trigger.Enabled = false;
            this.flashBangObjectives[2].Complete = true;
        }

        /// <summary>
        /// Called when the tutorial end window is closed.
        /// </summary>
        void TutorialEndWindow_Closed(Window sender)
        {
            // Return to the main menu.
            MainMenu.Instance.SelectButton(MainMenu.Button.PlayGame);
            Game.Instance.ReturnToMainMenu();
        }

        /// <summary>
        /// Displays a message box.
        /// </summary>
        private void ShowMessageBox(MessageBox window)
        {
            GuiManager.Instance.AddWindow(window);
        }

        /// <summary>
        /// Update this component.
        /// </summary>
        public override void Update(TimeSpan elapsedTime)
        {
            base.Update(elapsedTime);

            if (Game.Instance.LocalPlayers.Count > 0)
            {
                var player = Game.Instance.LocalPlayers[0].Target;

                switch (this.currentSection)
                {
                    case TutorialSection.Movement:
                        {
                            // Check the player position.
                            Vector3 relativePosition = player.Position - this.initialPosition;
                            // Squared distance avoids a square root. 100 means the player has
                            // moved more than 10 units from where they spawned.
                            if (relativePosition.LengthSquared() > 100)
                                this.movementObjectives[0].Complete = true;

                            // The aim is worked out an update late, so just after the respawn the
                            // look still points from where the player was; the spawn direction is
                            // taken while a window (the welcome box) holds the input.
                            if (GuiManager.Instance.HasFocus)
                                this.initialLookDirection = player.LookDirection;

                            // Check the player orientation.
                            float viewDot = Vector3.Dot(player.LookDirection, this.initialLookDirection);
                            // A dot product of unit look directions below 0.9 means a turn of
                            // roughly 26 degrees or more from the spawn direction.
                            if (viewDot < 0.9f)
                                this.movementObjectives[1].Complete = true;

                            // Allow advancing once the player has turned.
                            if (viewDot < 0.9f)
                                this.allowAdvance = true;

                        }

                        break;

                    case TutorialSection.Katana:
                        {
                            if (player.IsActionPressed(InputAction.Jump))
                                this.katanaObjectives[1].Complete = true;
                        }

                        break;

                    case TutorialSection.MachineGun:
                        {
                            if (player.SelectedWeapon != null &&
                                player.SelectedWeapon.WeaponType == WeaponType.MachineGun)
                                this.machineGunObjectives[0].Complete = true;
                        }

                        break;

                    case TutorialSection.Shotgun:
                        {
                            if (player.SelectedWeapon != null &&
                                player.SelectedWeapon.WeaponType == WeaponType.Shotgun)
                                this.shotgunObjectives[0].Complete = true;

                            // 9.9 is the height taken as the upper level in the shotgun area. The
                            // check only runs during the shotgun section.
                            if (player.Position.Y >= 9.9f)
                                this.shotgunObjectives[2].Complete = true;
                        }

                        break;

                    case TutorialSection.BananaCocktail:
                        {
                            if (player.SelectedWeapon != null &&
                                player.SelectedWeapon.WeaponType == WeaponType.BananaCocktail)
                                this.bananaCocktailObjectives[0].Complete = true;
                        }

                        break;

                    case TutorialSection.RocketLauncher:
                        {
                            if (player.SelectedWeapon != null &&
                                player.SelectedWeapon.WeaponType == WeaponType.RocketLauncher)
                                this.rocketLauncherObjectives[1].Complete = true;
                        }

                        break;

                    case TutorialSection.ShockRifle:
                        {
                            if (player.SelectedWeapon != null &&
                                player.SelectedWeapon.WeaponType == WeaponType.ShockRifle)
                                this.shockRifleObjectives[0].Complete = true;
                        }

                        break;

                    case TutorialSection.FlashBang:
                        {
                            if (player.SelectedWeapon != null &&
                                player.SelectedWeapon.WeaponType == WeaponType.CocoFlash)
                                this.flashBangObjectives[0].Complete = true;

                            // Check whether there are any incomplete objectives.
                            var incompleteObjectiveCount = 0;
                            foreach (var objective in this.currentObjectives)
                                if (!objective.Complete) incompleteObjectiveCount++;

                            if (incompleteObjectiveCount == 0 &&  // All objectives must be completed to advance.
                                !GuiManager.Instance.HasFocus)     // Can't advance while a menu window is open, it looks funky.
                            {
                                ShowMessageBox(this.tutorialEndWindow);
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Spawns the tutorial bot for the specified section.
        /// </summary>
        void SpawnTutorialBot(int botNum)
        {
            // Spawn the bot
            var player = this.tutorialBots[botNum];
            EntityManager.Instance.AddEntity(player);
            player.Respawn();

            // Every bot spawn closes the exit portals again until that bot's kill objective is
            // met.
            this.allowAdvance = false;
        }

        /// <summary>
        /// Renders HUD elements for the current game mode.
        /// </summary>
        /// <param name="spriteBatch">A SpriteBatch instance for drawing HUD elements.</param>
        public override void DrawGameModeHudElements(SpriteBatch spriteBatch)
        {
            // Exit out if we have focus, when we have focus we don't always have a local player.
            if (GuiManager.Instance.HasFocus)
                return;

            var font = HudManager.Instance.HudSmallFont;

            var safeArea = Game.Instance.TitleSafeArea;

            // Position at top.
            Vector2 offset = new Vector2(
                safeArea.X + 90,
                safeArea.Y + 40);

            var spriteSheet = GuiManager.Instance.SpriteSheet;
            foreach (var objective in this.currentObjectives)
            {
                // The checked rectangle's size is used for both states, so both sprites are
                // assumed to be the same size.
                var checkBoxSource = objective.Complete ? checkBoxSourceChecked : checkBoxSourceUnChecked;

                // Draw the check box.
                Rectangle checkBoxDestination = new Rectangle(
                    (int)offset.X,
                    (int)offset.Y,
                    checkBoxSourceChecked.Width,
                    checkBoxSourceChecked.Height);

                spriteBatch.Draw(
                    spriteSheet.Texture,
                    checkBoxDestination,
                    checkBoxSource,
                    Color.White);

                // Draw the text next to it.
                var destination = new Vector2(offset.X + 30, offset.Y);

                var color = objective.Complete ? Label.DefaultLabelColor : Color.White;

                Util.DrawOutlinedString(spriteBatch, font, objective.Text, destination, color);

                // Rows stack by the measured height of the wrapped text plus 5 pixels. Multi-line
                // objectives therefore push the next check box further down.
                offset.Y += 5 + objective.Size.Y;
            }
        }
    }
}
