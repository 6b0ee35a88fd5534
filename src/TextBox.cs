/*
 * An editable text field inside a window: a label on the left and a three-piece framed box showing
 * the current value to its right. Pressing A or Enter while the widget updates opens the platform
 * on-screen keyboard, unless the field is read-only, and the async callback stores the entered
 * text. Layout rectangles are recalculated from the widget bounds at construction and whenever the
 * size changes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    public class TextBox : Widget
    {
        public TextBox(string label, string description, string text)
        {
            this.label = label;
            this.text = text;
            this.description = description;
            // The height is the centre sprite's height scaled by 1.5; the static sprite rectangles
            // are already initialised before this constructor runs.
            bounds.Height = (int)(textBoxSourceCentre.Height * scale);

            UpdateRectangles();
        }

        #region Properties
        public string Text
        {
            get { return text; }
            set { text = value; }
        }
        #endregion

        #region Variables
        public bool ReadOnly
        {
            get { return readOnly; }
            set { readOnly = value; }
        }
        #endregion

        #region Update
        public override void Update(TimeSpan elapsedTime)
        {
            if (parentWindow.IsButtonPressed(Buttons.A) || parentWindow.IsKeyPressed(Keys.Enter))
            {
                EditText();
            }
        }

        private void EditText()
        {
            if (!readOnly)
            {
                Microsoft.Xna.Framework.GamerServices.Guide.BeginShowKeyboardInput(
                    InputManager.Instance.LastButtonPressIndex, label, description, text, EditTextCallback, null);
            }
        }

        private void EditTextCallback(IAsyncResult result)
        {
            string newText = Microsoft.Xna.Framework.GamerServices.Guide.EndShowKeyboardInput(result);
            // A null result, as when the keyboard is cancelled, leaves the current text unchanged.
            if (newText != null)
                text = newText;
        }
        #endregion

        #region Private variables
        Rectangle left;
        Rectangle right;
        Rectangle centre;
        Rectangle textBoxBounds;
        Vector2 labelPos;
        Vector2 valuePos;
        string label;
        string text;
        string description;
        bool readOnly;

        /// <summary>
        /// Width in pixels reserved on the left for the label; the framed box starts after it.
        /// </summary>
        int textWidth = 150;
        float scale = 1.5f;

        static Rectangle textBoxSourceLeft = GuiManager.Instance.SpriteSheet.SourceRectangle("combo_left");
        static Rectangle textBoxSourceRight = GuiManager.Instance.SpriteSheet.SourceRectangle("combo_right");
        static Rectangle textBoxSourceCentre = GuiManager.Instance.SpriteSheet.SourceRectangle("combo_center");
        #endregion

        #region Draw
        public override void Draw(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            Color col = Label.DefaultLabelColor;
            // The label is drawn white while the widget has focus and in the default label colour
            // otherwise.
            if (HasFocus)
                col = Color.White;

            spriteBatch.Draw(spriteSheet.Texture, left, textBoxSourceLeft, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, right, textBoxSourceRight, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, centre, textBoxSourceCentre, Color.White);

            Util.DrawOutlinedString(spriteBatch, GuiManager.Instance.MenuFont, label, labelPos, col);
            spriteBatch.DrawString(GuiManager.Instance.MenuFont, text, valuePos, Color.White);
        }
        #endregion Draw

        #region Sizing
        protected override void OnSizeChanged()
        {
            UpdateRectangles();
        }

        private void UpdateRectangles()
        {
            labelPos = new Vector2(bounds.X, bounds.Y + 10);
            // The value is drawn 30 pixels past the start of the framed box, inside its left end
            // piece.
            valuePos = new Vector2(bounds.X + textWidth + 30, bounds.Y + 10);

            textBoxBounds = Bounds;
            textBoxBounds.X += textWidth;
            textBoxBounds.Width -= textWidth;

            // Both end pieces use the left sprite's width scaled by 1.5, and the centre piece
            // fills what remains. For bounds X = 100 and width 500 with a 10-pixel left sprite,
            // the box starts at 250, the caps are 15 wide, the centre runs from 265 for 320
            // pixels, and the right cap starts at 585.
            int sideWidth = (int)(textBoxSourceLeft.Width * scale);
            left = new Rectangle(textBoxBounds.X, textBoxBounds.Y, sideWidth, textBoxBounds.Height);
            right = new Rectangle(textBoxBounds.Right - sideWidth, textBoxBounds.Y, sideWidth, textBoxBounds.Height);
            centre = new Rectangle(
                textBoxBounds.X + sideWidth,
                textBoxBounds.Y,
                textBoxBounds.Width - 2 * sideWidth,
                textBoxBounds.Height);
        }
        #endregion Sizing
    }
}
