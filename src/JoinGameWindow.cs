using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace Sollevia
{
	/// <summary>
	/// Window used to display the results of a network search.
	/// </summary>
	public class JoinGameWindow : Window
	{   
        /// <summary>
        /// Widths of the columns.
        /// </summary>
        int[] columnWidths = new int[] { 250, 250, 250, 100, 100 };

        /// <summary>
        /// Source rectangles are looked up once per type in the static constructor, so the
        /// GuiManager sprite sheet must already be loaded before the first JoinGameWindow is
        /// touched.
        /// </summary>
        static Rectangle horizontalLine;
        static Rectangle panelCenter;

        /// <summary>
        /// Collection of sessions that were found by the network search.
        /// If this is null, the search hasn't finished yet; if it's empty,
        /// no games were found.
        /// </summary>
        AvailableNetworkSessionCollection availableSessions;

        /// <summary>
        /// Index of the selected session.
        /// </summary>
        int selectedSession;

        /// <summary>
        /// Index of the first session shown on the screen.
        /// </summary>
        int firstDisplayed;

        /// <summary>
        /// Result of the network search that is in progress, or null if no search is running.
        /// </summary>
        IAsyncResult asyncResult;

        /// <summary>
        /// Number of search results that are displayed.
        /// </summary>
        int numLines = 15;

        static JoinGameWindow()
        {
            horizontalLine = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("horizontal_line");
            panelCenter = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("panel_center");
        }

        /// <summary>
        /// Initializes a new instance of the JoinGameWindow class.
        /// </summary>
        public JoinGameWindow()
        {
            // Inner width is the sum of the column widths; with 250, 250, 250, 100, 100 that is
            // 950.
            int width = 0;
            foreach (int col in columnWidths) width += col;
            InnerWidth = width;
            UpdateSize();
        }

        /// <summary>
        /// Automatically sizes the window to match the heights and widths
        /// of its widgets.
        /// </summary>
        public void UpdateSize()
        {
            // A 40 pixel header band plus one 30 pixel row per line; with 15 lines the inner
            // height is 490.
            InnerHeight = 40 + 30 * numLines;
            CentreWindow();
        }
        /// <summary>
        /// Start the network search.
        /// </summary>
        public override void OnShow()
        {
            // Cleared before the search so that input is not bound to a previous player until a
            // signed-in gamer is found below.
            playerIndex = null;
            base.OnShow();
            FindAvailableSessions();
        }

        /// <summary>
        /// Clears the list of discovered games.
        /// </summary>
        public override void OnClosed()
        {
            base.OnClosed();
            ClearAvailableSessions();
        }

        /// <summary>
        /// Start searching for network sessions.
        /// </summary>
        void FindAvailableSessions()
        {
            // Only one search may run at a time, so a second X or Y press during a search is
            // ignored.
            if (asyncResult != null)
            {
                return;
            }

            ClearAvailableSessions();

            // The search is made on behalf of whichever controller pressed last; with no signed-in
            // gamer on it the window falls back to the multiplayer window instead of searching.
            SignedInGamer gamer = NetworkManager.Instance.GetSignedInGamer(InputManager.Instance.LastButtonPressIndex);
            if (gamer == null)
            {
                GuiManager.Instance.RemoveWindow();
                GuiManager.Instance.AddWindow(GuiManager.Instance.MultiPlayerWindow);
                return;
            }
            playerIndex = InputManager.Instance.LastButtonPressIndex;

            // Start looking for network sessions.
            try
            {
                NetworkSessionProperties properties = new NetworkSessionProperties();
                // Only sessions whose game mode property matches TeamDeathMatch are returned by the search.
                properties[(int)SessionProperty.GameMode] = (int)GameModeType.TeamDeathMatch;
                asyncResult = NetworkSession.BeginFind(NetworkManager.Instance.NetworkType, new SignedInGamer[] { gamer }, properties, FinishedFindingSessions, null);
            }
            catch(Exception e)
            {
                // On failure asyncResult stays null, so a later refresh can start a new search.
                GuiManager.Instance.RemoveWindow();
                GuiManager.Instance.ShowMessageBox(e.Message);
            }
        }

        /// <summary>
        /// Clears the list of discovered Live games.
        /// </summary>
        void ClearAvailableSessions()
        {
            // The selection resets with the list, so it never points past a freshly found
            // collection.
            selectedSession = 0;

            if (availableSessions != null)
            {
                // The collection holds network resources, so it is disposed rather than just
                // dropped.
                availableSessions.Dispose();
                availableSessions = null;
            }
        }


        /// <summary>
        /// Called when the network search has completed.
        /// </summary>
        /// <param name="result">The async result.</param>
        void FinishedFindingSessions(IAsyncResult result)
        {
            // This callback runs when BeginFind completes, and it reads the stored asyncResult
            // field rather than its own argument.
            ClearAvailableSessions();

            // Find out what games were discovered.
            try
            {
                availableSessions = NetworkSession.EndFind(asyncResult);
            }
            catch (Exception e)
            {
                GuiManager.Instance.RemoveWindow();
                GuiManager.Instance.ShowMessageBox(e.Message);
            }

            // Cleared last, so the draw code keeps showing the searching message until the results
            // are stored or the window is closed.
            asyncResult = null;
        }

        /// <summary>
        /// Update the window.
        /// </summary>
        /// <param name="elapsedTime">The elapsed time since the last update.</param>
        public override void Update(TimeSpan elapsedTime)
        {
            // Close the window if B, Back or Escape are pressed
            if (IsButtonPressed(Buttons.B) || IsButtonPressed(Buttons.Back) || IsKeyPressed(Keys.Escape))
                GuiManager.Instance.RemoveWindow();

            if (IsButtonPressed(Buttons.X) || IsButtonPressed(Buttons.Y))
            {
                FindAvailableSessions();
            }

            // Navigation and joining are skipped while searching, because availableSessions is
            // null until the search finishes.
            if (availableSessions != null)
            {
                if (availableSessions.Count > 0)
                {
                    if (IsButtonPressed(Buttons.DPadDown) || IsButtonPressed(Buttons.LeftThumbstickDown) || IsKeyPressed(Keys.Down))
                    {
                        // Down wraps from the last session to the first, and up wraps from the
                        // first to the last.
                        selectedSession++;
                        if (selectedSession >= availableSessions.Count)
                        {
                            selectedSession = 0;
                        }

                        SoundManager.Instance.PlayCue("Menu Select");
                    }
                    else if (IsButtonPressed(Buttons.DPadUp) || IsButtonPressed(Buttons.LeftThumbstickUp) || IsKeyPressed(Keys.Up))
                    {
                        selectedSession--;
                        if (selectedSession < 0)
                        {
                            selectedSession = availableSessions.Count-1;
                        }

                        SoundManager.Instance.PlayCue("Menu Select");
                    }

                    // Scrolls the visible window so the selection stays on screen: with 15 lines
                    // and selection 20, firstDisplayed becomes 6, which shows rows 6 to 20.
                    if (firstDisplayed > selectedSession)
                    {
                        firstDisplayed = selectedSession;
                    }
                    else if (firstDisplayed < selectedSession - numLines + 1)
                    {
                        firstDisplayed = selectedSession - numLines + 1;
                    }
                }
                
                // Check for the user attempting to join a game.
                if (IsButtonPressed(Buttons.A) || IsButtonPressed(Buttons.Start) || IsKeyPressed(Keys.Enter))
                {
                    // Guards against an empty list, where selectedSession is 0 and Count is 0.
                    if (selectedSession < availableSessions.Count)
                    {
                        NetworkManager.Instance.JoinSession(availableSessions[selectedSession]);
                    }
                }
            }
        }

        protected override void DrawInside(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            float yPosition = 0.0f;

            // Make sure sprites are drawn properly
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

            int column = 0;
            Vector2 position = new Vector2(0.0f, yPosition);
            Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, "Server Name", position, Color.White);
            position.X += columnWidths[column++];
            Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, "Map", position, Color.White);
            position.X += columnWidths[column++];
            Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, "Game Mode", position, Color.White);
            position.X += columnWidths[column++];
            Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, "Players", position, Color.White);
            position.X += columnWidths[column++];
            Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, "Ping", position, Color.White);

            // A divider drawn 30 pixels down across the full window width.
            Rectangle destinationRectangle = new Rectangle
            (
                0,
                30,
                Width,
                horizontalLine.Height
            );
            spriteBatch.Draw(spriteSheet.Texture, destinationRectangle, horizontalLine, Color.White);

            yPosition += 40.0f;

            if (asyncResult != null)
            {
                // If we are still looking for sessions, display a message.
                position = new Vector2(0.0f, yPosition);
                Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, "Searching for network sessions...", position, Color.White);
            }
            else if (availableSessions == null || availableSessions.Count == 0)
            {
                // If we did not find any sessions to join, display a message.
                position = new Vector2(0.0f, yPosition);
                Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, "No network sessions found", position, Color.White);
            }
            else
            {
                // Draws at most numLines rows, starting at firstDisplayed, and stops early at the
                // end of the list.
                for (int i = firstDisplayed; i < firstDisplayed+numLines && i < availableSessions.Count; i++)
                {
                    Color c = Color.White;

                    if (selectedSession == i)
                    {
                        destinationRectangle = new Rectangle
                        {
                            Height = 28,
                            Width = Width,
                            Y = (int)yPosition,
                            X = 0,
                        };

                        spriteBatch.Draw(spriteSheet.Texture, destinationRectangle, panelCenter, Color.White);
                    }

                    AvailableNetworkSession availableSession = availableSessions[i];

                    string mapName = string.Empty;
                    // The host may not have set the map property, and an index outside the local
                    // map list is shown as a blank name.
                    int? mapIndex = availableSession.SessionProperties[(int)SessionProperty.Map];
                    if (mapIndex != null)
                    {
                        List<MapInfo> mapList = GuiManager.Instance.GameSettingsWindow.MapList;
                        if (mapIndex.Value >= 0 && mapIndex.Value < mapList.Count)
                            mapName = mapList[mapIndex.Value].MapName;
                    }

                    string gameModeString = string.Empty;
                    int? gameModeInt = availableSession.SessionProperties[(int)SessionProperty.GameMode];
                    if (gameModeInt != null)
                    {
                        gameModeString = ((GameModeType)gameModeInt.Value).Description();
                    }

                    // Capacity is shown as current players over current plus open public slots, so
                    // 3 players with 5 open slots shows "3/8".
                    string playerSlots = string.Format("{0}/{1}", availableSession.CurrentGamerCount, availableSession.CurrentGamerCount+availableSession.OpenPublicGamerSlots);
                    // Milliseconds is only the millisecond component of the TimeSpan, not the
                    // total round trip time.
                    string ping = "" + availableSession.QualityOfService.AverageRoundtripTime.Milliseconds;

                    column = 0;
                    position = new Vector2(0.0f, yPosition);
                    Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, availableSession.HostGamertag, position, c);
                    position.X += columnWidths[column++];
                    Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, mapName, position, c);
                    position.X += columnWidths[column++];
                    Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, gameModeString, position, c);
                    position.X += columnWidths[column++];
                    Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, playerSlots, position, c);
                    position.X += columnWidths[column++];
                    Util.DrawShadowedString(spriteBatch, GuiManager.Instance.MenuFont, ping, position, c);

                    yPosition += 30.0f;
                }
            }

            spriteBatch.End();
        }
    }
}
