/*
 * Renders an edge-detection overlay in two passes. RenderNormalDepth draws world blocks and
 * entities into an offscreen target the size of the back buffer, and DrawEdgeOverlay draws that
 * target to the screen through the first pass of the loaded effect. Initialize must run first to
 * create the sprite batch, effect and target. Within a frame, RenderNormalDepth must run before
 * DrawEdgeOverlay so the overlay reads current data.
 */
using System.Diagnostics;

namespace Sollevia
{
	/// <summary>
	/// Handles stepped-texture toon rendering effect.
	/// 
	/// Render models to normal/depth buffer
	/// Draw edge-detected overlays where appropriate
	/// </summary>
	public class ToonPostprocessor
	{
		///<summary>
		/// Initializes the toon effect with necessary objects/resources.
		/// </summary>
		public void Initialize()
		{
			Microsoft.Xna.Framework.Graphics.GraphicsDevice device = Game.Instance.GraphicsDevice;
			spriteBatch = new Microsoft.Xna.Framework.Graphics.SpriteBatch(device);
			toonEffect = Game.Instance.Content.Load<Microsoft.Xna.Framework.Graphics.Effect>("Shaders/ToonEffect");

			Microsoft.Xna.Framework.Graphics.PresentationParameters pp = device.PresentationParameters;
			// Matches the back buffer's size, formats and multisample count as they are when
			// Initialize runs.
			normalDepthRenderTarget = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(device,
				pp.BackBufferWidth, pp.BackBufferHeight, false, pp.BackBufferFormat, pp.DepthStencilFormat,
				pp.MultiSampleCount, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.DiscardContents);


			screenResolutionParameter = toonEffect.Parameters["ScreenResolution"];
		}

		///<summary>
		/// Render scene objects to the normal/depth target
		/// </summary>
		public void RenderNormalDepth(Camera camera)
		{
			Microsoft.Xna.Framework.Graphics.GraphicsDevice device = Game.Instance.GraphicsDevice;

			device.SetRenderTarget(normalDepthRenderTarget);
			// Cleared to black on each call so areas with no geometry start from zero.
			device.Clear(Microsoft.Xna.Framework.Color.Black);
			// The viewport takes the camera's size but always starts at the target's origin.
			device.Viewport = new Microsoft.Xna.Framework.Graphics.Viewport(0, 0, camera.Viewport.Width, camera.Viewport.Height);

			ComponentBase<BlockManager>.Instance.DrawNormalDepth(camera);
			ComponentBase<EntityManager>.Instance.DrawNormalDepth(camera);

			// Restores the back buffer so later drawing goes to the screen.
			device.SetRenderTarget(null);
		}

		/// <summary>
		/// Draws the edge-detected view of the scene using the normal/depth target
		/// </summary>
		public void DrawEdgeOverlay(Camera camera)
		{
			Microsoft.Xna.Framework.Graphics.GraphicsDevice device = Game.Instance.GraphicsDevice;
			Microsoft.Xna.Framework.Graphics.EffectParameterCollection param = toonEffect.Parameters;

			Microsoft.Xna.Framework.Graphics.Viewport vp = ComponentBase<CameraManager>.Instance.DefaultViewPort;
			Microsoft.Xna.Framework.Vector2 res = new Microsoft.Xna.Framework.Vector2(vp.Width, vp.Height);
			screenResolutionParameter.SetValue(res);

			// Immediate mode sends each draw at once, so the pass applied next stays bound for the
			// sprite drawn below.
			spriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate, Microsoft.Xna.Framework.Graphics.BlendState.NonPremultiplied);
			toonEffect.CurrentTechnique.Passes[0].Apply();

			spriteBatch.Draw(normalDepthRenderTarget, Microsoft.Xna.Framework.Vector2.Zero, Microsoft.Xna.Framework.Color.White);

			spriteBatch.End();

			Util.ResetSpriteBatchRenderStates();
		}

		/// <summary>
		/// Calls to this method are removed at compile time unless DEBUG is defined. It shows the
		/// target as a 256 by 256 thumbnail at (0, 256).
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		public void DebugDraw()
		{
			if (normalDepthRenderTarget != null)
			{
				spriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate, Microsoft.Xna.Framework.Graphics.BlendState.Opaque);
				spriteBatch.Draw(normalDepthRenderTarget, new Microsoft.Xna.Framework.Rectangle(0, 256, 256, 256), Microsoft.Xna.Framework.Color.White);
				spriteBatch.End();
			}
		}

		Microsoft.Xna.Framework.Graphics.Effect toonEffect;
		Microsoft.Xna.Framework.Graphics.RenderTarget2D normalDepthRenderTarget;

		Microsoft.Xna.Framework.Graphics.EffectParameter screenResolutionParameter;

		Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch;

	}
}
