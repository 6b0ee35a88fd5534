using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Manages floating text.
    /// </summary>
    public class TextManager : ComponentBase<TextManager>
    {
        private SpriteBatch spriteBatch;
        private SpriteFont floatingTextFont;

        private List<FloatingText> floatingTexts = new List<FloatingText>();
        private Stack<StringBuilder> stringBuilderStack = new Stack<StringBuilder>();

        public TextManager()
        {
            loadingName = "Text";
        }

        public override void Initialize()
        {
            base.Initialize();


            floatingTextFont = Game.Instance.Content.Load<SpriteFont>("Fonts/ImpactBig");

            spriteBatch = new SpriteBatch(Game.Instance.GraphicsDevice);
        }

        public override void OnUnloadLevel()
        {
            floatingTexts.Clear();
        }

        /// <summary>
        /// Draws the floating text objects.
        /// </summary>
        public void DrawFloatingText(Camera camera)
        {
            // FrontToBack sorts by the projected Z layer depth, and DepthRead hides text behind
            // geometry without writing depth.
            spriteBatch.Begin(SpriteSortMode.FrontToBack, BlendState.NonPremultiplied, null, DepthStencilState.DepthRead, null);

            foreach (FloatingText text in floatingTexts)
            {
                Viewport viewport = camera.Viewport;

                // Gives screen pixels, with Z as depth in 0 to 1.
                Vector3 pos = viewport.Project(text.Position, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);

                // Offset the floating text.
                pos.Y -= 50f * (float)text.Time.TotalSeconds;

                // Text rises 50 px per second, 75 px over its 1.5 s life, and is then centred on
                // the point.
                Vector2 size = floatingTextFont.MeasureString(text.Text);

                pos.X -= size.X / 2f;
                pos.Y -= size.Y / 2f;

                // Project includes the viewport origin, so it is removed to get coordinates within
                // this viewport.
                pos.X -= camera.Viewport.X;
                pos.Y -= camera.Viewport.Y;

                // Snaps to whole pixels.
                pos.X = (int)Math.Round(pos.X);
                pos.Y = (int)Math.Round(pos.Y);

                // Draw the text.
                spriteBatch.DrawString(floatingTextFont, text.Text, new Vector2(pos.X, pos.Y), text.Color, 0f, Vector2.Zero, 1f, SpriteEffects.None, pos.Z);
            }

            spriteBatch.End();
            // Restores the depth state that the SpriteBatch changed.
            Game.Instance.GraphicsDevice.DepthStencilState = Util.DefaultDepthStencilState;
            Util.ResetSpriteBatchRenderStates();
        }

        /// <summary>
        /// Adds a piece of floating text to the world.
        /// </summary>
        /// <param name="position">Position in 3D space.</param>
        /// <param name="healthChange">Health change.</param>
        /// <param name="armorChange">Armor change.</param>
        public void AddFloatingText(Vector3 position, int healthChange, int armorChange)
        {
            // Creates the floating text.
            StringBuilder sb = GetStringBuilder();
            Color color;

            if (healthChange < 0)
            {
                // Damage fades from yellow toward red: -30 gives green 0.7, and -100 or lower
                // gives pure red.
                float colorFloat = 1f + 0.01f * healthChange;
                if (colorFloat < 0f)
                {
                    colorFloat = 0f;
                }

                color = new Color(1f, colorFloat, 0f);
                // A negative number carries its own minus sign.
                Util.AppendNumber(sb, healthChange);
            }
            else if (healthChange > 0)
            {
                color = new Color(0f, 1f, 0f);
                sb.Append('+');
                Util.AppendNumber(sb, healthChange);
            }
            else if (armorChange > 0)
            {
                // Armour is shown only when health did not change.
                color = new Color(0f, 1f, 0f);
                sb.Append('+');
                Util.AppendNumber(sb, armorChange);
                sb.Append('A');
            }
            else
            {
                return;
            }

            // Bump the text up a little bit so hopefully its not behind the character.
            position.Y += 10f;

            FloatingText floatingText = new FloatingText()
            {
                Text = sb,
                Position = position,
                Color = color
            };

            floatingTexts.Add(floatingText);
        }

        /// <summary>
        /// Draws the 3D portions of the text manager.
        /// </summary>
        public void Draw3D(Camera camera)
        {
            // Draws the floating text.
            DrawFloatingText(camera);
        }

        /// <summary>
        /// Called during the engine's game loop.
        /// </summary>
        /// <param name="elapsedTime">The game's time.</param>
        public override void Update(TimeSpan elapsedTime)
        {
            // Update the floating things.
            TimeSpan lifeSpan = TimeSpan.FromSeconds(1.5f);

            // After a removal, i is decremented so the next item is not skipped.
            for (int i = 0; i < floatingTexts.Count; ++i)
            {
                FloatingText f = floatingTexts[i];

                f.Time += elapsedTime;
                if (f.Time > lifeSpan)
                {
                    // The builder goes back to the pool on expiry, so this text must not be used
                    // afterwards.
                    ReturnStringBuilder(f.Text);
                    floatingTexts.RemoveAt(i);
                    --i;
                }
                else
                {
                    // Alpha fades linearly, e.g. 0.75 s gives 127.
                    f.Color.A = (byte)(255.0 * (1.0 - f.Time.TotalSeconds / lifeSpan.TotalSeconds));
                    // f is a copy, so the changed time and colour are written back.
                    floatingTexts[i] = f;
                }
            }
        }

        /// <summary>
        /// Gets a StringBuilder from the cache or creates a new one if there isn't any in the cache.
        /// </summary>
        /// <returns>A StringBuilder.</returns>
        public StringBuilder GetStringBuilder()
        {
            if (stringBuilderStack.Count > 0)
            {
                return stringBuilderStack.Pop();
            }

            return new StringBuilder();
        }

        /// <summary>
        /// Returns a StringBuilder to the cache.
        /// </summary>
        /// <param name="stringBuilder">The string builder.</param>
        public void ReturnStringBuilder(StringBuilder stringBuilder)
        {
            // Cleared on return, so pooled builders are always empty.
            stringBuilder.Length = 0;
            stringBuilderStack.Push(stringBuilder);
        }
    }
}
