/*
 * Shows an in-game scoreboard window listing every player entity with kills and deaths, plus flag
 * captures, ping and a voice indicator depending on the game. Each Update copies the entity
 * manager's players into sortedPlayers and sorts them with TeamGameSorter in team games or
 * DeathMatchSorter otherwise. It resizes the window when the player count changes. Update also
 * handles closing, Up/Down row selection and opening the selected player's gamer card. DrawInside
 * walks sortedPlayers to draw the header, rows and team dividers. UpdateSize must count the same
 * optional columns that DrawInside draws, so the window width fits the content.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
#endregion

namespace Sollevia
{
    /// <summary>
    /// Window providing scoring info.
    /// </summary>
    public class ScoreBoardWindow : Window
    {
        #region Static Values

        /// <summary>
        /// Looked up from the GUI manager's sprite sheet on first use of the type: the divider
        /// line, the row highlight and the two voice icons.
        /// </summary>
        static Rectangle horizontalLine = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("horizontal_line");
        static Rectangle panelCenter = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("panel_center");
        static Rectangle voiceAvailable = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("voice_available");
        static Rectangle voiceTalking = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("voice_talking");

   
        #endregion
        #region Fields

        /// <summary>
        /// Rebuilt from the entity manager on every Update, in the order the rows are drawn and
        /// that selectedPlayer indexes.
        /// </summary>
        List<Player> sortedPlayers = new List<Player>();

        /// <summary>
        /// Row count last used for the window size; a change seen in Update triggers UpdateSize.
        /// </summary>
        int numPlayers = 0;
        /// <summary>
        /// Highlighted row, wrapped by Up/Down and reset on show.
        /// </summary>
        int selectedPlayer = 0;

        /// <summary>
        /// Pixel widths indexed by casting Column, so the entries must stay in the enum's order;
        /// the six values add up to 800.
        /// </summary>
        int[] columnWidths = new int[]
        {
            400,
            100,
            100,
            100,
            60,
            40            
        };

        /// <summary>
        /// The columns of the scoreboard.
        /// </summary>
        public enum Column
        {
            Name,
            Kills,
            Deaths,
            FlagCaps,
            Ping,
            Voice,
            /// <summary>
            /// Equals the number of real columns and the length of columnWidths.
            /// </summary>
            Count
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Constructor.
        /// </summary>
        public ScoreBoardWindow()
		{
            // Sized at construction with numPlayers still 0, which gives the 40-pixel header
            // height (plus 10 in a team game).
            UpdateSize(); 
		}     
        #endregion

        #region Update

        /// <summary>
        /// Update the scoreboard.
        /// </summary>
        public override void Update(TimeSpan elapsedTime)
        {
            // The copy is rebuilt every frame so joins, leaves and score changes appear
            // immediately. In team games the sorter keeps each team together, which the divider
            // logic in DrawInside relies on.
            sortedPlayers.Clear();

            foreach (Player player in ComponentBase<EntityManager>.Instance.PlayerEntities)
            {
                sortedPlayers.Add(player);
            }

            if (ComponentBase<GameMode>.Instance.TeamGame)
            {
                sortedPlayers.Sort(TeamGameSorter.Instance);
            }
            else
            {
                sortedPlayers.Sort(DeathMatchSorter.Instance);
            }

            // Resizing and re-centring happen only when the count changes.
            if (numPlayers != sortedPlayers.Count)
            {
                numPlayers = sortedPlayers.Count;
                UpdateSize();
            }

            #region Check for buttons

            if (IsButtonPressed(Buttons.Back) ||
                IsButtonPressed(Buttons.Start) ||
                IsButtonPressed(Buttons.B) ||
                IsKeyPressed(Keys.Escape))
            {
                // After the game ends the board is not closed here. A back press returns to the
                // lobby only when level changes are allowed, and otherwise does nothing.
                if (ComponentBase<GameMode>.Instance.GameHasEnded)
                {
                    if (ComponentBase<GameMode>.Instance.AllowLevelChange)
                    {
                        Game.Instance.ReturnToLobby();
                    }
                }
                else
                {
                    ComponentBase<GuiManager>.Instance.RemoveWindow();
                }
            }

            if (IsButtonPressed(Buttons.LeftThumbstickDown) ||
                IsButtonPressed(Buttons.DPadDown) ||
                IsKeyPressed(Keys.Down))
            {
                // Down and Up wrap: with four players, Down on row 3 gives 0 and Up on row 0 gives
                // 3. With no players Up leaves -1, which the A check and the index match in
                // DrawInside both tolerate.
                selectedPlayer++;
                if (selectedPlayer >= numPlayers)
                {
                    selectedPlayer = 0;
                }
            }
            else if (IsButtonPressed(Buttons.LeftThumbstickUp) ||
                     IsButtonPressed(Buttons.DPadUp) ||
                     IsKeyPressed(Keys.Up))
            {
                selectedPlayer--;
                if (selectedPlayer < 0)
                {
                    selectedPlayer = numPlayers - 1;
                }
            }

            if (IsButtonPressed(Buttons.A))
            {
                // The range check covers a selection of -1, or one left over after players have
                // left.
                if (selectedPlayer >= 0 && selectedPlayer < sortedPlayers.Count)
                {
                    Player player = sortedPlayers[selectedPlayer];
                    // Both network component types are tried, and the card is shown for whichever
                    // the player has. It opens for the controller whose button press was last
                    // recorded. Any exception is discarded, so a failed request leaves the board
                    // running.
                    try
                    {
                        LocalPlayerNetworkComponent localPlayerNetworkComponent = player.GetComponent<LocalPlayerNetworkComponent>();
                        if (null != localPlayerNetworkComponent)
                        {
                            Guide.ShowGamerCard(ComponentBase<InputManager>.Instance.LastButtonPressIndex, localPlayerNetworkComponent.NetworkGamer);
                        }

                        RemotePlayerNetworkComponent remotePlayerNetworkComponent = player.GetComponent<RemotePlayerNetworkComponent>();
                        if (null != remotePlayerNetworkComponent)
                        {
                            Guide.ShowGamerCard(ComponentBase<InputManager>.Instance.LastButtonPressIndex, remotePlayerNetworkComponent.NetworkGamer);
                        }

                    }
                    catch (Exception)
                    {
                    }
                }
            }

            #endregion
        }
        #endregion

        #region Draw

        /// <summary>
        /// Called when the window is shown.
        /// </summary>
        public override void OnShow ()
        {
            // Each showing starts on the top row and re-measures, since the mode, network state or
            // player count may differ from the last time.
            selectedPlayer = 0;
            UpdateSize();
        }

        void UpdateSize()
        {
            // Width sums only the columns that are drawn. A networked capture-the-flag game uses
            // all six (800 pixels); a local game without flags uses just 600.
            int width = 0;
            width += columnWidths[(int)Column.Name];
            width += columnWidths[(int)Column.Kills];
            width += columnWidths[(int)Column.Deaths];
            if (ComponentBase<GameMode>.Instance.GameModeType == GameModeType.CaptureTheFlag)
            {
                width += columnWidths[(int)Column.FlagCaps];
            }
            if (ComponentBase<NetworkManager>.Instance.IsNetworkGame)
            {
                width += columnWidths[(int)Column.Ping];
                width += columnWidths[(int)Column.Voice];
            }

            InnerWidth = width;

            // 40 pixels of header plus 30 per row, plus 10 in team games for a team divider; eight
            // players in a team game give 290.
            int height = 40 + 30 * numPlayers;
            if (ComponentBase<GameMode>.Instance.TeamGame)
            {
                height += 10;
            }
            InnerHeight = height;

            CentreWindow();
        }

        /// <summary>
        /// Draws the window contents.
        /// </summary>
        protected override void DrawInside(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            float y = 0;

            // Uses non-premultiplied blending and one deferred batch for the whole window; the End
            // at the bottom closes it.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

            Vector2 p = new Vector2(0, y);
            Util.DrawShadowedString(spriteBatch,
                                    ComponentBase<GuiManager>.Instance.MenuFont,
                                    "Name",
                                    p,
                                    Color.White); 
            
            // Headers advance by the same widths, under the same conditions, as the player rows,
            // so they line up.
            p.X += columnWidths[(int)Column.Name];
            Util.DrawShadowedString(spriteBatch,
                                    ComponentBase<GuiManager>.Instance.MenuFont,
                                    "Kills",
                                    p,
                                    Color.White); 

            p.X += columnWidths[(int)Column.Kills];
            Util.DrawShadowedString(spriteBatch,
                                    ComponentBase<GuiManager>.Instance.MenuFont,
                                    "Deaths",
                                    p,
                                    Color.White);

            p.X += columnWidths[(int)Column.Deaths];
            if (ComponentBase<GameMode>.Instance.GameModeType == GameModeType.CaptureTheFlag)
            {
                Util.DrawShadowedString(spriteBatch,
                                        ComponentBase<GuiManager>.Instance.MenuFont,
                                        "Caps",
                                        p,
                                        Color.White);

                p.X += columnWidths[(int)Column.FlagCaps];
            }
            if (ComponentBase<NetworkManager>.Instance.IsNetworkGame)
            {
                Util.DrawShadowedString(spriteBatch,
                                        ComponentBase<GuiManager>.Instance.MenuFont,
                                        "Ping",
                                        p,
                                        Color.White); 

                // The voice column gets no heading, but its width is still skipped.
                p.X += columnWidths[(int)Column.Ping];
                p.X += columnWidths[(int)Column.Voice];
            }

            // A divider under the header at y 30; rows then start at 40.
            Rectangle line = new Rectangle(0,
                                           30,
                                           Width,
                                           horizontalLine.Height);
            spriteBatch.Draw(spriteSheet.Texture,
                             line,
                             horizontalLine,
                             Color.White);
            y += 40;

            Player lastPlayer = null;
            int index = 0;
            foreach (Player player in sortedPlayers)
            {
                // In team games a divider and a 10-pixel gap go between neighbouring rows of
                // different teams. This relies on the sort keeping each team together.
                if (null != lastPlayer && 
                    lastPlayer.Team != player.Team &&
                    ComponentBase<GameMode>.Instance.TeamGame)
                {
                    line = new Rectangle(0,
                                         (int)y + 3,
                                         Width,
                                         horizontalLine.Height);
                    spriteBatch.Draw(spriteSheet.Texture,
                                     line,
                                     horizontalLine,
                                     Color.White);

                    y += 10;
                }

                if (index == selectedPlayer)
                {
                    // The highlight is 28 pixels high inside the 30-pixel row. It is drawn before
                    // the text, so in the deferred batch the text lies over it.
                    Rectangle back = new Rectangle(0, (int)y, Width, 28);
                    spriteBatch.Draw(spriteSheet.Texture,
                                     back,
                                     panelCenter,
                                     Color.White);
                }

                p = new Vector2(0, y);
                // Names use the player's own colour; the other cells are white.
                Util.DrawShadowedString(spriteBatch,
                                        ComponentBase<GuiManager>.Instance.MenuFont,
                                        player.Name,
                                        p,
                                        player.PlayerColor);

                p.X += columnWidths[(int)Column.Name];

                PlayerHudComponent playerHudComponent = player.GetComponent<PlayerHudComponent>();
                // Without a HUD component, only the name is drawn for that row.
                if (null != playerHudComponent)
                {
                    Util.DrawShadowedString(spriteBatch,
                                            ComponentBase<GuiManager>.Instance.MenuFont,
                                            playerHudComponent.KillsString,
                                            p,
                                            Color.White);

                    p.X += columnWidths[(int)Column.Kills];
                    Util.DrawShadowedString(spriteBatch,
                                            ComponentBase<GuiManager>.Instance.MenuFont,
                                            playerHudComponent.DeathsString,
                                            p,
                                            Color.White);

                    p.X += columnWidths[(int)Column.Deaths];
                    if(ComponentBase<GameMode>.Instance.GameModeType == GameModeType.CaptureTheFlag)
                    {
                        Util.DrawShadowedString(spriteBatch,
                                                ComponentBase<GuiManager>.Instance.MenuFont,
                                                playerHudComponent.FlagCapsString,
                                                p,
                                                Color.White);

                        p.X += columnWidths[(int)Column.FlagCaps];
                    }
                    if (ComponentBase<NetworkManager>.Instance.IsNetworkGame)
                    {
                        Util.DrawShadowedString(spriteBatch,
                                                ComponentBase<GuiManager>.Instance.MenuFont,
                                                playerHudComponent.PingString,
                                                p,
                                                Color.White);

                        p.X += columnWidths[(int)Column.Ping];


                        // The gamer comes from the remote component for remote players and from
                        // the local component for any other network type. Either may be missing,
                        // which leaves null and no icon.
                        NetworkGamer networkGamer = null;
                        if (player.NetworkType == EntityNetworkType.Remote)
                        {
                            RemotePlayerNetworkComponent networkComponent = player.GetComponent<RemotePlayerNetworkComponent>();
                            if (null != networkComponent)
                            {
                                networkGamer = networkComponent.NetworkGamer;
                            }
                        }
                        else
                        {
                            LocalPlayerNetworkComponent networkComponent = player.GetComponent<LocalPlayerNetworkComponent>();
                            if (null != networkComponent)
                            {
                                networkGamer = networkComponent.NetworkGamer;
                            }
                        }


                        if (null != networkGamer)
                        {
                            // The talking icon takes precedence over the voice-available icon; a
                            // gamer without voice gets neither.
                            if (networkGamer.IsTalking)
                            {
                                spriteBatch.Draw(spriteSheet.Texture,
                                                 p,
                                                 voiceTalking,
                                                 Color.White);
                            }
                            else if (networkGamer.HasVoice)
                            {
                                spriteBatch.Draw(spriteSheet.Texture,
                                                 p,
                                                 voiceAvailable,
                                                 Color.White);
                            }
                        }

                        p.X += columnWidths[(int)Column.Voice];
                    }                    
                }

                // Each row advances 30 pixels whatever was drawn, matching the height UpdateSize
                // reserves.
                y += 30;
                lastPlayer = player;
                index++;
            }

            spriteBatch.End();
        }
        #endregion
    }

    #region DeathMatchSorter

    /// <summary>
    /// Sorts players in a deathmatch game.
    /// </summary>
    public class DeathMatchSorter : IComparer<Player>
    {
        #region Fields

        /// <summary>
        /// Shared instance; the private constructor prevents any others from being made.
        /// </summary>
        public static readonly DeathMatchSorter Instance = new DeathMatchSorter();

        DeathMatchSorter()
        {
        }
        #endregion

        /// <summary>
        /// Compares two players for by kills, then deaths, then name.
        /// Most kills and lest deaths are greatest.
        /// </summary>
        /// <param name="x">First player.</param>
        /// <param name="y">Second player.</param>
        /// <returns>Result of comparison.</returns>
        public int Compare(Player x, Player y)
        {
            // Negating the comparison puts kills in descending order: with 10 kills against 7,
            // CompareTo returns 1 and the result -1 places x first. Deaths stay ascending, and a
            // full tie falls back to comparing the names as strings.
            if (x.Kills != y.Kills)
            {
                return -x.Kills.CompareTo(y.Kills);
            }
            else if (x.Deaths != y.Deaths)
            {
                return x.Deaths.CompareTo(y.Deaths);
            }

            return x.Name.CompareTo(y.Name);
        }
    }
    #endregion

    #region TeamGameSorter

    /// <summary>
    /// Sorts player in a team game.
    /// </summary>
    public class TeamGameSorter : IComparer<Player>
    {
        #region Fields

        /// <summary>
        /// Single shared instance, as with DeathMatchSorter.
        /// </summary>
        public static readonly TeamGameSorter Instance = new TeamGameSorter();

        TeamGameSorter()
        {
        }
        #endregion

        /// <summary>
        /// Orders by team first so each team's members form consecutive rows, then ranks within a
        /// team by the deathmatch rules.
        /// </summary>
        public int Compare(Player x, Player y)
        {
            if (x.Team != y.Team)
            {
                return x.Team.CompareTo(y.Team);
            }
            else
            {
                return DeathMatchSorter.Instance.Compare(x, y);
            }
        }
    }
    #endregion
}
