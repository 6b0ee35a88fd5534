namespace Sollevia
{
    using System;
    using Microsoft.Xna.Framework.Net;

    /// <summary>
    /// A GameMode is a a set of rules that are applied to a level and the game during play.
    /// Examples of this are Deathmatch and Capture the flag.
    /// </summary>
    public abstract class GameMode : ComponentBase<GameMode>
    {
        /// <summary>
        /// Defaults to TimeSpan.MaxValue so a mode that never sets a limit never reaches it through
        /// the server-time check in TeamGameMode.Update.
        /// </summary>
        private TimeSpan timeLimit = TimeSpan.MaxValue;

        private bool gameHasEnded;
        private TimeSpan gameEndTime = TimeSpan.Zero;
        /// <summary>
        /// Started by EndGame; when it fires in Update the game returns to the lobby, so players
        /// see the end screen for 15 seconds.
        /// </summary>
        private GameTimer changeLevelTimer = new GameTimer(TimeSpan.FromSeconds(15));
        /// <summary>
        /// Runs for the first 5 seconds after the game ends; AllowLevelChange stays false while it
        /// is enabled.
        /// </summary>
        private GameTimer allowChangeLevelTimer = new GameTimer(TimeSpan.FromSeconds(5));

        private GameModeType gameModeType;

        /// <summary>
        /// Sets the position at which a player respawns.
        /// </summary>
        /// <param name="player">The player to respawn.</param>
        public abstract void SetRespawnPosition(Player player);

        /// <summary>
        /// Gets the type of the game mode.
        /// </summary>
        public GameModeType GameModeType
        {
            get { return this.gameModeType; }
        }

        /// <summary>
        /// Gets or sets the time limit for the current round.
        /// </summary>
        public TimeSpan TimeLimit
        {
            get { return this.timeLimit; }
            set { this.timeLimit = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the game has ended and we are now waiting to go back to the
        /// lobby.
        /// </summary>
        public bool GameHasEnded
        {
            get { return this.gameHasEnded; }
        }

        /// <summary>
        /// Gets the game end time: the time this game went into game over mode.
        /// </summary>
        public TimeSpan GameEndTime
        {
            get { return this.gameEndTime; }
        }

        /// <summary>
        /// Gets a value indicating if the level can currently be changed.
        /// </summary>
        public bool AllowLevelChange
        {
            // Clients may never change the level, and the host may do so only once the 5 second
            // timer after game end is no longer enabled.
            get { return !this.allowChangeLevelTimer.Enabled && !ComponentBase<NetworkManager>.Instance.IsClient; }
        }

        /// <summary>
        /// Gets a value indicating whether this is a team game.
        /// </summary>
        public bool TeamGame
        {
            get { return this is TeamGameMode; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GameMode"/> class.
        /// </summary>
        public GameMode()
        {
            // The mode type is keyed on the exact runtime type, so any new subclass must be added
            // here or construction throws.
            Type type = this.GetType();

            if (type == typeof(DeathMatch))
            {
                this.gameModeType = GameModeType.DeathMatch;
            }
            else if (type == typeof(TeamDeathMatch))
            {
                this.gameModeType = GameModeType.TeamDeathMatch;
            }
            else if (type == typeof(CaptureTheFlag))
            {
                this.gameModeType = GameModeType.CaptureTheFlag;
            }
            else if (type == typeof(TutorialMode))
            {
                this.gameModeType = GameModeType.Tutorial;
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Begins a new game, resurrecting all players.
        /// </summary>
        public virtual void BeginGame()
        {
            // Only the host respawns players at the start, so clients never respawn anyone on
            // their own.
            if (ComponentBase<NetworkManager>.Instance.IsHost)
            {
                foreach (Player player in EntityManager.Instance.PlayerEntities)
                {
                    // Local players with a LocalPlayerIndex of -1 are skipped; only bots and local
                    // players with an index are respawned.
                    if (player.PlayerType == PlayerType.Bot || (player.PlayerType == PlayerType.Human && (int)player.LocalPlayerIndex != -1))
                    {
                        player.Respawn();
                    }
                }
            }
        }

        /// <summary>
        /// Ends the game. No players may respawn after this.
        /// </summary>
        protected void EndGame()
        {
            // Guards against ending twice, since a second call would restart both timers and push
            // back the return to the lobby.
            if (this.gameHasEnded || !ComponentBase<NetworkManager>.Instance.IsHost)
            {
                return;
            }

            // The end time is taken from server level time so every machine shows the same moment.
            this.OnEndGame(Game.Instance.ServerLevelTime);
            ComponentBase<NetworkManager>.Instance.OnEndGame();
            // Both timers start together; the 15 second lobby timer outlasts the 5 second
            // level-change lock.
            this.changeLevelTimer.PlayOnce();
            this.allowChangeLevelTimer.PlayOnce();
        }

        public virtual void AssignDefaultWeaponLoadout(Player player)
        {
            player.AddWeapon(EntityManager.Instance.GetKatana());
            player.AddWeapon(EntityManager.Instance.GetMachineGun());
            // The machine gun is selected after both weapons are added, so it is already held when
            // selected.
            player.SelectWeapon(WeaponType.MachineGun);
        }


        public void OnDamage(Player victim, Player aggressor, int damageAmount, DamageType damageType, Microsoft.Xna.Framework.Vector3 damageDirection)
        {
            // In a network game damage goes through the NetworkManager instead of being applied
            // here directly.
            if (ComponentBase<NetworkManager>.Instance.IsNetworkGame)
            {
                ComponentBase<NetworkManager>.Instance.RegisterDamage(victim, aggressor, damageAmount, damageType, damageDirection);
            }
            else
            {
                this.RegisterDamage(victim, aggressor, damageAmount, damageType, damageDirection);
            }
        }

        public void OnDeath(Player victim, Player aggressor, int damageAmount, DamageType damageType, Microsoft.Xna.Framework.Vector3 damageDirection)
        {
            if (ComponentBase<NetworkManager>.Instance.IsNetworkGame)
            {
                ComponentBase<NetworkManager>.Instance.RegisterDeath(victim, aggressor, damageAmount, damageType, damageDirection);
            }
            else
            {
                // The death animation starts as None and is passed by ref so RegisterDeath and
                // Killed can choose it.
                PlayerAnimationComponent.AnimationID deathAnimation = PlayerAnimationComponent.AnimationID.None;
                this.RegisterDeath(victim, aggressor, damageAmount, damageType, damageDirection, ref deathAnimation);
            }
        }

        /// <summary>
        /// A player has been damaged by another player.
        /// </summary>
        /// <param name="victim">The damaged player</param>
        /// <param name="aggressor">The person doing the damage.</param>
        /// <param name="damageAmount">The amount of damage</param>
        /// <param name="damageType">the type of damage</param>
        /// <param name="damageDirection">the incoming direction of the damage.</param>
        public virtual void RegisterDamage(Player victim, Player aggressor, int damageAmount, DamageType damageType, Microsoft.Xna.Framework.Vector3 damageDirection)
        {
            victim.Hit(aggressor, damageAmount, damageType, damageDirection);
        }

        /// <summary>
        /// A player has been killed.
        /// </summary>
        /// <param name="victim">The damaged player</param>
        /// <param name="aggressor">The person doing the damage.</param>
        /// <param name="damageAmount">The amount of damage</param>
        /// <param name="damageType">the type of damage</param>
        /// <param name="damageDirection">the incoming direction of the damage.</param>
        public virtual void RegisterDeath(Player victim, Player aggressor, int damageAmount, DamageType damageType, Microsoft.Xna.Framework.Vector3 damageDirection, ref PlayerAnimationComponent.AnimationID deathAnimation)
        {
            victim.Deaths++;

            // A suicide costs the player one kill, so a kill total can go below zero.
            if (victim == aggressor)
            {
                aggressor.Kills--;
            }
            else
            {
                aggressor.Kills++;
            }

            // The score is changed before Killed runs, so the death message added next sees the
            // updated totals.
            victim.Killed(aggressor, damageAmount, damageType, damageDirection, ref deathAnimation);
            
            HudManager.Instance.AddDeathMessage(victim, aggressor, damageType);
        }

        /// <summary>
        /// Updates the GameMode This should be called once per frame.
        /// </summary>
        /// <param name="elapsedTime">The elapsed game time.</param>
        public override void Update(TimeSpan elapsedTime)
        {
            // The allow timer gets time first, so on the same frame the level-change lock can lift
            // before the lobby check runs.
            this.allowChangeLevelTimer.AddTime(elapsedTime);

            // AddTime returns true on the frame the timer fires, and ReturnToLobby runs once on
            // that frame.
            if (this.changeLevelTimer.AddTime(elapsedTime))
            {
                Game.Instance.ReturnToLobby();
            }
        }

        public virtual bool EntityEnterPortal(Portal portal, Entity entity)
        {
            return true;
        }

        public virtual void EntityExitPortal(Portal portal, Entity entity)
        {
        }

        public virtual void OnEntityHitJumpPad(JumpPad jumpPad, Entity entity)
        {
        }

        public virtual void OnPlayerFlashed(Player player, float intensity)
        {
        }

        public virtual void OnPlayerFlashEnded(Player player)
        {
        }

        public virtual void OnPlayerPickupItem(Player player, ItemType itemType)
        {
        }

        public virtual void DrawGameModeHudElements(Camera camera, Player player, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
        }

        public virtual void DrawGameModeHudElements(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
        }

        public virtual void OnEndGame(TimeSpan time)
        {
            this.gameHasEnded = true;
            this.gameEndTime = time;
        }

        public virtual void OnPlayerLeave(Player player)
        {
        }

        protected void SetPlayerPosition(Player player, GridSquare square)
        {
            // Places the player at the top centre of the square, facing the square's top block
            // rotation.
            SetPlayerPosition(player, square.GetTopCenterPosition(), square.TopBlockSection.Rotation);
        }

        /// <summary>
        /// Sets a player position
        /// </summary>
        protected void SetPlayerPosition(Player player, Microsoft.Xna.Framework.Vector3 position, int rotation)
        {
            player.Position = position;

            // Only chase-camera players get an initial crosshair offset; the rotation must be 0 to
            // 3.
            if (player.ControlStyle == ControlStyle.Chasecam)
            {
                Microsoft.Xna.Framework.Vector2 crosshairPosition = Microsoft.Xna.Framework.Vector2.Zero;
                switch (rotation)
                {
                    case 0:
                        crosshairPosition = new Microsoft.Xna.Framework.Vector2(0.0f, -0.2f);
                        break;

                    case 1:
                        crosshairPosition = new Microsoft.Xna.Framework.Vector2(-0.2f, 0.0f);
                        break;

                    case 2:
                        crosshairPosition = new Microsoft.Xna.Framework.Vector2(0.0f, 0.2f);
                        break;

                    case 3:
                        crosshairPosition = new Microsoft.Xna.Framework.Vector2(0.2f, 0.0f);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException("Invalid rotation");
                }

                player.CrosshairNormalisedPosition = crosshairPosition;
            }
        }

        /// <summary>
        /// Sends the game state to a specific recipient.
        /// </summary>
        /// <param name="recipient">The recipient of the game state.</param>
        public virtual void SendGameState(NetworkGamer recipient)
        {
        }
    }
}
