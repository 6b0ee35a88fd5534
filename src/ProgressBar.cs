/*
 * Draws a horizontal bar as a three-slice frame with a three-slice fill inside it, whose width
 * follows a progress fraction, plus a centred outlined label. Layout is cached in rectangles.
 * Setting Progress or changing the size recomputes them, and setting Text or changing the size
 * re-centres the label, so Draw only blits what was last computed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Shows the progress of an action as a filled bar with a text label.
    /// </summary>
    public class ProgressBar : Widget
    {
        /// <summary>
        /// Source rectangles are looked up once for the whole class from the GUI sprite sheet, so
        /// GuiManager.Instance must be ready before a ProgressBar is first touched.
        /// </summary>
        private static Rectangle progressSourceLeft = GuiManager.Instance.SpriteSheet.SourceRectangle("progressbar_left");
        private static Rectangle progressSourceRight = GuiManager.Instance.SpriteSheet.SourceRectangle("progressbar_right");
        private static Rectangle progressSourceCentre = GuiManager.Instance.SpriteSheet.SourceRectangle("progressbar_center");
        private static Rectangle progressFillSourceLeft = GuiManager.Instance.SpriteSheet.SourceRectangle("progressfill_left");
        private static Rectangle progressFillSourceRight = GuiManager.Instance.SpriteSheet.SourceRectangle("progressfill_right");
        private static Rectangle progressFillSourceCentre = GuiManager.Instance.SpriteSheet.SourceRectangle("progressfill_center");
        private SpriteFont font = GuiManager.Instance.MenuFont;
        private string text;
        private Vector2 textPos;
        private float progress;
        /// <summary>
        /// Sprite pieces and padding are drawn at 1.5 times their sheet size.
        /// </summary>
        private float scale = 1.5f;

        private Rectangle innerRectangle;
        private Rectangle left;
        private Rectangle right;
        private Rectangle centre;
        private Rectangle fillLeft;
        private Rectangle fillRight;
        private Rectangle fillCentre;

        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                UpdateTextPosition();
            }
        }

        public float Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                UpdateRectangles();
            }
        }

        /// <summary>
        /// Construct the progress bar.
        /// </summary>
        public ProgressBar(string text)
            : base()
        {
            this.text = text;
            this.canFocus = false;
            // Height comes from the left frame piece scaled up, while width is left to the
            // widget's bounds. The label position is not computed here, so the label is only
            // placed once Text is set or the size changes.
            this.bounds.Height = (int)(progressSourceLeft.Height * scale);
            UpdateRectangles();
        }

        public override void Draw(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            spriteBatch.Draw(spriteSheet.Texture, left, progressSourceLeft, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, right, progressSourceRight, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, centre, progressSourceCentre, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, fillLeft, progressFillSourceLeft, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, fillRight, progressFillSourceRight, Color.White);
            spriteBatch.Draw(spriteSheet.Texture, fillCentre, progressFillSourceCentre, Color.White);
            Util.DrawOutlinedString(spriteBatch, font, text, textPos, Color.White);
        }

        protected override void OnSizeChanged()
        {
            UpdateRectangles();
            UpdateTextPosition();
        }

        private void UpdateRectangles()
        {
            // Frame: fixed-width end caps at each side, with the centre stretched between them.
            int width = (int)(progressSourceLeft.Width * scale);
            left = new Rectangle(Bounds.X, Bounds.Y, width, Bounds.Height);
            right = new Rectangle(Bounds.Right - width, Bounds.Y, width, Bounds.Height);
            centre = new Rectangle(Bounds.X + width, Bounds.Y, Bounds.Width - 2 * width, Bounds.Height);

            innerRectangle = Bounds;
            // The fill area is the bounds inset by (int)(5 * 1.5) = 7 pixels on each side, then
            // cut to the progress fraction. For example, width 200 and progress 0.5 give (200 -
            // 14) * 0.5 = 93.
            int padding = (int)(5 * scale);
            innerRectangle.X += padding;
            innerRectangle.Y += padding;
            innerRectangle.Width -= padding * 2;
            innerRectangle.Height -= padding * 2;
            innerRectangle.Width = (int)(innerRectangle.Width * progress);
            width = (int)(progressFillSourceLeft.Width * scale);
            fillLeft = new Rectangle(innerRectangle.X, innerRectangle.Y,
                width, innerRectangle.Height);
            fillRight = new Rectangle(innerRectangle.Right - width, innerRectangle.Y,
                width, innerRectangle.Height);
            fillCentre = new Rectangle(innerRectangle.X + width, innerRectangle.Y,
                innerRectangle.Width - 2 * width, innerRectangle.Height);
            // Handles a fill too short for both caps. At or below one cap's width, only a trimmed
            // left cap shows; otherwise the centre vanishes and the right cap takes the leftover
            // width.
            if (fillLeft.Width >= innerRectangle.Width)
            {
                fillLeft.Width = innerRectangle.Width;
                fillCentre.Width = 0;
                fillRight.Width = 0;
            }
            else if (fillLeft.Width + fillRight.Width > innerRectangle.Width)
            {
                fillCentre.Width = 0;
                fillRight.Width = innerRectangle.Width - fillLeft.Width;
            }
        }

        private void UpdateTextPosition()
        {
            Vector2 size = font.MeasureString(text);
            // Centred on the bounds and rounded to whole pixels, then shifted 2 pixels down.
            textPos.X = (float)Math.Round(Bounds.Center.X - size.X / 2.0f);
            textPos.Y = (float)Math.Round(Bounds.Center.Y - size.Y / 2.0f) + 2;
        }
    }
}
