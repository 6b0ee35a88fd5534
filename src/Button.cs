/*
 * Menu button widget drawn from three sprite-sheet pieces (a left cap, a stretched centre and a
 * right cap) with centred text on top. Focus changes switch between the normal and hover sprites.
 * Pressing A or Enter, as reported by the parent window, plays a sound and raises Pressed. The
 * destination rectangles and text position are cached and recomputed whenever the text or size
 * changes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    public class Button : Widget
    {
        public enum ButtonState : int { Default, Selected, Pressed }

        /// <summary>
        /// These source rectangles are read once, when the Button type is first used, so
        /// GuiManager.Instance and its sprite sheet need to exist by then.
        /// </summary>
        private static Rectangle buttonSourceLeft = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("button_left");
        private static Rectangle buttonSourceRight = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("button_right");
        private static Rectangle buttonSourceCentre = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("button_center");

        private static Rectangle buttonSourceLeftHover = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("button_left_hover");
        private static Rectangle buttonSourceRightHover = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("button_right_hover");
        private static Rectangle buttonSourceCentreHover = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("button_center_hover");

        private static Rectangle buttonSourceLeftDown = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("button_left_down");
        private static Rectangle buttonSourceRightDown = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("button_right_down");
        private static Rectangle buttonSourceCentreDown = ComponentBase<GuiManager>.Instance.SpriteSheet.SourceRectangle("button_center_down");

        private Rectangle left = default(Rectangle);
        private Rectangle right = default(Rectangle);
        private Rectangle centre = default(Rectangle);

        private Vector2 textPos = Vector2.Zero;

        private ButtonState state = ButtonState.Default;
        
        private SpriteFont font = ComponentBase<GuiManager>.Instance.MenuFont;

        /// <summary>
        /// Scale from sprite-sheet pixels to screen pixels, used for both the cap widths and the
        /// button height.
        /// </summary>
        private float scale = 1.5f;

        private string text;
        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                // Recomputed because the text position depends on the measured string.
                UpdateRectangles();
            }
        }

        public Button(string text)
        {
            this.text = text;

            // Height follows the centre sprite scaled by 1.5; for example, a 20 pixel sprite gives
            // 30. Only the height is set here.
            this.bounds.Height = (int)(buttonSourceCentre.Height*scale);

            UpdateRectangles();
        }

        public override void Draw(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            Rectangle leftSource, rightSource, centreSource;

            // Any value outside the three enum members, which a cast can produce, throws.
            switch (state)
            {
                case ButtonState.Default:

                    leftSource = buttonSourceLeft;
                    rightSource = buttonSourceRight;
                    centreSource = buttonSourceCentre;

                    break;

                case ButtonState.Selected:

                    leftSource = buttonSourceLeftHover;
                    rightSource = buttonSourceRightHover;
                    centreSource = buttonSourceCentreHover;

                    break;

                case ButtonState.Pressed:

                    leftSource = buttonSourceLeftDown;
                    rightSource = buttonSourceRightDown;
                    centreSource = buttonSourceCentreDown;

                    break;

                default:

                    throw new Exception("Invalid button state");
            }

            // The caps and centre are drawn before the text so the label sits on top.
            spriteBatch.Draw(spriteSheet.Texture, left, leftSource, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, right, rightSource, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, centre, centreSource, Color.White);

            spriteBatch.DrawString(font, text, textPos, Color.Black);
        }

        public override void Update(TimeSpan elapsedTime)
        {
            if (parentWindow.IsButtonPressed(Buttons.A) || parentWindow.IsKeyPressed(Keys.Enter))
            {
                OnPressed();
            }
        }
        protected override void OnSizeChanged()
        {
            UpdateRectangles();
        }

        private void UpdateRectangles()
        {
            // Both caps use the left sprite's width times scale, and the centre fills what
            // remains. For example, bounds 200 wide with 16 pixel caps at 1.5 give caps of 24 and
            // a centre of 152. Bounds narrower than two caps make the centre width negative.
            int size = (int)(Sollevia.Button.buttonSourceLeft.Width * scale);

            left.X = Bounds.X;
            left.Y = Bounds.Y;
            left.Width = size;
            left.Height = Bounds.Height;

            right.X = Bounds.Right - size;
            right.Y = Bounds.Y;
            right.Width = size;
            right.Height = Bounds.Height;

            centre.X = Bounds.X + size;
            centre.Y = Bounds.Y;
            centre.Width = Bounds.Width - 2 * size;
            centre.Height = Bounds.Height;

            Vector2 textSize = font.MeasureString(text);

            // The text is centred on the bounds, rounded to whole pixels, then moved 2 pixels
            // down.
            textPos.X = (float)Math.Round(Bounds.Center.X - textSize.X / 2);
            textPos.Y = (float)Math.Round(Bounds.Center.Y - textSize.Y / 2) + 2;
        }

        protected override void OnFocus()
        {
            state = ButtonState.Selected;
        }

        protected override void OnLostFocus()
        {
            state = ButtonState.Default;
        }

        protected void OnPressed()
        {
            ComponentBase<SoundManager>.Instance.PlayCue("Menu Highlight");

            // Pressed is raised only if it has subscribers; the sound plays either way.
            if (Pressed != null)
            {
                Pressed(this);
            }
        }

        public event ButtonPressedEventHandler Pressed = null;
    }
}
