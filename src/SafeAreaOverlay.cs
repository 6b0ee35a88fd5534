using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Sollevia
{
	/// <summary>
	/// Debug overlay that tints everything outside the title safe area in half-transparent red.
	/// </summary>
	public class SafeAreaOverlay : ComponentBase<SafeAreaOverlay>
	{
        /// <summary>
        /// Object used to draw all sprites.
        /// </summary>
        private SpriteBatch spriteBatch;

        /// <summary>
        /// A one pixel texture that can be scaled and tinted.
        /// </summary>
        private Texture2D dummyTexture;

        public override void Initialize()
        {
            base.Initialize();

            // Create the sprite batch.
            spriteBatch = new SpriteBatch(Game.Instance.GraphicsDevice);

            // Create a one pixel texture that can be scaled and tinted.
            dummyTexture = new Texture2D(Game.Instance.GraphicsDevice, 1, 1);
            // A 1x1 white texture stretched to each rectangle acts as a solid fill tinted by the
            // draw colour.
            dummyTexture.SetData(new Color[] { Color.White });
        }

        public void Draw()
        {
            // Get the viewport.
            Viewport viewport = Game.Instance.GraphicsDevice.Viewport;

            // Get the title safe area.
            Rectangle safe = viewport.TitleSafeArea;

            // Calculate the postion of the edges of the screen.
            int x1 = viewport.X + viewport.Width;
            // x1 and y1 are the right and bottom edges of the viewport in screen coordinates.
            int y1 = viewport.Y + viewport.Height;

            // Calculate the rectangles for the four areas outside the title safe area.
            Rectangle left = new Rectangle
            (
                viewport.X,
                viewport.Y,
                safe.X - viewport.X,
                viewport.Height
            );
            // The left and right strips cover the full height, while the top and bottom strips
            // span only the safe width, so the corners are not tinted twice.
            Rectangle right = new Rectangle
            (
                safe.Right,
                viewport.Y,
                x1 - safe.Right,
                viewport.Height
            );
            Rectangle top = new Rectangle
            (
                safe.Left,
                viewport.Y,
                safe.Width,
                safe.Top - viewport.Y
            );
            Rectangle bottom = new Rectangle
            (
                safe.Left,
                safe.Bottom,
                safe.Width,
                y1 - safe.Bottom
            );

            // Set the tint of the respresenting the area outside the title safe sprite.
            Color c = new Color(255.0f / 255.0f, 0.0f / 255.0f, 0.0f / 255.0f, 0.5f);

            // Draw four sprites respresenting the areas that are outside the title safe area.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
            spriteBatch.Draw(dummyTexture, left, c);
            spriteBatch.Draw(dummyTexture, right, c);
            spriteBatch.Draw(dummyTexture, top, c);
            spriteBatch.Draw(dummyTexture, bottom, c);
            spriteBatch.End();

            // Restores the render states that SpriteBatch changed, for the 3D drawing that
            // follows.
            Util.ResetSpriteBatchRenderStates();
        }
    }
}
