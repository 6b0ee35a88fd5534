/*
 * A settings window that lets the player pick a map, theme, game mode, limits, bots and local
 * players, then starts a local game, starts a hosted network game or opens a purchase prompt. Each
 * combo box is a piece of state read and written through typed properties, and the GameSettings
 * property packs these into one object or unpacks one into the combos. Any combo change goes
 * through OnSettingsChanged, which calls UpdateGameType to reshow the right controls, redo the
 * layout and refresh the map preview, and then raises SettingsChanged. Update runs a countdown
 * that auto-starts a hosted network game once remote gamers have joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;
using System.Text;

namespace Sollevia
{
    public class GameSettingsWindow : WidgetContainerWindow
    {
        /// <summary>
        /// Countdown length for a host with remote gamers; Update shows the whole seconds left on
        /// the start button.
        /// </summary>
        private static readonly TimeSpan AutoStartTimeLimit = TimeSpan.FromSeconds(45);

        private Button okButton;

        private ComboBox mapCombo = new ComboBox("Map:");
        private ComboBox themeCombo = new ComboBox("Theme:");
        private ComboBox gameModeCombo = new ComboBox("Game Mode:");
        private ComboBox botSkillCombo = new ComboBox("Bot Skill:");
        private ComboBox timeLimitCombo = new ComboBox("Time Limit:");
        private ComboBox fragLimitCombo = new ComboBox("Frag Limit:");
        /// <summary>
        /// Shares its caption with fragLimitCombo; for each known game mode, UpdateGameType shows
        /// at most one of the three limit combos.
        /// </summary>
        private ComboBox teamFragLimitCombo = new ComboBox("Frag Limit:");
        private ComboBox captureLimitCombo = new ComboBox("Capture Limit:");

        private ComboBox botsCombo = new ComboBox("Bots:");
        private ComboBox playersCombo = new ComboBox("Players:");

        private Label mapSizeLabel = new Label("Map Size");
        private Label dimensionsLabel = new Label("Dimensions");
        private Label playersLabel = new Label("Players");

        private Texture2D mapPreview;
        private Texture2D lockedTexture;

        /// <summary>
        /// Square area the thumbnail is fitted into, at the window's top left; ArrangeWidgets
        /// places the right-hand column and the info labels relative to it.
        /// </summary>
        private Rectangle previewContainer = new Rectangle(5, 5, 256, 256);
        /// <summary>
        /// Thumbnail area scaled to the map's aspect ratio and centred inside previewContainer,
        /// computed by UpdateMapPreview.
        /// </summary>
        private Rectangle previewRectangle;

        private List<MapInfo> mapList;

        /// <summary>
        /// Time that has passed while a host has remote gamers; reset to zero whenever that
        /// condition stops holding or the window is shown.
        /// </summary>
        private TimeSpan autoStartTimer;

        /// <summary>
        /// True when a non-demo map is selected in trial mode; it draws the lock overlay and makes
        /// Start open the purchase window instead of starting.
        /// </summary>
        private bool locked;

        public event SettingsChangedEventHandler SettingsChanged;

        public List<MapInfo> MapList
        {
            get { return mapList; }
        }

        public string MapName
        {
            get { return mapCombo.Value; }
            set { mapCombo.Value = value; }
        }

        public Theme Theme
        {
            // Theme, game mode and bot skill map one-to-one onto combo indices, because the
            // constructor adds the entries in enum order starting from zero.
            get { return (Theme)themeCombo.SelectedIndex; }
            set { themeCombo.SelectedIndex = (int)value; }
        }

        public GameModeType GameMode
        {
            get { return (GameModeType)gameModeCombo.SelectedIndex; }
            set { gameModeCombo.SelectedIndex = (int)value; }
        }

        public BotSkill BotSkill
        {
            get { return (BotSkill)botSkillCombo.SelectedIndex; }
            set { botSkillCombo.SelectedIndex = (int)value; }
        }

        public int NumBots
        {
            // The numeric properties parse the combo's text; each combo only holds entries built
            // from integers in the constructor.
            get { return int.Parse(botsCombo.Value); }
            set { botsCombo.Value = value.ToString(); }
        }

        public int NumLocalPlayers
        {
            get { return int.Parse(playersCombo.Value); }
            set { playersCombo.Value = value.ToString(); }
        }

        public int FragLimit
        {
            get { return int.Parse(fragLimitCombo.Value); }
            set { fragLimitCombo.Value = value.ToString(); }
        }

        public int TeamFragLimit
        {
            get { return int.Parse(teamFragLimitCombo.Value); }
            set { teamFragLimitCombo.Value = value.ToString(); }
        }

        public int CaptureLimit
        {
            get { return int.Parse(captureLimitCombo.Value); }
            set { captureLimitCombo.Value = value.ToString(); }
        }

        public int TimeLimit
        {
            get { return int.Parse(timeLimitCombo.Value); }
            set { timeLimitCombo.Value = value.ToString(); }
        }

        /// <summary>
        /// Gets the game settings.  Only used for local games.
        /// </summary>
        public GameSettings GameSettings
        {
            get
            {
                GameSettings settings = new GameSettings();
                // An unknown map name gives a default MapInfo, so MapFile then comes from that
                // default object.
                settings.MapFile = GetMapInfo(MapName).MapPath;
                settings.Theme = Theme;
                settings.GameMode = GameMode;
                settings.BotSkill = BotSkill;
                settings.NumBots = NumBots;
                settings.NumLocalPlayers = NumLocalPlayers;
                settings.FragLimit = FragLimit;
                settings.TeamFragLimit = TeamFragLimit;
                settings.CaptureLimit = CaptureLimit;
                settings.TimeLimit = TimeLimit;
                return settings;
            }
            set
            {
                GameSettings settings = value;
                // Reverses the getter by taking the file name without extension, so the round trip
                // returns the same map only when a map's name matches the file name of its
                // MapPath.
                MapName = GetMapNameFromFileName(settings.MapFile);
                // The mode list is rebuilt for the new map before GameMode is set, so the
                // capture-the-flag entry exists when this map allows it.
                UpdateVisibleGameModes();
                Theme = settings.Theme;
                GameMode = settings.GameMode;
                BotSkill = settings.BotSkill;
                TimeLimit = settings.TimeLimit;
                FragLimit = settings.FragLimit;
                TeamFragLimit = settings.TeamFragLimit;
                CaptureLimit = settings.CaptureLimit;
                NumBots = settings.NumBots;
                NumLocalPlayers = settings.NumLocalPlayers;
                UpdateMapPreview();
                OnSettingsChanged();
            }
        }

        public GameSettingsWindow()
        {
            lockedTexture = Game.Instance.Content.Load<Texture2D>("Thumbnails/locked");

            mapList = Game.Instance.Content.Load<List<MapInfo>>(@"Maps/MapList");
            foreach (MapInfo map in mapList)
            {
                mapCombo.AddValue(map.MapName);
            }
            // Starts on a random map; in trial mode up to 100 further random picks look for a demo
            // map, and if none turns up the last pick stays and UpdateMapPreview marks it locked.
            mapCombo.SelectedIndex = Util.Random.Next(mapCombo.NumValues);
            if (Guide.IsTrialMode)
            {
                for (int i = 0; i < 100 && GetMapInfo(mapCombo.Value).DemoMap == false; i++)
                {
                    // Try to select a free map
                    mapCombo.SelectedIndex = Util.Random.Next(mapCombo.NumValues);
                }
            }

            for (int themeIndex = 0; themeIndex < (int)Theme.Count; themeIndex++)
                themeCombo.AddValue(((Theme)themeIndex).Description());
            themeCombo.SelectedIndex = Util.Random.Next(themeCombo.NumValues);

            // Adds three mode entries, indices 0 to 2; UpdateVisibleGameModes later rebuilds this
            // list to two or three entries depending on the map.
            for (int gameModeIndex = 0; gameModeIndex <= 2; gameModeIndex++)
                gameModeCombo.AddValue(((GameModeType)gameModeIndex).Description());
            gameModeCombo.SelectedIndex = Util.Random.Next(gameModeCombo.NumValues);

            for (int difficultyIndex = 0; difficultyIndex < (int)BotSkill.Count; difficultyIndex++)
                botSkillCombo.AddValue(((BotSkill)difficultyIndex).Description());
            botSkillCombo.SelectedIndex = 1;

            // Builds 12 entries from 5 to 60 in steps of 5; the later lists are 5 to 100 by 5, 20
            // to 200 by 20, 1 to 10, 0 to 7 bots and 1 to 4 players.
            for (int timeLimitIndex = 5; timeLimitIndex <= 60; timeLimitIndex += 5)
                timeLimitCombo.AddValue(timeLimitIndex.ToString());
            timeLimitCombo.Value = "30";

            for (int fragLimitIndex = 5; fragLimitIndex <= 100; fragLimitIndex += 5)
                fragLimitCombo.AddValue(fragLimitIndex.ToString());
            fragLimitCombo.Value = "30";

            for (int teamFragLimitIndex = 20; teamFragLimitIndex <= 200; teamFragLimitIndex += 20)
                teamFragLimitCombo.AddValue(teamFragLimitIndex.ToString());
            teamFragLimitCombo.Value = "100";

            for (int captureLimitIndex = 1; captureLimitIndex <= 10; captureLimitIndex++)
                captureLimitCombo.AddValue(captureLimitIndex.ToString());
            captureLimitCombo.Value = "5";

            for (int numBotsIndex = 0; numBotsIndex <= 7; numBotsIndex++)
                botsCombo.AddValue(numBotsIndex.ToString());
            botsCombo.Value = "5";

            for (int numPlayersIndex = 1; numPlayersIndex <= 4; numPlayersIndex++)
                playersCombo.AddValue(numPlayersIndex.ToString());
            playersCombo.Value = "1";

            okButton = new Button("Start Game");

            // Handlers are attached only after all defaults are set, so the initial selections
            // above raise no SettingsChanged.
            mapCombo.ValueChanged += x => OnSettingsChanged();
            themeCombo.ValueChanged += x => OnSettingsChanged();
            gameModeCombo.ValueChanged += x => OnSettingsChanged();
            botSkillCombo.ValueChanged += x => OnSettingsChanged();
            timeLimitCombo.ValueChanged += x => OnSettingsChanged();
            fragLimitCombo.ValueChanged += x => OnSettingsChanged();
            teamFragLimitCombo.ValueChanged += x => OnSettingsChanged();
            captureLimitCombo.ValueChanged += x => OnSettingsChanged();

            // Bots and players get their own handlers, which keep the two together within eight
            // participants.
            botsCombo.ValueChanged += BotsComboChanged;
            playersCombo.ValueChanged += PlayersComboChanged;

            okButton.Pressed += OkButton_Pressed;

            playersLabel.WrapText = true;

            // The order added here is the order ArrangeWidgets stacks widgets and DrawInside draws
            // them; playersLabel sits in the right-hand column while the two map labels go under
            // the preview.
            AddWidget(mapCombo);
            AddWidget(themeCombo);
            AddWidget(gameModeCombo);
            AddWidget(timeLimitCombo);
            AddWidget(fragLimitCombo);
            AddWidget(teamFragLimitCombo);
            AddWidget(captureLimitCombo);
            AddWidget(botSkillCombo);
            AddWidget(botsCombo);
            AddWidget(playersCombo);
            AddWidget(playersLabel);

            AddWidget(okButton);
            AddWidget(mapSizeLabel);
            AddWidget(dimensionsLabel);
            FocusedWidget = okButton;
            Width = 800;
            // Layout must come before CentreWindow, since ArrangeWidgets sets the inner height
            // that centring depends on.
            ArrangeWidgets();
            CentreWindow();
            UpdateMapPreview();
        }

        protected override void DrawInside(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            // The thumbnail is drawn first and the lock overlay covers the whole container, so
            // both sit beneath the widgets drawn after them.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            spriteBatch.Draw(mapPreview, previewRectangle, Color.White);
            if (locked)
            {
                spriteBatch.Draw(lockedTexture, previewContainer, Color.White);
            }
            foreach (Widget widget in widgets)
            {
                if (!widget.Hidden)
                    widget.Draw(spriteBatch, spriteSheet);
            }
            spriteBatch.End();
        }

        /// <summary>
        /// Visible widgets are stacked in the order they were added: map labels go down the left
        /// under the preview, everything else goes down a right-hand column starting at x = 5 + 256
        /// + 10 = 271. Hidden widgets are skipped, so a layout pass is needed whenever visibility
        /// changes.
        /// </summary>
        private void ArrangeWidgets()
        {
            int x = previewContainer.Right + 10;
            int y = 0;
            // Left-column labels start 5 pixels below the preview, at 5 + 256 + 5 = 266, and take
            // the preview's width of 256.
            int bottom = previewContainer.Bottom + 5;
            foreach (Widget widget in widgets)
            {
                if (widget.Hidden)
                    continue;
                if ((widget is Label && widget != playersLabel))
                {
                    Rectangle bounds = widget.Bounds;
                    bounds.X = 0;
                    bounds.Y = bottom;
                    bounds.Width = previewContainer.Width;
                    widget.Bounds = bounds;
                    bottom += bounds.Height;
                }
                else
                {
                    Rectangle bounds = widget.Bounds;
                    bounds.X = x;
                    bounds.Y = y;
                    // Right-column widgets stretch from x to the inner area's right edge.
                    bounds.Width = InnerBounds.Width - x;
                    widget.Bounds = bounds;
                    y += bounds.Height;
                }
            }

            Rectangle innerBounds = InnerBounds;
            // The inner area is as tall as the longer of the two columns.
            innerBounds.Height = Math.Max(y, bottom);
            InnerBounds = innerBounds;

            // The start button is then moved to the bottom of the inner area, whatever its place
            // in the stacking order.
            okButton.Y = innerBounds.Height - okButton.Height;
        }

        /// <summary>
        /// Loads the thumbnail for the current theme and map, fits it to the map's proportions and
        /// refreshes the size labels and locked flag. Because loading is the first step, a missing
        /// thumbnail only swaps in the fallback texture, and the rectangle, labels and locked flag
        /// keep their values from the previous call.
        /// </summary>
        private void UpdateMapPreview()
        {
            try
            {
                mapPreview = Game.Instance.Content.Load<Texture2D>("Thumbnails/" + Theme + "/" + MapName);
                MapInfo mapInfo = GetMapInfo();
                float aspectRatio = (float)mapInfo.Width / mapInfo.Height;
                previewRectangle = previewContainer;
                // For a 64 x 32 map the ratio is 2, so the height becomes 256 / 2 = 128 and Y
                // moves down by (256 - 128) / 2 = 64 to centre it; the other branch narrows the
                // width in the same way.
                if (aspectRatio > 1)
                {
                    // Width > Height
                    previewRectangle.Height = (int)(previewRectangle.Height / aspectRatio);
                    previewRectangle.Y += (previewRectangle.Width - previewRectangle.Height) / 2;
                }
                else
                {
                    // Width < Height
                    previewRectangle.Width = (int)(previewRectangle.Width * aspectRatio);
                    previewRectangle.X += (previewRectangle.Height - previewRectangle.Width) / 2;
                }

                mapSizeLabel.Text = "Map Size: " + mapInfo.SizeString;
                dimensionsLabel.Text = "Dimensions: " + mapInfo.Width + " x " + mapInfo.Height;

                locked = !mapInfo.DemoMap && Guide.IsTrialMode;
            }
            catch (Microsoft.Xna.Framework.Content.ContentLoadException)
            {
                mapPreview = Game.Instance.Content.Load<Texture2D>("Thumbnails/no_preview");
            }
        }

        /// <summary>
        /// Lists every gamer in the session as "Players: A, B, C"; without a session the label
        /// keeps its current text.
        /// </summary>
        public void UpdatePlayersLabel()
        {
            StringBuilder labelText = new StringBuilder("Players: ");

            NetworkSession networkSession = NetworkManager.Instance.NetworkSession;
            if (networkSession != null)
            {
                for (int i = 0; i < networkSession.AllGamers.Count; i++)
                {
                    if (i > 0)
                        labelText.Append(", ");
                    labelText.Append(networkSession.AllGamers[i].Gamertag);
                }
                playersLabel.Text = labelText.ToString();
            }
        }

        /// <summary>
        /// Gets the details of the currently-selected map.
        /// </summary>
        private MapInfo GetMapInfo()
        {
            return GetMapInfo(MapName);
        }

        /// <summary>
        /// Gets the details of the map with the specified name.
        /// </summary>
        private MapInfo GetMapInfo(string mapName)
        {
            // Linear search by display name; an unknown name yields a default MapInfo rather than
            // null.
            foreach (var map in mapList)
            {
                if (map.MapName == mapName)
                    return map;
            }
            return new MapInfo();
        }

        public static string GetMapNameFromFileName(string mapFileName)
        {
            // For example "Maps/Arena.map" gives "Arena".
            return Path.GetFileNameWithoutExtension(mapFileName);
        }

        private void Start()
        {
            if (locked)
            {
                // A locked map closes this window and opens the purchase request for map unlocking
                // instead of starting.
                GuiManager.Instance.RemoveWindow();
                GuiManager.Instance.PurchaseWindow.RequestPurchase(PurchaseReason.UnlockMaps);
                return;
            }

            // Saves the chosen bot skill as the player's preferred difficulty, but only when that
            // player's settings are already loaded.
            if (playerIndex != null && SettingsManager.Instance.SettingsLoaded(playerIndex.Value))
            {
                PlayerSettings playerSettings = SettingsManager.Instance.GetSettings(playerIndex.Value);
                playerSettings.PreferredDifficulty = BotSkill;
                SettingsManager.Instance.SavePlayerSettings(playerIndex.Value, false);
            }

            // A local game starts loading from GameSettings, a network host starts the session,
            // and a client does nothing here, since its start button is hidden.
            if (!NetworkManager.Instance.IsNetworkGame)
            {
                GuiManager.Instance.RemoveWindow();
                Game.Instance.StartLoading(GameSettings);
            }
            else if (NetworkManager.Instance.IsHost)
            {
                NetworkManager.Instance.StartGame();
            }
        }

        public override void Update(TimeSpan elapsedTime)
        {
            base.Update(elapsedTime);

            // The countdown only runs for a host with at least one remote gamer; after 10.5
            // seconds the remaining 34.5 shows as 34.
            if (NetworkManager.Instance.IsNetworkGame && NetworkManager.Instance.IsHost && NetworkManager.Instance.NetworkSession.RemoteGamers.Count > 0)
            {
                autoStartTimer += elapsedTime;
                TimeSpan timeRemaining = AutoStartTimeLimit - autoStartTimer;
                okButton.Text = String.Format("Start Game ({0})", timeRemaining.Seconds);
                if (timeRemaining <= TimeSpan.Zero)
                    Start();
            }
            else
            {
                autoStartTimer = TimeSpan.Zero;
                okButton.Text = "Start Game";
            }

            // The gamepad Start button starts the game from any state, in the same way as the
            // on-screen button.
            if (IsButtonPressed(Buttons.Start))
                Start();
        }

        public override void OnShow()
        {
            base.OnShow();

            // Reshows the controls for the current local or network state before the player index
            // and difficulty are read.
            UpdateGameType();

            if (NetworkManager.Instance.NetworkSession != null)
            {
                // In a network session the first local gamer's pad identifies the player;
                // otherwise it is the pad that last pressed a button, which may be none.
                LocalNetworkGamer gamer = NetworkManager.Instance.NetworkSession.LocalGamers[0];
                playerIndex = gamer.SignedInGamer.PlayerIndex;
            }
            else
            {
                playerIndex = InputManager.Instance.LastButtonPressIndex;
            }

            autoStartTimer = TimeSpan.Zero;

            // Clients skip this, as they neither set nor save the game's bot skill.
            if (playerIndex != null && !NetworkManager.Instance.IsClient)
            {
                PlayerSettings playerSettings = SettingsManager.Instance.GetSettings(playerIndex.Value);
                BotSkill = playerSettings.PreferredDifficulty;
            }
        }

        /// <summary>
        /// Rebuilds the mode list for the selected map with two entries, or three (indices 0 to 2)
        /// when the map's AllowCtf is set, then restores the earlier selection.
        /// </summary>
        private void UpdateVisibleGameModes()
        {
            GameModeType oldGameMode = GameMode;

            gameModeCombo.Clear();
            MapInfo mapInfo = GetMapInfo();
            int maxGameMode = 2;
            if (mapInfo.AllowCtf)
            {
                maxGameMode = 3;
            }
            for (int index = 0; index < maxGameMode; index++)
                gameModeCombo.AddValue(((GameModeType)index).Description());

            GameMode = oldGameMode;
        }

        /// <summary>
        /// Hides or disables controls to match local, host or client play, shows only the limit
        /// combo for the chosen mode, then relays out and recentres the window. Every combo change
        /// reaches here through OnSettingsChanged.
        /// </summary>
        public void UpdateGameType()
        {
            UpdateMapPreview();

            bool isNetworkGame = NetworkManager.Instance.IsNetworkGame;
            bool isClient = NetworkManager.Instance.IsClient;

            // Network games hide bot and local-player options and show the gamer list instead.
            botSkillCombo.Hidden = isNetworkGame;
            botsCombo.Hidden = isNetworkGame;
            playersCombo.Hidden = isNetworkGame;
            playersLabel.Hidden = !isNetworkGame;

            // Clients see the settings but cannot change them.
            mapCombo.Disabled = isClient;
            themeCombo.Disabled = isClient;
            gameModeCombo.Disabled = isClient;
            timeLimitCombo.Disabled = isClient;
            fragLimitCombo.Disabled = isClient;
            teamFragLimitCombo.Disabled = isClient;
            captureLimitCombo.Disabled = isClient;

            okButton.Hidden = isClient;

            // Network games always run with no bots and one local player, overriding the combos.
            if (isNetworkGame)
            {
                NumBots = 0;
                NumLocalPlayers = 1;
            }

            // The mode list is rebuilt before the switch reads GameMode, so the visible limit
            // combo matches the mode the map allows.
            UpdateVisibleGameModes();
            switch (GameMode)
            {
                case GameModeType.DeathMatch:
                    fragLimitCombo.Hidden = false;
                    teamFragLimitCombo.Hidden = true;
                    captureLimitCombo.Hidden = true;
                    break;
                case GameModeType.TeamDeathMatch:
                    fragLimitCombo.Hidden = true;
                    teamFragLimitCombo.Hidden = false;
                    captureLimitCombo.Hidden = true;
                    break;
                case GameModeType.CaptureTheFlag:
                    fragLimitCombo.Hidden = true;
                    teamFragLimitCombo.Hidden = true;
                    captureLimitCombo.Hidden = false;
                    break;
                default:
                    break;
            }

            // Visibility may have changed above, so layout and centring are redone.
            ArrangeWidgets();
            CentreWindow();
        }

        private void PlayersComboChanged(ComboBox sender)
        {
            int num = int.Parse(playersCombo.Value);
            int numBots = int.Parse(botsCombo.Value);
            // Keeps players plus bots at no more than eight by lowering the bots: choosing 4
            // players with 5 bots sets bots to 4.
            if (num + numBots > 8)
            {
                botsCombo.Value = (8 - num).ToString();
            }
            OnSettingsChanged();
        }

        private void BotsComboChanged(ComboBox sender)
        {
            int num = int.Parse(playersCombo.Value);
            int numBots = int.Parse(botsCombo.Value);
            // The mirror rule lowers the players instead: choosing 7 bots with 3 players sets
            // players to 1.
            if (num + numBots > 8)
            {
                playersCombo.Value = (8 - numBots).ToString();
            }
            OnSettingsChanged();
        }

        /// <summary>
        /// Refreshes the form first so that listeners of SettingsChanged read the updated state.
        /// </summary>
        private void OnSettingsChanged()
        {
            UpdateGameType();
            if (SettingsChanged != null)
            {
                SettingsChanged();
            }
        }

        private void OkButton_Pressed(Button sender)
        {
            Start();
        }
    }
}
