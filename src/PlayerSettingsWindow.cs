/*
 * Edits one player's stored settings beside a live preview of their model. The constructor fills
 * the combo boxes, wires the buttons and lays out the widgets. OnShow loads the settings for the
 * input index that last pressed a button. SaveSettings writes the widget values back, applies and
 * saves them, and sends them in a network game. The preview player and camera are created on the
 * first draw, so Update animates and recolours them only after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia {
    public class PlayerSettingsWindow : WidgetContainerWindow {
        Player playerModel;
        Camera camera;
        Rectangle modelPreviewRectangle = new Rectangle(0, 0, 300, 300);

        TextBox nameTextBox = new TextBox("Name:", "Enter your name", string.Empty);
        ColorSlider colorSlider = new ColorSlider();
        ComboBox controlStyleCombo = new ComboBox("Control Style:");
        ComboBox autoSwitchCombo = new ComboBox("Auto-Switch:");
        ComboBox sensitivityCombo = new ComboBox("Sensitivity:");
        CheckBox minimalHudCheckBox = new CheckBox("Minimal HUD:");
        CheckBox forceFeedbackCheckBox = new CheckBox("Force Feedback:");

        Button cancelButton = new Button("Cancel");
        Button saveButton = new Button("Ok");

        bool firstDraw = true;

        public PlayerSettingsWindow() {
            // The combos take enum values 0 to 1 and 0 to 3 in order, because PopulateMenu and
            // SaveSettings convert between SelectedIndex and the enums by casting.
            for(int i = 0; i < 2; i++) {
                controlStyleCombo.AddValue(Util.Description((ControlStyle)i));
            }
            controlStyleCombo.SelectedIndex = 0;

            for(int i = 0; i < 4; i++) {
                autoSwitchCombo.AddValue(Util.Description((AutoSwitchType)i));
            }
            autoSwitchCombo.SelectedIndex = 0;


            // The limit 2.1 rather than 2.0 allows for float drift in the repeated adding so that
            // the last step is still included. Entries come from float.ToString, which depends on
            // the current culture; seven digits hide the drift (1.4, not 1.4000001), as the .NET
            // Framework printed a float.
            for(float i = 0.2f; i <= 2.1f; i += 0.2f) {
                sensitivityCombo.AddValue(i.ToString("G7"));
            }
            // Selection is by entry text, so this picks the fifth step, the entry that prints as
            // "1".
            sensitivityCombo.Value = "1";

            saveButton.Pressed += new ButtonPressedEventHandler(SaveButton_Pressed);
            cancelButton.Pressed += new ButtonPressedEventHandler(CancelButton_Pressed);

            AddWidget(nameTextBox);
            AddWidget(controlStyleCombo);
            AddWidget(autoSwitchCombo);
            AddWidget(sensitivityCombo);
            AddWidget(minimalHudCheckBox);
            AddWidget(forceFeedbackCheckBox);
            AddWidget(colorSlider);
            AddWidget(saveButton);
            AddWidget(cancelButton);

            FocusedWidget = nameTextBox;
            // Width is set before ArrangeWidgets, which reads InnerBounds.Width, and
            // ArrangeWidgets sets the height before the window is centred.
            Width = 800;


            ArrangeWidgets();
            CentreWindow();
        }

        /// <summary>
        /// Non-button widgets are stacked downward in the order they were added, to the right of
        /// the preview square. Each keeps its own height and fills the rest of the inner width. The
        /// buttons share one row below whichever is taller, the stack or the 300-pixel preview: a
        /// 260-pixel stack puts them at 300, and a 340-pixel stack puts them at 340. Ok takes the
        /// left half and Cancel the right, both at Cancel's height, and the inner height ends under
        /// that row.
        /// </summary>
        private void ArrangeWidgets() {
            int left = modelPreviewRectangle.Right;
            int top = 0;

            // List
            foreach(Widget widget in widgets) {
                if(!(widget is Button)) {
                    Rectangle rectangle = widget.Bounds;
                    rectangle.X = left;
                    rectangle.Y = top;
                    rectangle.Width = InnerBounds.Width - left;
                    widget.Bounds = rectangle;

                    top += rectangle.Height;
                }
            }


            top = Math.Max(modelPreviewRectangle.Bottom, top);

            // Buttons
            Rectangle buttonRectangle = cancelButton.Bounds;
            buttonRectangle.X = 0;
            buttonRectangle.Y = top;
            buttonRectangle.Width = InnerBounds.Width / 2;
            saveButton.Bounds = buttonRectangle;

            buttonRectangle.X += buttonRectangle.Width;
            cancelButton.Bounds = buttonRectangle;

            top += buttonRectangle.Height;

            // Window
            Rectangle r = InnerBounds;
            r.Height = top;
            InnerBounds = r;
        }

        /// <summary>
        /// Settings are reloaded each time the window is shown, so edits dropped by Cancel do not
        /// carry over.
        /// </summary>
        public override void OnShow() {
            PopulateMenu();
        }

        private void PopulateMenu() {
            // The index comes from whichever input last pressed a button, and SaveSettings later
            // writes to that same index.
            playerIndex = ComponentBase<InputManager>.Instance.LastButtonPressIndex;
            PlayerSettings settings = SettingsManager.Instance.GetSettings(playerIndex.Value);

            colorSlider.Color = settings.Color;
            nameTextBox.Text = settings.Name;

            // Control Style
            controlStyleCombo.SelectedIndex = (int)settings.ControlStyle;

            // Switch
            autoSwitchCombo.SelectedIndex = (int)settings.AutoSwitchType;

            // Sensitivity
            sensitivityCombo.Value = settings.Sensitivity.ToString();
            // The stored value is printed with the default float format, which need not match any
            // entry's text; with no match the combo reports index -1 and 1 is used instead.
            if(sensitivityCombo.SelectedIndex == -1) {
                sensitivityCombo.Value = "1";
            }

            // Minimal HUD
            minimalHudCheckBox.IsChecked = settings.MinimalHud;

            // Force Feedback
            forceFeedbackCheckBox.IsChecked = settings.ForceFeedback;

            // The name box is read-only whenever a gamer is signed in at this index.
            nameTextBox.ReadOnly = Microsoft.Xna.Framework.GamerServices.Gamer.SignedInGamers[playerIndex.Value] != null;
        }


        public override void Update(TimeSpan elapsedTime) {
            base.Update(elapsedTime);

            // Ok and Cancel sit side by side in one row, so right from Ok and left from Cancel
            // move focus between them.
            if(FocusedWidget == saveButton) {
                if(IsButtonPressed(Buttons.DPadRight) || IsButtonPressed(Buttons.LeftThumbstickRight) || IsKeyPressed(Keys.Right)) {
                    SelectNextWidget();
                }
            }
            if(FocusedWidget == cancelButton) {
                if(IsButtonPressed(Buttons.DPadLeft) || IsButtonPressed(Buttons.LeftThumbstickLeft) || IsKeyPressed(Keys.Left)) {
                    SelectPrevWidget();
                }
            }
            // Start saves and closes, like the Ok button.
            if(IsButtonPressed(Buttons.Start)) {
                SaveSettings();
                GuiManager.Instance.RemoveWindow();
            }

            // camera and playerModel are null until DrawPlayerModel first runs, so this guard
            // waits for it. The preview colour follows the slider every frame but is stored only
            // on save.
            if(!firstDraw) {
                camera.Update(elapsedTime);

                PlayerAnimationComponent playerAnimationComponent = playerModel.GetComponent<PlayerAnimationComponent>();
                playerAnimationComponent.UpdateMenuAnimation(elapsedTime);
                playerAnimationComponent.Synchronize();

                playerModel.PlayerColor = colorSlider.Color;
            }
        }

        protected override void DrawInside(SpriteBatch spriteBatch, SpriteSheet spriteSheet) {
            base.DrawInside(spriteBatch, spriteSheet);
            DrawPlayerModel();
        }

        private void InitializePlayer() {
            playerModel = new Player(PlayerType.Menu);
            camera = new Camera(CameraManager.Instance.DefaultViewPort, false);
            playerModel.Initialize();
            camera.Initialize();
            camera.LookAt = new Vector3(0, 3f, 0);
            camera.Position = new Vector3(0, 5, 10);
        }

        private void DrawPlayerModel() {
            if(firstDraw) {
                InitializePlayer();
                firstDraw = false;
            }

            GraphicsDevice device = Game.Instance.GraphicsDevice;

            // Save previous viewport
            Viewport oldViewport = device.Viewport;

            // The viewport covers the preview square, offset by the window's inner position.
            Viewport modelViewport = new Viewport();
            modelViewport.X = InnerBounds.X + modelPreviewRectangle.Left;
            modelViewport.Y = InnerBounds.Y + modelPreviewRectangle.Top;
            modelViewport.Width = modelPreviewRectangle.Width;
            modelViewport.Height = modelPreviewRectangle.Height;
            modelViewport.MinDepth = 0;
            modelViewport.MaxDepth = 1;

            device.Viewport = modelViewport;
            camera.Viewport = modelViewport;

            device.DepthStencilState = DepthStencilState.Default;

            // The model's effects use the menu technique only for this draw and are set back to
            // the shadow-map technique afterwards, so other draws of these effects keep that
            // technique.
            foreach(var modelPart in playerModel.Model.ModelParts) {
                Microsoft.Xna.Framework.Graphics.Effect modelEffect = modelPart.Effect;
                modelEffect.CurrentTechnique = modelEffect.Techniques["DrawPlayerMenu"];
            }

            // Model
            playerModel.Draw(camera);

            foreach(var modelPart in playerModel.Model.ModelParts) {
                Microsoft.Xna.Framework.Graphics.Effect modelEffect = modelPart.Effect;
                modelEffect.CurrentTechnique = modelEffect.Techniques["DrawPlayerWithShadowMap"];
            }

            // Depth testing is on only for the preview and is switched off before the viewport is
            // restored for the rest of the window.
            device.DepthStencilState = DepthStencilState.None;

            // Restore viewport
            device.Viewport = oldViewport;
        }

        private void SaveSettings() {
            PlayerSettings settings = SettingsManager.Instance.GetSettings(playerIndex.Value);

            settings.Color = colorSlider.Color;
            settings.Name = nameTextBox.Text;
            // Indexes are cast back to the enums, and the sensitivity text is parsed with the same
            // current culture that ToString used to build the entries.
            settings.ControlStyle = (ControlStyle)controlStyleCombo.SelectedIndex;
            settings.AutoSwitchType = (AutoSwitchType)autoSwitchCombo.SelectedIndex;
            settings.Sensitivity = float.Parse(sensitivityCombo.Value);
            settings.MinimalHud = minimalHudCheckBox.IsChecked;
            settings.ForceFeedback = forceFeedbackCheckBox.IsChecked;

            // The settings are applied to players in the game before they are saved, and in a
            // network game they are then sent through NetworkManager.
            SettingsManager.Instance.UpdatePlayersInGame();
            SettingsManager.Instance.SavePlayerSettings(playerIndex.Value, true);

            if(NetworkManager.Instance.IsNetworkGame) {
                NetworkManager.Instance.SendPlayerSettings(null);
            }
        }

        private void SaveButton_Pressed(Button sender) {
            SaveSettings();
            GuiManager.Instance.RemoveWindow();
        }

        /// <summary>
        /// Closing without SaveSettings leaves the stored settings unchanged.
        /// </summary>
        private void CancelButton_Pressed(Button sender) {
            GuiManager.Instance.RemoveWindow();
        }
    }
}
