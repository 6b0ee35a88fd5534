/*
 * Shows the in-game pause menu as a vertical list of four buttons. The constructor wires each
 * button's Pressed handler, stacks the buttons, centres the window and puts focus on Resume Game.
 * Start, Escape or Resume Game removes the window. Settings swaps in the player settings window,
 * while Main Menu and Quit pass control to Game.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace Sollevia
{
    public class InGameMenuWindow : ButtonListWindow
    {
        public InGameMenuWindow()
        {
            Button mainMenu = new Button("Main Menu");
            Button settings = new Button("Settings");
            Button resumeGame = new Button("Resume Game");
            Button quit = new Button("Quit");
       
            mainMenu.Pressed += new ButtonPressedEventHandler(MainMenu_Pressed);
            settings.Pressed += new ButtonPressedEventHandler(SettingsMenu_Pressed);
            quit.Pressed += new ButtonPressedEventHandler(Quit_Pressed);
            resumeGame.Pressed += new ButtonPressedEventHandler(ResumeGame_Pressed);

            AddWidget(mainMenu);
            AddWidget(settings);
            AddWidget(resumeGame);
            AddWidget(quit);

            // ArrangeButtons sets the inner height from the summed button heights, so it runs
            // after every AddWidget and before the window is centred.
            ArrangeButtons();
            CentreWindow();

            // Focus starts on Resume Game, which is the third button, not the first one added.
            FocusedWidget = resumeGame;
        }

        public override void OnShow()
        {
            // Records the controller index of the last button press at the moment the menu
            // appears.
            playerIndex = InputManager.Instance.LastButtonPressIndex;
        }

        public override void Update(TimeSpan elapsedTime)
        {
            base.Update(elapsedTime);

            // Start or Escape closes the menu the same way Resume Game does.
            if (IsButtonPressed(Buttons.Start) || IsKeyPressed(Keys.Escape))
            {
                GuiManager.Instance.RemoveWindow();
            }
        }

        void MainMenu_Pressed(Button button)
        {
            Game.Instance.ReturnToMainMenu();
        }

        void SettingsMenu_Pressed(Button sender)
        {
            // The menu is removed before the settings window is added.
            GuiManager.Instance.RemoveWindow();
            GuiManager.Instance.AddWindow(GuiManager.Instance.PlayerSettingsWindow);
        }

        void Quit_Pressed(Button sender)
        {
            // Only sets the Exit flag on Game. The window is not removed here.
            Game.Instance.Exit = true;
        }

        void ResumeGame_Pressed(Button sender)
        {
            GuiManager.Instance.RemoveWindow();
        }
    }
}
