/*
 * Draws one outlined text string in a fixed colour, vertically centred in the widget bounds and
 * optionally word-wrapped to the widget width.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Sollevia
{
    /// <summary>
    /// A label is a single (potentially wrapping) line of text with a border around it.
    /// </summary>
    public class Label : Widget
    {
        public static readonly Color DefaultLabelColor = new Color(239, 191, 0);

        SpriteFont font = GuiManager.Instance.MenuFont;

        string text;
        Vector2 textPos;

        string wrappedText;
        bool wrapText;

        public string Text
        {
            get { return text; }
            set { text = value; UpdateWrappedText(); }
        }

        public bool WrapText
        {
            get { return wrapText; }
            set { wrapText = value; UpdateWrappedText(); }
        }

        public Label(string text)
        {
            this.canFocus = false;
            this.text = text;

            this.bounds.Height = 35;

            UpdateRectangles();
        }

        public override void Draw(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            if (wrapText)
                Util.DrawOutlinedString(spriteBatch, font, wrappedText, textPos, DefaultLabelColor);
            else
                Util.DrawOutlinedString(spriteBatch, font, text, textPos, DefaultLabelColor);
        }

        /// <summary>
        /// Both derived values depend on the bounds: the vertical text position and the wrap width.
        /// </summary>
        protected override void OnSizeChanged()
        {
            UpdateRectangles();
            UpdateWrappedText();
        }

        void UpdateRectangles()
        {
            const int vTextPadding = 2;
            // Position uses the measured height of the whole unwrapped text. With Top 0 and Height
            // 35, Center.Y is 17, so text 20 pixels tall gives Y = round(17 - 10) + 2 = 9.
            Vector2 textSize = font.MeasureString(text);

            textPos.X = this.Bounds.Left;
            textPos.Y = (float)Math.Round(Bounds.Center.Y - (textSize.Y / 2)) + vTextPadding;
        }

        /// <summary>
        /// Wrapped text is only rebuilt while wrapping is on, and Draw reads it only then; turning
        /// WrapText on through its setter rebuilds it from the current text.
        /// </summary>
        void UpdateWrappedText()
        {
            if (wrapText)
            {
                string[] wrappedLines = GuiManager.Instance.WrapString(text, Width);
                wrappedText = string.Join("\n", wrappedLines);
            }
        }
    }
}
