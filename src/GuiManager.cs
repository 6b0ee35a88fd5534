/*
 * Holds the game's menu and HUD windows as a stack: AddWindow pushes a window and calls its
 * OnShow, RemoveWindow pops the top one and calls its OnClosed, Draw2D paints the whole stack from
 * bottom to top, and Update passes elapsed time only to the topmost window. Initialize loads the
 * sprite batch, menu font and sprite sheet, then builds the windows once; the button handlers swap
 * the top window for the next menu step. WrapString breaks text into lines that fit a pixel width
 * for a given font.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace Sollevia
{
    // Contains the GUI System. All menu windows, game hud, etc.
    public class GuiManager : ComponentBase<GuiManager>
    {
        // Visible windows
        private List<Window> visibleWindows = new List<Window>();

        // SpriteBatch and fonts.
        private SpriteBatch spriteBatch;
        private SpriteFont menuFont;

        // THE sprite sheet
        private SpriteSheet spriteSheet;

        // All the windows.
        private ButtonListWindow playGameWindow;
        /// <summary>
        /// Each window is created once in CreateWindows and reused; showing one again pushes the
        /// same instance.
        /// </summary>
        private ButtonListWindow multiPlayerWindow;
        private InGameMenuWindow inGameMenu;
        private GameSettingsWindow gameSettingsWindow;
        private PlayerSettingsWindow playerSettingsWindow;
        private ScoreBoardWindow scoreBoardWindow;
        private LoadingWindow loadingWindow;
        private JoinGameWindow joinGameWindow;
        private CreditsWindow creditsWindow;
        private PurchaseWindow purchaseWindow;

        public PurchaseWindow PurchaseWindow
        {
            get { return purchaseWindow; }
        }

        public ButtonListWindow PlayGameWindow
        {
            get { return playGameWindow; }
        }

        public ButtonListWindow MultiPlayerWindow
        {
            get { return multiPlayerWindow; }
        }

        public InGameMenuWindow InGameMenu
        {
            get { return inGameMenu; }
        }

        public GameSettingsWindow GameSettingsWindow
        {
            get { return gameSettingsWindow; }
        }

        public PlayerSettingsWindow PlayerSettingsWindow
        {
            get { return playerSettingsWindow; }
        }

        public ScoreBoardWindow ScoreBoardWindow
        {
            get { return scoreBoardWindow; }
        }

        public LoadingWindow LoadingWindow
        {
            get { return loadingWindow; }
        }

        public JoinGameWindow JoinGameWindow
        {
            get { return joinGameWindow; }
        }

        public CreditsWindow CreditsWindow
        {
            get { return creditsWindow; }
        }

        public SpriteSheet SpriteSheet
        {
            get { return spriteSheet; }
        }

        public SpriteFont MenuFont
        {
            get { return menuFont; }
        }

        /// <summary>
        /// True while any window is on the stack, message boxes included.
        /// </summary>
        public bool HasFocus
        {
            get { return visibleWindows.Count > 0; }
        }

        public GuiManager()
        {
            loadingName = "GUI";
        }

        public override void Initialize()
        {
            base.Initialize();

            // Load the SpriteBatch.
            spriteBatch = new SpriteBatch(Game.Instance.GraphicsDevice);

            // Load the fonts.
            menuFont = Game.Instance.Content.Load<SpriteFont>("Fonts/MenuFont");

            // Load THE sprite sheet
            spriteSheet = Game.Instance.Content.Load<SpriteSheet>("Gui/SpriteSheet");

            CreateWindows();
        }

        /// <summary>
        /// Drawing in list order puts the most recently added window on top; render states are
        /// reset only when something was drawn.
        /// </summary>
        public void Draw2D()
        {
            if (visibleWindows.Count > 0)
            {
                for (int i = 0; i < visibleWindows.Count; i++)
                {
                    Window window = visibleWindows[i];
                    window.Draw(spriteBatch, spriteSheet);
                }

                Util.ResetSpriteBatchRenderStates();
            }
        }

        // A flag to ignore input on the first frame that a window was visible.
        private bool windowJustAdded = false;

        public void AddWindow(Window window)
        {
            visibleWindows.Add(window);
            window.OnShow();
            // Makes the next Update skip input, so the press that opened this window does not also
            // act on it.
            windowJustAdded = true;
        }

        /// <summary>
        /// Pops the top window before calling OnClosed, so the window is already off the stack when
        /// notified; an empty stack is a no-op.
        /// </summary>
        public void RemoveWindow()
        {
            if (visibleWindows.Count > 0)
            {
                Window window = visibleWindows[visibleWindows.Count - 1];
                visibleWindows.RemoveAt(visibleWindows.Count - 1);
                window.OnClosed();
            }
        }

        public void ClearWindows()
        {
            while (visibleWindows.Count > 0)
            {
                RemoveWindow();
            }
        }

        public override void Update(TimeSpan elapsedTime)
        {
            // Don't pay attention to the first update just after a window is added because it is
            // possible that the button press is still registering as down.
            if (windowJustAdded)
            {
                windowJustAdded = false;
                return;
            }

            // Windows beneath the top get no Update, so only the top one reacts to input, though
            // all stay drawn.
            if (visibleWindows.Count > 0)
            {
                // Only send update commands to the top window.
                visibleWindows[visibleWindows.Count - 1].Update(elapsedTime);
            }
        }

        public string[] WrapString(string text, float maxWidth)
        {
            return WrapString(text, menuFont, maxWidth);
        }

        /// <summary>
        /// Fits words greedily: each word is appended to the current line and the line is measured;
        /// if it now exceeds maxWidth, the line without that word is saved and the same word starts
        /// a new line. A word wider than maxWidth on an empty line is kept anyway, so it overflows
        /// instead of looping forever.
        /// </summary>
        public string[] WrapString(string text, SpriteFont font, float maxWidth)
        {
            // Split with no arguments breaks on any whitespace, so runs of spaces yield empty
            // words, and empty text gives one empty word and one empty line.
            string[] words = text.Split();
            List<string> lines = new List<string>();

            StringBuilder sb = new StringBuilder();

            int currentWord = 0;
            int wordsInCurrentSB = 0;

            while (true)
            {
                string lastSBContent = sb.ToString();

                if (wordsInCurrentSB > 0)
                {
                    sb.Append(" ");
                }
                sb.Append(words[currentWord]);

                float width = font.MeasureString(sb).X;
                // Example: for "a bb ccc" where only "a bb" fits, "a" and "a bb" pass, "a bb ccc"
                // is too wide, so "a bb" is saved and "ccc" is retried on a fresh line, giving two
                // lines.
                if (width > maxWidth && wordsInCurrentSB > 0)
                {
                    lines.Add(lastSBContent);
                    sb.Length = 0;
                    wordsInCurrentSB = 0;
                }
                else
                {
                    ++currentWord;
                    ++wordsInCurrentSB;

                    if (currentWord >= words.Length)
                    {
                        break;
                    }
                }
            }

            // The last line never overflowed, so it is added after the loop.
            lines.Add(sb.ToString());

            return lines.ToArray();
        }

        /// <summary>
        /// Only the two button-list windows get buttons and layout here; the other windows are
        /// built by their own constructors.
        /// </summary>
        private void CreateWindows()
        {
            // Play Game Window
            playGameWindow = new ButtonListWindow();
            Button gameSettingsButton = new Button("Local Game");
            Button xboxLiveButton = new Button("Xbox LIVE");
            Button systemLinkButton = new Button("System Link");
            gameSettingsButton.Pressed += SinglePlayerPressed;
            xboxLiveButton.Pressed += XboxLivePressed;
            systemLinkButton.Pressed += SystemLinkPressed;
            playGameWindow.AddWidget(gameSettingsButton);
            playGameWindow.AddWidget(xboxLiveButton);
            playGameWindow.AddWidget(systemLinkButton);
            playGameWindow.ArrangeButtons();
            playGameWindow.CentreWindow();

            // Multiplayer Select
            multiPlayerWindow = new ButtonListWindow();
            Button joinGameButton = new Button("Join Game");
            Button hostGameButton = new Button("Host Game");
            joinGameButton.Pressed += JoinGamePressed;
            hostGameButton.Pressed += HostGamePressed;
            multiPlayerWindow.AddWidget(joinGameButton);
            multiPlayerWindow.AddWidget(hostGameButton);
            multiPlayerWindow.ArrangeButtons();
            multiPlayerWindow.CentreWindow();

            inGameMenu = new InGameMenuWindow();

            gameSettingsWindow = new GameSettingsWindow();
            
            playerSettingsWindow = new PlayerSettingsWindow();

            scoreBoardWindow = new ScoreBoardWindow();

            loadingWindow = new LoadingWindow();

            joinGameWindow = new JoinGameWindow();

            creditsWindow = new CreditsWindow();

            purchaseWindow = new PurchaseWindow();
        }

        /// <summary>
        /// Replaces the play-game menu with the game settings window; the same remove-then-add
        /// pattern keeps the stack depth unchanged in the other handlers.
        /// </summary>
        private void SinglePlayerPressed(Button button)
        {
            RemoveWindow();
            AddWindow(gameSettingsWindow);
        }

        private void SystemLinkPressed(Button sender)
        {
            // Records the session type before showing the host/join window, which both System Link
            // and Xbox LIVE lead to.
            NetworkManager.Instance.NetworkType = NetworkSessionType.SystemLink;
            RemoveWindow();
            AddWindow(multiPlayerWindow);
        }

        private void XboxLivePressed(Button sender)
        {
            // In trial mode the play window is closed and a purchase request is made instead of
            // opening the multiplayer menu.
            if (Guide.IsTrialMode)
            {
                RemoveWindow();
                purchaseWindow.RequestPurchase(PurchaseReason.XboxLive);
            }
            else
            {
                NetworkManager.Instance.NetworkType = NetworkSessionType.PlayerMatch;
                RemoveWindow();
                AddWindow(multiPlayerWindow);
            }
        }

        private void HostGamePressed(Button sender)
        {
            NetworkManager.Instance.CreateSession();
        }

        private void JoinGamePressed(Button sender)
        {
            RemoveWindow();
            AddWindow(joinGameWindow);
        }

        public void ShowMessageBox(string message)
        {
            ShowMessageBox(message, MessageBoxButtons.OK);
        }

        public void ShowMessageBox(string message, MessageBoxButtons buttons)
        {
            // Message boxes are built fresh each time, 800 wide, and pushed over whatever window
            // is showing, which then gets no Update until the box is removed.
            MessageBox messageBox = new MessageBox(message, 800, buttons);
            messageBox.CentreWindow();
            AddWindow(messageBox);
        }
    }
}
