/*
 * Shows the main menu: a background image and a row of five buttons, with one button selected at a
 * time. The selection moves left or right with the pad, the stick or the arrow keys, wrapping at
 * both ends. Pressing A or Enter starts the tutorial, opens a GUI window or exits, depending on
 * the selected button. Input is ignored while the game isn't in the main menu state or a GUI
 * window has focus, and for one frame after that. Initialize must run before Draw, because it
 * creates the sprite batch and loads the textures and source rectangles used for drawing.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace Sollevia
{
    public class MainMenu : ComponentBase<MainMenu>
    {
        /// <summary>
        /// The order here sets both the array index and the left-to-right navigation order. Count
        /// is the array length and the wrap point, not a button.
        /// </summary>
        public enum Button
        {
            Tutorial,
            PlayGame,
            Settings,
            Credits,
            QuitGame,
            Count
        };

        private Texture2D backgroundImage;
        private Rectangle backgroundRect;
        /// <summary>
        /// MainMenuButton is a struct, so its fields are set through the array element itself;
        /// changing a local copy of an element would leave the array unchanged.
        /// </summary>
        private MainMenuButton[] buttons = new MainMenuButton[(int)Button.Count];
        private SpriteBatch spriteBatch;
        private Button selectedButton;
        private SpriteSheet spriteSheet;
        private Cue menuMusic;
        /// <summary>
        /// Set while input is blocked, so that the first frame after unblocking is skipped as well.
        /// </summary>
        bool guiHadFocus;

        public MainMenu()
        {
            loadingName = "Main Menu";
            // The background is drawn to these fixed 1280 by 720 pixel bounds.
            backgroundRect = new Rectangle(0, 0, 1280, 720);

            buttons[(int)Button.Tutorial].DestinationRectangle = new Rectangle(260, 610, 150, 44);
            buttons[(int)Button.PlayGame].DestinationRectangle = new Rectangle(430, 610, 150, 44);
            buttons[(int)Button.Settings].DestinationRectangle = new Rectangle(600, 610, 150, 44);
            buttons[(int)Button.Credits].DestinationRectangle = new Rectangle(750, 610, 150, 44);
            buttons[(int)Button.QuitGame].DestinationRectangle = new Rectangle(870, 610, 150, 44);

            selectedButton = Button.Tutorial;
            buttons[(int)selectedButton].State = MainMenuButton.ButtonState.Selected;
        }

        public override void Initialize()
        {
            base.Initialize();

            spriteBatch = new SpriteBatch(Game.Instance.GraphicsDevice);
            backgroundImage = Game.Instance.Content.Load<Texture2D>("MainMenu/background");
            spriteSheet = Game.Instance.Content.Load<SpriteSheet>("MainMenu/SpriteSheet");

            buttons[(int)Button.Tutorial].DefaultRectangle = spriteSheet.SourceRectangle("tutorial_selected");
            buttons[(int)Button.Tutorial].SelectedRectangle = spriteSheet.SourceRectangle("tutorial_default");

            buttons[(int)Button.PlayGame].DefaultRectangle = spriteSheet.SourceRectangle("play_game_selected");
            buttons[(int)Button.PlayGame].SelectedRectangle = spriteSheet.SourceRectangle("play_game_default");

            buttons[(int)Button.Settings].DefaultRectangle = spriteSheet.SourceRectangle("settings_selected");
            buttons[(int)Button.Settings].SelectedRectangle = spriteSheet.SourceRectangle("settings_default");

            buttons[(int)Button.Credits].DefaultRectangle = spriteSheet.SourceRectangle("credits_selected");
            buttons[(int)Button.Credits].SelectedRectangle = spriteSheet.SourceRectangle("credits_default");

            buttons[(int)Button.QuitGame].DefaultRectangle = spriteSheet.SourceRectangle("quit_game_selected");
            buttons[(int)Button.QuitGame].SelectedRectangle = spriteSheet.SourceRectangle("quit_game_default");
        }

        public override void Update(TimeSpan elapsedTime)
        {
            // Don't allow input if we aren't in the main menu or if the GUI has focus.
            if (Game.Instance.GameState != GameState.MainMenu || GuiManager.Instance.HasFocus)
            {
                guiHadFocus = true;
                return;
            }

            // To allow menu double-backing, ensure input was only released when the GUI had focus.
            if (guiHadFocus)
            {
                // Skipping this frame keeps the press that closed a window from also activating
                // the selected button.
                guiHadFocus = false;
                return;
            }

            if (InputManager.Instance.IsButtonPressed(Buttons.A) ||
                InputManager.Instance.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Enter))
            {
                // Activation is handled before navigation, so a frame with both acts on the button
                // that was selected when the frame started.
                switch (selectedButton)
                {
                    case Button.Tutorial:
                        Game.Instance.StartTutorial();
                        break;
                    case Button.PlayGame:
                        // Default place for the multiplayer menu.
                        GuiManager.Instance.AddWindow(GuiManager.Instance.PlayGameWindow);
                        break;
                    case Button.Settings:
                        GuiManager.Instance.AddWindow(GuiManager.Instance.PlayerSettingsWindow);
                        break;
                    case Button.QuitGame:
                        Game.Instance.Exit = true;
                        break;
                    case Button.Credits:
                        GuiManager.Instance.AddWindow(GuiManager.Instance.CreditsWindow);
                        break;
                }
            }

            if (InputManager.Instance.IsButtonPressed(Buttons.DPadRight) ||
                InputManager.Instance.IsButtonPressed(Buttons.LeftThumbstickRight) ||
                InputManager.Instance.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Right))
            {
                SelectedNextButton();
            }

            if (InputManager.Instance.IsButtonPressed(Buttons.DPadLeft) ||
                InputManager.Instance.IsButtonPressed(Buttons.LeftThumbstickLeft) ||
                InputManager.Instance.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Left))
            {
                SelectedPrevButton();
            }
        }

        public void Draw()
        {
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            spriteBatch.Draw(backgroundImage, backgroundRect, Color.White);

            for (int i = 0; i < (int)Button.Count; ++i)
            {
                buttons[i].DrawButton(spriteBatch, spriteSheet.Texture);
            }
            spriteBatch.End();

            Util.ResetSpriteBatchRenderStates();
        }

        private void SelectedNextButton()
        {
            buttons[(int)selectedButton].State = MainMenuButton.ButtonState.Default;
            // Example: from QuitGame (4), adding 1 gives Count (5), which wraps to Tutorial.
            selectedButton += 1;
            if (selectedButton >= Button.Count)
                selectedButton = Button.Tutorial;
            buttons[(int)selectedButton].State = MainMenuButton.ButtonState.Selected;

            SoundManager.Instance.PlayCue("Menu Select");
        }

        private void SelectedPrevButton()
        {
            buttons[(int)selectedButton].State = MainMenuButton.ButtonState.Default;
            selectedButton -= 1;
            // Example: from Tutorial (0), subtracting 1 gives -1, which wraps to QuitGame, the
            // last real button.
            if (selectedButton < 0)
                selectedButton = Button.QuitGame;
            buttons[(int)selectedButton].State = MainMenuButton.ButtonState.Selected;

            SoundManager.Instance.PlayCue("Menu Select");
        }

        public void PlayMusic()
        {
            // The track starts only when no cue is held, so repeated calls don't stack tracks.
            // StopMusic clears the field, so the next call fetches a fresh cue.
            if (menuMusic == null)
            {
                // Play music
                menuMusic = SoundManager.Instance.GetBackgroundSound("Menu Music");
                menuMusic.Play();
            }
        }

        public void StopMusic()
        {
            if (menuMusic != null)
            {
                menuMusic.Stop(AudioStopOptions.AsAuthored);
                menuMusic = null;
            }
        }

        /// <summary>
        /// Moves the selection without the select sound, unlike the left and right paths.
        /// </summary>
        public void SelectButton(Button button)
        {
            buttons[(int)selectedButton].State = MainMenuButton.ButtonState.Default;
            selectedButton = button;
            buttons[(int)selectedButton].State = MainMenuButton.ButtonState.Selected;
        }
    }

    public struct MainMenuButton
    {
        public enum ButtonState
        {
            Default,
            Selected,
            Pressed
        };

        public Rectangle DestinationRectangle;
        public Rectangle DefaultRectangle;
        public Rectangle SelectedRectangle;

        public ButtonState State;

        /// <summary>
        /// Only Default and Selected have a source rectangle. A Pressed button matches neither case
        /// and is not drawn.
        /// </summary>
        public void DrawButton(SpriteBatch spriteBatch, Texture2D texture)
        {
            switch (State)
            {
                case ButtonState.Default:
                    spriteBatch.Draw(texture, DestinationRectangle, DefaultRectangle, Color.White);
                    break;
                case ButtonState.Selected:
                    spriteBatch.Draw(texture, DestinationRectangle, SelectedRectangle, Color.White);
                    break;
            }
        }
    }
}
