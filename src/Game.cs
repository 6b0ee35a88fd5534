/*
 * Runs the game as a single shared instance that owns an ordered list of components and moves
 * through the states MainMenu, Loading, InGame and Unloading. Initialize must run after
 * GraphicsDevice is assigned, because it reads the viewport and builds the sprite batch.
 * StartLoading creates a coroutine, and Update advances it by at most one step per drawn frame.
 * When it finishes, the state becomes InGame, and the first InGame update begins the game mode.
 * Update and Draw share numUpdatesSinceDraw to pace loading and to limit in-game updates between
 * draws. Draw renders each camera, either directly into its viewport or into a render target that
 * is composited afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Sollevia
{
    /// <summary>
    /// Main game class.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// Gets the current game instance.
        /// </summary>
        public static Game Instance
        {
            get { return instance; }
        }
        /// <summary>
        /// Assigned by the constructor, so it refers to the most recently constructed Game.
        /// </summary>
        private static Game instance;

        /// <summary>
        /// Gets the game components.
        /// </summary>
        private List<IComponent> components = new List<IComponent>();

        /// <summary>
        /// Gets the players.
        /// </summary>
        public List<EntityReference<Player>> LocalPlayers
        {
            get { return localPlayers; }
        }
        /// <summary>
        /// Entry i is the player followed by camera i after SetNumLocalPlayers. UnloadLevel empties
        /// the list.
        /// </summary>
        private List<EntityReference<Player>> localPlayers = new List<EntityReference<Player>>();

        /// <summary>
        /// Gets the graphics device.
        /// </summary>
        public GraphicsDevice GraphicsDevice
        {
            get { return graphicsDevice; }
            set { graphicsDevice = value; }
        }
        private GraphicsDevice graphicsDevice;

        /// <summary>
        /// Gets the content manager.
        /// </summary>
        public Microsoft.Xna.Framework.Content.ContentManager Content
        {
            get { return content; }
            set { content = value; }
        }
        private Microsoft.Xna.Framework.Content.ContentManager content;

        /// <summary>
        /// Gets or sets whether the game is active.
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }
        private bool isActive = true;

        /// <summary>
        /// Incremented by every Update and reset to zero by Draw. A value of 1 therefore means this
        /// is the first update since the last draw.
        /// </summary>
        private int numUpdatesSinceDraw;

        /// <summary>
        /// Gets or sets whether the game should exit.
        /// </summary>
        public bool Exit
        {
            get { return exit; }
            set { exit = value; }
        }
        private bool exit;

        /// <summary>
        /// Gets the current game state.
        /// </summary>
        public GameState GameState
        {
            get { return gameState; }
        }
        private GameState gameState;

        /// <summary>
        /// Set by the first InGame update once the game mode has begun, and cleared by UnloadLevel.
        /// While it is false, new local players are placed at the grid centre instead of
        /// respawning.
        /// </summary>
        private bool gameHasBegun;

        private Theme theme;
        private string mapName;

        private TimeSpan localLevelTime;
        /// <summary>
        /// Difference between the server clock and localLevelTime. It lets ServerLevelTime keep
        /// advancing with local time once it has been set.
        /// </summary>
        private TimeSpan serverTimeOffset;

        private IEnumerator<float> loadingEnumerator;
        private ProgressReport progressReport;

        /// <summary>
        /// Gets the elapsed amount of time in the game, since the level started.
        /// </summary>
        public TimeSpan LocalLevelTime
        {
            get { return localLevelTime; }
        }

        /// <summary>
        /// Gets and sets the elapsed amount of time in the game, using the server as the clock.
        /// </summary>
        public TimeSpan ServerLevelTime
        {
            get { return localLevelTime + serverTimeOffset; }
            // Example: with localLevelTime at 10 s, setting 12 s stores an offset of 2 s. When
            // local time later reaches 15 s, the getter returns 17 s.
            set { serverTimeOffset = value - localLevelTime; }
        }

        /// <summary>
        /// Gets the current theme.
        /// </summary>
        public Theme Theme
        {
            get { return theme; }
        }

        /// <summary>
        /// Gets the current map name.
        /// </summary>
        public string MapName
        {
            get { return mapName; }
        }

        private bool Paused
        {
            // Checks run in order, so an ended game counts as paused even in tutorial or network
            // play. Only otherwise does losing activity or GUI focus pause the game.
            get
            {
                GameMode gameMode = GameMode.Instance;
                if (gameMode.GameHasEnded)
                    return true;

                // Never pause if tutorial or network game.
                if (gameMode is TutorialMode)
                    return false;
                if (NetworkManager.Instance.IsNetworkGame)
                    return false;

                return !IsActive ||
                    GuiManager.Instance.HasFocus;
            }
        }

        /// <summary>
        /// Set by SetGameState. Draw then clears the screen, skips exactly one frame and resets the
        /// flag.
        /// </summary>
        private bool justChangedGameState;

        private SpriteBatch spriteBatch;

        /// <summary>
        /// Ensures ReadyToAcceptInvite is called on the first Update only.
        /// </summary>
        private bool registeredInvite;

        private Rectangle titleSafeArea;

        public Rectangle TitleSafeArea
        {
            get { return titleSafeArea; }
        }

        /// <summary>
        /// Any longer frame is treated as 50 ms, so during a 200 ms stall game time advances only
        /// 50 ms.
        /// </summary>
        private static readonly TimeSpan MaximumElapsedTime = TimeSpan.FromMilliseconds(50); // 20 fps

        public Game()
        {
            instance = this;
        }

        private void AddComponent(IComponent component)
        {
            components.Add(component);
        }

        /// <summary>
        /// Must be called after GraphicsDevice is set, since the title safe area and sprite batch
        /// come from it.
        /// </summary>
        public void Initialize()
        {
            titleSafeArea = graphicsDevice.Viewport.TitleSafeArea;
            CLRProfilerControl.LogWriteLine("Started initializing");

            System.Threading.Thread.CurrentThread.Name = "Main";

            spriteBatch = new SpriteBatch(graphicsDevice);

            // Construct components.
            AddComponent(new SettingsManager());
            AddComponent(new SoundManager());
            AddComponent(new TextManager());
            AddComponent(new HudManager());
            AddComponent(new GuiManager());
            AddComponent(new MainMenu());
            AddComponent(new DecalManager());
            AddComponent(new InputManager());
            AddComponent(new Grid());
            AddComponent(new BlockManager());
            AddComponent(new PhysicsManager());
            AddComponent(new AnimationManager());
            AddComponent(new ThreadManager());
            AddComponent(new EntityManager());
            AddComponent(new ParticleManager());
            AddComponent(new PostProcessorManager());
            AddComponent(new CameraManager());
            AddComponent(new AIManager());
            AddComponent(new NetworkManager());
            AddComponent(new ShadowManager());
            AddComponent(new LightManager());
            AddComponent(new DebugDraw());
            AddComponent(new CheatsManager());
            AddComponent(new ProfileManager());
            #region Game Modes
            // Not added to components, so the component loops never update, load or unload it.
            new DeathMatch();
            #endregion

            SoundManager.Instance.Initialize();
            InputManager.Instance.Initialize();
            MainMenu.Instance.Initialize();
            GuiManager.Instance.Initialize();
            SettingsManager.Instance.Initialize();
            CameraManager.Instance.Initialize();
            NetworkManager.Instance.Initialize();

            CLRProfilerControl.LogWriteLine("Finished initializing");

            SetGameState(GameState.MainMenu);
            // Subscribing lets gamers who sign in later get a presence mode matching the current
            // state.
            Microsoft.Xna.Framework.GamerServices.SignedInGamer.SignedIn += new EventHandler<Microsoft.Xna.Framework.GamerServices.SignedInEventArgs>(SignedInGamer_SignedIn);

            // For some reason, loading these names for shader params allows the variable to appear in fx composer.
            Util.LoadShaderParams();
        }

        public void OnExiting()
        {
            ThreadManager.Instance.TerminateThreads();
            CLRProfilerControl.LogWriteLine("Exiting");
        }

        private void UnloadLevel()
        {
            // Waits for ThreadManager's threads before any component unloads level data.
            ThreadManager.Instance.WaitForThreads();

            // Unloading is entered first so that components see that state while OnUnloadLevel
            // runs, then MainMenu follows.
            SetGameState(GameState.Unloading);
            foreach (IComponent component in components)
            {
                component.OnUnloadLevel();
            }
            localPlayers.Clear();
            SetGameState(GameState.MainMenu);
            gameHasBegun = false;
            loadingEnumerator = null;

            localLevelTime = TimeSpan.Zero;
            // Clearing both clocks means the next level's time and any new server offset start
            // from zero.
            serverTimeOffset = TimeSpan.Zero;
        }

        private void SetGameState(GameState gameState)
        {
            // Re-setting the current state does nothing: no music change, no skipped frame, no
            // presence update.
            if (gameState != this.gameState)
            {
                // Play menu music if we're switching to the main menu.
                if (gameState == GameState.MainMenu)
                {
                    MainMenu.Instance.PlayMusic();
                }
                else if (gameState == GameState.InGame)
                {
                    MainMenu.Instance.StopMusic();
                }

                this.gameState = gameState;
                justChangedGameState = true;

                // Update all signed in gamers (used for presence)
                foreach (Microsoft.Xna.Framework.GamerServices.SignedInGamer signedInGamer in Microsoft.Xna.Framework.GamerServices.Gamer.SignedInGamers)
                    UpdateGamerState(signedInGamer);
            }
        }

        private void SignedInGamer_SignedIn(object sender, Microsoft.Xna.Framework.GamerServices.SignedInEventArgs e)
        {
            // Update state if someone just signed in.
            UpdateGamerState(e.Gamer);
        }

        private void UpdateGamerState(Microsoft.Xna.Framework.GamerServices.SignedInGamer signedInGamer)
        {
            // Unloading and any other unlisted state leave the gamer's presence mode unchanged.
            switch (gameState)
            {
                case GameState.MainMenu:
                    signedInGamer.Presence.PresenceMode = Microsoft.Xna.Framework.GamerServices.GamerPresenceMode.AtMenu;
                    break;
                case GameState.InGame:
                    signedInGamer.Presence.PresenceMode = Microsoft.Xna.Framework.GamerServices.GamerPresenceMode.InCombat;
                    break;
                case GameState.Loading:
                    signedInGamer.Presence.PresenceMode = Microsoft.Xna.Framework.GamerServices.GamerPresenceMode.StartingGame;
                    break;
                default:
                    break;
            }
        }

        public void ReturnToLobby()
        {
            // Unloads first, then lets the network layer react, and leaves only the game settings
            // window open.
            UnloadLevel();
            NetworkManager.Instance.OnReturnToLobby();
            GuiManager.Instance.ClearWindows();
            GuiManager.Instance.AddWindow(GuiManager.Instance.GameSettingsWindow);
        }

        public void ReturnToMainMenu()
        {
            UnloadLevel();
            NetworkManager.Instance.OnReturnToMainMenu();
            GuiManager.Instance.ClearWindows();
        }

        #region Start Local Game
        public void StartTutorial()
        {
            GameSettings gameSettings = new GameSettings();
            gameSettings.GameMode = GameModeType.Tutorial;
            gameSettings.MapFile = "Data/Maps/tutorial.map";
            gameSettings.NumLocalPlayers = 1;
            gameSettings.Theme = Theme.Desert;

            StartLoading(gameSettings);
        }

        private void SetNumLocalPlayers(int numPlayers)
        {
            int oldNumPlayers = localPlayers.Count;

            // Shrinking removes surplus players from the end, both from the entity manager and
            // from the list. Example: going from 3 to 1 removes indices 1 and 2.
            if (oldNumPlayers > numPlayers)
            {
                for (int i = numPlayers; i < oldNumPlayers; i++)
                {
                    EntityManager.Instance.RemoveEntity(localPlayers[i].Target);
                }
                localPlayers.RemoveRange(numPlayers, oldNumPlayers - numPlayers);
            }
            else
            {
                for (int i = oldNumPlayers; i < numPlayers; i++)
                {
                    Player player = new Player(PlayerType.Human);
                    
                    // If it's player one, set LocalPlayerIndex to it
                    if (i == 0)
                    {
                        // Only the first local player takes its controller from InputManager's
                        // last button press.
                        player.SetLocalPlayerIndex(InputManager.Instance.LastButtonPressIndex);
                    }

                    player.Team = GetRandomTeam(player);
                    
                    player.Initialize();
                    // A player respawns only once the game has begun and it has a controller index
                    // other than -1. Otherwise it is placed on the centre square, for example
                    // square [10, 7] on a 20 by 15 grid.
                    if (gameHasBegun && player.LocalPlayerIndex != (PlayerIndex)(-1))
                    {
                        player.Respawn();
                    }
                    else
                    {
                        // Starting spot, used in tutorial map.
                        int x = Grid.Instance.Width / 2;
                        int y = Grid.Instance.Height / 2;
                        GridSquare gridSquare = Grid.Instance.Squares[x, y];
                        player.Position = gridSquare.GetTopCenterPosition();
                    }
                    EntityManager.Instance.AddEntity(player);
                    EntityManager.Instance.AddRemoveQueuedEntities(); // Make sure it gets added now so it can be accessed below.
                    localPlayers.Add(new EntityReference<Player>(player));
                }
            }

            // After resizing, camera i follows player i and each crosshair is re-centred. This
            // relies on Target being resolvable, which the flush above provides.
            CameraManager.Instance.SetNumSplitScreen(numPlayers);
            for (int i = 0; i < numPlayers; i++)
            {
                CameraManager.Instance.Cameras[i].FollowEntity = localPlayers[i].Target;

                Player player = localPlayers[i].Target;
                player.CrosshairNormalisedPosition = Vector2.Zero;
            }
        }
        
        /// <summary>
        /// Scans One through Four for a controller not held by a local player. If none is both free
        /// and connected, it retries ignoring connection. If all four are taken even then, it
        /// returns the value one past Four.
        /// </summary>
        private PlayerIndex GetNextFreeController(bool mustBeConnected)
        {
            PlayerIndex index = PlayerIndex.One;
            while (index <= PlayerIndex.Four && !IsControllerFree(index, mustBeConnected))
            {
                index++;
            }
            // If there's no free controllers, try again with no requirement to be connected.
            if (mustBeConnected && index > PlayerIndex.Four)
            {
                return GetNextFreeController(false);
            }
            return index;
        }

        /// <summary>
        /// With mustBeConnected, a disconnected pad is never free. Players whose Target is null do
        /// not block an index.
        /// </summary>
        public bool IsControllerFree(PlayerIndex playerIndex, bool mustBeConnected)
        {
            if (mustBeConnected)
            {
                if (!GamePad.GetState(playerIndex).IsConnected)
                {
                    return false;
                }
            }
            for (int i = 0; i < localPlayers.Count; i++)
            {
                Player player = localPlayers[i].Target;
                if (player != null && player.LocalPlayerIndex == playerIndex)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Loading
        /// <summary>
        /// Runs as a coroutine, and each yielded float is the overall progress shown by the loading
        /// window. totalWeight is the InitializationWeight of each uninitialized component plus the
        /// LoadingWeight of all components. Example: two uninitialized components with
        /// initialization weights 1 and 1 and loading weights 2 and 4 give 8, with shares 0.125,
        /// 0.125, 0.25 and 0.5.
        /// </summary>
        private IEnumerable<float> LoadingEnumerable(GameSettings gameSettings)
        {
            // Initialize components
            float totalWeight = components.Where((x) => { return !x.Initialized; }).Sum((y) => { return y.InitializationWeight; }) +
                components.Sum((x) => { return x.LoadingWeight; });
            progressReport = new ProgressReport();
            foreach (IComponent component in components)
            {
                if (!component.Initialized)
                {
                    progressReport.StatusText = string.Format("Initializing {0}...", component.LoadingName);
                    progressReport.UpdateParentProgress(component.InitializationWeight / totalWeight);
                    // Yields before calling Initialize, so the status text is shown before the
                    // work for that component runs.
                    yield return progressReport.ParentProgressResolved;

                    component.Initialize();
                }
            }
            
            // Now that components are initialized, we can load the map file.
            progressReport.StatusText = "Loading Map...";
            yield return progressReport.ParentProgressResolved;
            // The map loads after every component is initialized and before any OnLoadLevel, so
            // level loading can read the Grid.
            Grid.Instance.LoadMap(gameSettings.MapFile);
            
            // Load level components
            foreach (IComponent component in components)
            {
                progressReport.StatusText = string.Format("Loading {0}...", component.LoadingName);
                progressReport.UpdateParentProgress(component.LoadingWeight / totalWeight);
                // Every sub-progress value a component yields becomes one step, and so one frame,
                // of loading.
                foreach (float subProgress in component.OnLoadLevel(progressReport))
                {
                    progressReport.UpdateSubProgress(subProgress);
                    yield return progressReport.ParentProgressResolved;
                }
            }

            HudManager.Instance.CreateMinimapTexture();

            // The previous mode is disposed before the new one is created. A GameModeType not
            // listed below creates no mode here.
            GameMode.Dispose();

            // Initialize rules
            switch (gameSettings.GameMode)
            {
                case GameModeType.Tutorial:
                    TutorialMode tutorialMode = new TutorialMode();
                    tutorialMode.Initialize();
                    break;
                case GameModeType.DeathMatch:
                    DeathMatch deathMatch = new DeathMatch()
                    {
                        TimeLimit = System.TimeSpan.FromMinutes(gameSettings.TimeLimit),
                        FragLimit = gameSettings.FragLimit
                    };
                    deathMatch.Initialize();
                    break;
                case GameModeType.TeamDeathMatch:
                    TeamDeathMatch teamDeathMatch = new TeamDeathMatch()
                    {
                        TimeLimit = System.TimeSpan.FromMinutes(gameSettings.TimeLimit),
                        TeamFragLimit = gameSettings.TeamFragLimit
                    };
                    teamDeathMatch.Initialize();
                    break;
                case GameModeType.CaptureTheFlag:
                    CaptureTheFlag captureTheFlag = new CaptureTheFlag()
                    {
                        TimeLimit = System.TimeSpan.FromMinutes(gameSettings.TimeLimit),
                        CaptureLimit = gameSettings.CaptureLimit
                    };
                    captureTheFlag.Initialize();
                    break;
                default:
                    break;
            }
            

            // Create player entities for all of the local players
            SetNumLocalPlayers(gameSettings.NumLocalPlayers);
            EntityManager.Instance.AddRemoveQueuedEntities(); // Add players so bots can get a list of them now.

            // Create AI Players
            for (int i = 0; i < gameSettings.NumBots; i++)
            {
                Player botPlayer = new Player(PlayerType.Bot);
                botPlayer.GetComponent<BotComponent>().BotSkill = gameSettings.BotSkill;
                // Each bot is flushed into the entity manager before the next one is created, so
                // team counts include every earlier bot.
                botPlayer.Team = GetRandomTeam(botPlayer);
                botPlayer.Initialize();
                EntityManager.Instance.AddEntity(botPlayer);
                EntityManager.Instance.AddRemoveQueuedEntities(); // Add as they're created so they can get a list of players.
            }
            AIManager.Instance.AssignBotRoles();

            // After this value, the next MoveNext returns false and ContinueLoading calls
            // FinishedLoading.
            yield return 1.0f; // hack since the gui calls .Current before it checks for End
        }

        /// <summary>
        /// Called from the menu to begin the loading process.
        /// </summary>
        public void StartLoading(GameSettings gameSettings)
        {
            CLRProfilerControl.LogWriteLine("Started loading");
            theme = gameSettings.Theme;
            mapName = GameSettingsWindow.GetMapNameFromFileName(gameSettings.MapFile);

            SetGameState(GameState.Loading);

            // Create the coroutine.  Dodgy, but allows for load to be split up into multiple frames.
            loadingEnumerator = LoadingEnumerable(gameSettings).GetEnumerator();

            // Display the loading window.
            GuiManager.Instance.AddWindow(GuiManager.Instance.LoadingWindow);
        }

        /// <summary>
        /// Continues where we left off during loading.
        /// </summary>
        private void ContinueLoading()
        {
            try
            {
                if (loadingEnumerator.MoveNext())
                {
                    GuiManager.Instance.LoadingWindow.SetLoadingProgress(progressReport.StatusText, loadingEnumerator.Current);
                }
                else
                {
                    FinishedLoading();
                }
            }
            catch (DisconnectWhileLoadingException)
            {
                // Just end, we're not in-game anymore so we can't do anyting silly.
            }
        }

        /// <summary>
        /// Called once the map is finished loading.
        /// </summary>
        private void FinishedLoading()
        {
            // Closes the loading window opened by StartLoading before the state changes to InGame.
            GuiManager.Instance.RemoveWindow();
            loadingEnumerator = null;
            SetGameState(GameState.InGame);
            NetworkManager.Instance.OnFinishedLoading();
            CLRProfilerControl.LogWriteLine("Finished loading");

            // Forces a full collection once, right after loading has allocated level data.
            GC.Collect();
        }
        #endregion

        /// <summary>
        /// Dispatches on gameState. Each state updates only the components it needs, and Unloading
        /// updates nothing.
        /// </summary>
        public void Update(TimeSpan elapsedTime)
        {
            // Cap off the elapsedTime so there's no gaps for the physics integration.
            if (elapsedTime > MaximumElapsedTime)
            {
                elapsedTime = MaximumElapsedTime;
            }

            numUpdatesSinceDraw++;

            if (!registeredInvite)
            {
                NetworkManager.Instance.ReadyToAcceptInvite();
                registeredInvite = true;
            }

            // If we're loading, initialize a component.
            if (gameState == GameState.Loading)
            {
                SoundManager.Instance.Update(elapsedTime);

                NetworkManager.Instance.Update(elapsedTime); // for talking

                // Example: if two updates run before a draw, only the first steps loading, because
                // the second sees a count of 2.
                if (loadingEnumerator != null && numUpdatesSinceDraw == 1) // Pace out the initialization and loading.
                {
                    ContinueLoading();
                }
            }
            // If we're in the main menu, update those components.
            else if (gameState == GameState.MainMenu)
            {
                SoundManager.Instance.Update(elapsedTime);

                GuiManager.Instance.Update(elapsedTime);
                InputManager.Instance.Update(elapsedTime);
                MainMenu.Instance.Update(elapsedTime);
                SettingsManager.Instance.Update(elapsedTime);

                NetworkManager.Instance.Update(elapsedTime);
            }
            // Otherwise, update the game (paused or unpaused.)
            else if (gameState == GameState.InGame)
            {
                // Skip updates once too many have run since the last draw.
                // Kind of an ugly hack, but cuts down on input lag.
                if (numUpdatesSinceDraw > 3)
                    return;

                if (!gameHasBegun)
                {
                    // Level time restarts at zero when play begins, not when loading began. Queued
                    // entities are added before BeginGame.
                    localLevelTime = TimeSpan.Zero;
                    EntityManager.Instance.AddRemoveQueuedEntities();
                    GameMode.Instance.BeginGame();
                    gameHasBegun = true;
                }

                if (Paused)
                {
                    // While paused, only the listed managers update and localLevelTime does not
                    // advance. GameMode.Update below runs either way.
                    SoundManager.Instance.Update(elapsedTime);

                    GuiManager.Instance.Update(elapsedTime);
                    InputManager.Instance.Update(elapsedTime);
                    SettingsManager.Instance.Update(elapsedTime);
                    CameraManager.Instance.Update(elapsedTime);

                    NetworkManager.Instance.Update(elapsedTime);
                }
                else // Not paused
                {
                    // Advance local time
                    localLevelTime += elapsedTime;

                    // Update all the components.
                    foreach (IComponent component in components)
                    {
                        component.Update(elapsedTime);
                    }
                }

                GameMode.Instance.Update(elapsedTime);
            }
        }

        public void Draw()
        {
            // Resetting the count here is what lets the next Update step loading or run in-game
            // updates.
            numUpdatesSinceDraw = 0;

            graphicsDevice.Clear(Color.Black);

            // Avoid some draw errors after changing game state.
            if (justChangedGameState)
            {
                justChangedGameState = false;
                return;
            }

            if (gameState == GameState.MainMenu || gameState == GameState.Loading)
            {
                MainMenu.Instance.Draw();
                GuiManager.Instance.Draw2D();
            }
            else // InGame
            {

                // Figure out if we need to render off screen render targets, or if we can render directly to the screen.
                // We render off screen if we are rendering more than 1 camera, or if at least one of them
                // is affected by damage flash, since that effect is baked into shaders, and shaders don't work
                // with a viewport set as the render target.
                bool offScreenRendering = false;
                CameraManager cameraManager = CameraManager.Instance;
                // With zero cameras, neither branch is taken and nothing is rendered per camera.
                if (cameraManager.Cameras.Count > 1)
                {
                    offScreenRendering = true;
                }
                else if (cameraManager.Cameras.Count == 1)
                {
                    Player player = cameraManager.Cameras[0].FollowEntity as Player;
                    if (player != null)
                    {
                        if (player.FlashTimer.Enabled)
                        {
                            offScreenRendering = true;
                        }
                    }
                }

                // Loop through each camera, updating and rendering.
                foreach (Camera camera in cameraManager.Cameras)
                {
                    // Visibility, the shadow map and the normal/depth pass are produced per camera
                    // before that camera's target or viewport is bound.
                    EntityManager.Instance.UpdateVisibleEntities(camera);

                    ShadowManager.Instance.CreateShadowMap(camera);

                    // Render normals/depth for effects
                    PostProcessorManager.Instance.ToonEffect.RenderNormalDepth(camera);

                    if (offScreenRendering)
                    {
                        Game.Instance.GraphicsDevice.SetRenderTarget(camera.RenderTarget);
                    }
                    else
                    {
                        // Render to the screen
                        Game.Instance.GraphicsDevice.Viewport = camera.Viewport;
                    }

                    graphicsDevice.Clear(Color.Black);
                    // Sampler slot 1 is set to the shadow map sampler on every pass, after the
                    // target or viewport change.
                    graphicsDevice.SamplerStates[1] = Util.ShadowMapSamplerState;
                    LightManager.Instance.UpdateVisibleLights(camera);
                    BlockManager.Instance.DrawBlocks(camera);
                    DecalManager.Instance.Draw(camera);
                    EntityManager.Instance.DrawEntities(camera);
                    PostProcessorManager.Instance.ToonEffect.DrawEdgeOverlay(camera);
                    ParticleManager.Instance.Draw(camera);
                    TextManager.Instance.Draw3D(camera);

                    Player followingPlayer = camera.FollowEntity as Player;
                    if (followingPlayer != null)
                    {
                        HudManager.Instance.Draw3D(camera, followingPlayer);
                        if (!GuiManager.Instance.HasFocus
                            && followingPlayer.LocalPlayerIndex != (PlayerIndex)(-1))
                        {
                            // The crosshair is hidden while the GUI has focus and for a followed
                            // player whose controller index is -1.
                            followingPlayer.DrawCrosshair(camera);
                        }
                    }

                    #region Multiple Camera Scene Rendering (with split screen)
                    // Draw each camera scene into its own render target.
                    PostProcessorManager.Instance.Draw(camera);

                    // Reset the render target if rendering off-screen.
                    if (offScreenRendering)
                    {
                        // Restores the back buffer or the full viewport so that the next camera
                        // and the 2D overlays start from a known state.
                        Game.Instance.GraphicsDevice.SetRenderTarget(null);
                    }
                    else
                    {
                        Game.Instance.GraphicsDevice.Viewport = cameraManager.DefaultViewPort;
                    }
                    #endregion
                }

                if (offScreenRendering)
                {
                    // Each camera's render target is copied opaquely onto the back buffer at its
                    // viewport's top-left corner.
                    spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
                    foreach (Camera camera in cameraManager.Cameras)
                    {
                        spriteBatch.Draw(camera.RenderTarget, new Vector2(camera.Viewport.X, camera.Viewport.Y), Color.White);
                    }
                    spriteBatch.End();
                    // Resets render states after the sprite batch, before the HUD and GUI draw on
                    // top.
                    Util.ResetSpriteBatchRenderStates();
                }

                HudManager.Instance.Draw2D();
                GuiManager.Instance.Draw2D();
                ProfileManager.Instance.Draw();
            }
        }

        public Color[] GetScreenshot(out int width, out int height)
        {
            // Reads the whole back buffer. Example: a 1280 by 720 buffer gives an array of 921600
            // colors, with the width and height returned through the out parameters.
            PresentationParameters pp = graphicsDevice.PresentationParameters;
            width = pp.BackBufferWidth;
            height = pp.BackBufferHeight;
            Color[] colors = new Color[width * height];
            graphicsDevice.GetBackBufferData(colors);
            return colors;
        }
        
        #region Team Stuff
        /// <summary>
        /// Gets a random team, balancing team sizes against the current team.
        /// </summary>
        /// <param name="targetPlayer">The player being added.</param>
        /// <returns>A team</returns>
        public Team GetRandomTeam(Player targetPlayer)
        {
            // There is no randomness: the player joins the team with fewer members, with ties
            // going to Red. Example: 2 blue and 2 red gives Red, and 2 blue and 3 red gives Blue.
            // The target player itself and players on neither team are not counted.
            if(GameMode.Instance.TeamGame)
            {
                int blues = 0;
                int reds = 0;

                foreach (Player player in EntityManager.Instance.PlayerEntities)
                {
                    if (player != targetPlayer)
                    {
                        if (player.Team == Team.Blue)
                        {
                            blues++;
                        }
                        else if (player.Team == Team.Red)
                        {
                            reds++;
                        }
                    }
                }

                if (blues >= reds)
                    return Team.Red;

                return Team.Blue;
            }
            // Non-team modes always get Team.None.
            return Team.None;
        }
        #endregion
    }
}
