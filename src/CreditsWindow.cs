/*
 * Shows a fixed list of credit lines in a centred 500 by 350 window. Each line is drawn
 * horizontally centred, one row every 30 pixels. Any of several face buttons, Back, Start or
 * Escape closes the window.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Sollevia
{
    public class CreditsWindow : Window
    {
        /// <summary>
        /// Entries come in groups of three: a role heading, a name, and a blank spacer line.
        /// </summary>
        List<string> credits = new List<string>();

        public CreditsWindow()
        {
            credits.Add("Game Concept & Lead Programmer");
            credits.Add("Sam Porter");
            credits.Add("");
            credits.Add("Art Director");
            credits.Add("Lee Carver");
            credits.Add("");
            credits.Add("Map Design");
            credits.Add("Kim Dalton");
            credits.Add("");
            credits.Add("Sound artist");
            credits.Add("Pat Whitley");

            // The inner size is set before CentreWindow runs, so the centring works from the 500
            // by 350 size.
            InnerWidth = 500;
            InnerHeight = 350;

            CentreWindow();
        }

        #region Update
        /// <summary>
        /// Any one of the listed buttons or Escape removes the window from the GUI manager.
        /// </summary>
        public override void Update(TimeSpan elapsedTime)
        {
            if (IsButtonPressed(Buttons.Back) ||
                IsButtonPressed(Buttons.Start) ||
                IsButtonPressed(Buttons.A) ||
                IsButtonPressed(Buttons.B) ||
                IsButtonPressed(Buttons.X) ||
                IsButtonPressed(Buttons.Y) ||
                IsKeyPressed(Keys.Escape))
                GuiManager.Instance.RemoveWindow();
        }
        #endregion

        #region Draw
        protected override void DrawInside(SpriteBatch spriteBatch, SpriteSheet spriteSheet)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

            float y = 10;
            SpriteFont font = GuiManager.Instance.MenuFont;
            Vector2 pos;
            int i = 0;
            foreach (string str in credits)
            {
                Color col = Color.White;
                // Indexes 0, 3, 6 and 9 are the role headings, so they take the label colour while
                // names stay white.
                if (i % 3 == 0)
                    col = Label.DefaultLabelColor;

                float textWidth = font.MeasureString(str).X;
                // The x position centres the text in the inner width and is rounded to a whole
                // pixel; a 200-pixel-wide line gives x = (500 - 200) / 2 = 150.
                pos = new Vector2(
                    (float)Math.Round((InnerWidth - textWidth) / 2),
                    y);

                Util.DrawOutlinedString(spriteBatch, font, str, pos, col);

                // Rows are 30 pixels apart from y = 10, so the eleventh entry lands at y = 310,
                // inside the 350-pixel height.
                y += 30;
                i++;
            }

            spriteBatch.End();
        }
        #endregion

    }
}
