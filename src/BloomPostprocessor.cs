using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Used as the final postprocessing step, a bloom pass can be used to soften any bright spots on the scene.
    /// </summary>
    /// <remarks>The bloom is extracted from rendered via moderate blur and the bright areas are add to the original
    /// scene. You can add multiple bloom postprocessors to a camera to create a strong, layered bloom effect.
    /// Initialize() should be called before Draw() for this object to work properly.</remarks>
    internal class BloomPostprocessor
    {
        /// <summary>
        /// Creates a new BloomPostprocess.
        /// </summary>
        public BloomPostprocessor()
        {
        }

        /// <summary>
        /// Gets or sets the settings for this bloom effect.
        /// </summary>
        public BloomSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        /// <summary>
        /// Loads the content for this bloom postprocessor.
        /// </summary>
        public void Initialize()
        {
            spriteBatch = new SpriteBatch(Game.Instance.GraphicsDevice);

            // The render targets are made at half the back buffer size, both with the same format.
            bloomCombineEffect = Game.Instance.Content.Load<Effect>("Shaders/BloomCombine");
            gaussianBlurEffect = Game.Instance.Content.Load<Effect>("Shaders/GaussianBlur");

            // Look up the resolution and format of our main backbuffer.
            PresentationParameters pp = Game.Instance.GraphicsDevice.PresentationParameters;

            int width = pp.BackBufferWidth;
            int height = pp.BackBufferHeight;

            SurfaceFormat format = pp.BackBufferFormat;

            // Create a couple of render targets
            width /= 2;
            height /= 2;

            renderTarget1 = new RenderTarget2D(Game.Instance.GraphicsDevice, width, height, false, format, DepthFormat.None);
            renderTarget2 = new RenderTarget2D(Game.Instance.GraphicsDevice, width, height, false, format, DepthFormat.None);

            EffectParameterCollection parameters = bloomCombineEffect.Parameters;
            bloomIntensityParameter = parameters["BloomIntensity"];
        }

        /// <summary>
        /// Applies the bloom effect to a camera's render target.
        /// </summary>
        public void Draw(Camera camera, float fraction)
        {
            // The source and destination rectangles
            Rectangle full = new Rectangle(0, 0, camera.Viewport.Width, camera.Viewport.Height);
            // The half rectangle uses the camera viewport and not the target size, so the camera
            // viewport must be no larger than the back buffer.
            Rectangle half = new Rectangle(0, 0, camera.Viewport.Width / 2, camera.Viewport.Height / 2);

            // Pass 1 - copy the camera's render target onto renderTarget1 and reduce its resolution
            DrawScreenQuad(camera.RenderTarget, renderTarget1, half, full, null, BlendState.Opaque);

            // Pass 2 - blur renderTarget1 along the x axis and draw it to renderTarget2
            float blurAmount = Settings.BlurAmount.GetValue(fraction);
            // Both blur passes use the width and height of renderTarget1. This is correct only
            // because both targets share the same size.
            SetBlurEffectParameters(1.0f / renderTarget1.Width, 0, blurAmount);
            DrawScreenQuad(renderTarget1, renderTarget2, half, half, gaussianBlurEffect, BlendState.Opaque);
            
            // Pass 3 - blur rt2 along the y axis and draw it to rt1
            SetBlurEffectParameters(0, 1.0f / renderTarget1.Height, blurAmount);
            DrawScreenQuad(renderTarget2, renderTarget1, half, half, gaussianBlurEffect, BlendState.Opaque);

            // Pass 4 - draw rt1 back on top of the scene, using additive blending
            bloomIntensityParameter.SetValue(Settings.BloomIntensity.GetValue(fraction));
            // The blurred half-size image is stretched back over the full scene and added to it,
            // so each bright area brightens the pixels around it.
            DrawScreenQuad(renderTarget1, camera.RenderTarget, full, half, bloomCombineEffect, BlendState.Additive);

            // Reset the device back to its default
            Game.Instance.GraphicsDevice.SetRenderTarget(null);
            // SetRenderTarget(null) leaves the back buffer bound, so callers must rebind any
            // target they still need.
            Util.ResetSpriteBatchRenderStates();
        }

        /// <summary>
        /// Helper method that draws a texture onto another render target using a quad.
        /// </summary>
        /// <param name="texture">The source texture.</param>
        /// <param name="renderTarget">The destination render target. If null, no change is made to the render target.</param>
        /// <param name="destinationRectangle">The destination rectangle</param>
        /// <param name="sourceRectangle">The source rectangle.</param>
        /// <param name="effect">The effect to use.</param>
        /// <param name="blendState">The blend state to use.</param>
        private void DrawScreenQuad(Texture2D texture, RenderTarget2D renderTarget, Rectangle destinationRectangle,
            Rectangle sourceRectangle, Effect effect, BlendState blendState)
        {
            Game.Instance.GraphicsDevice.SetRenderTarget(renderTarget);

            // Immediate sort mode makes the effect pass applied next take effect for this single
            // draw.
            spriteBatch.Begin(SpriteSortMode.Immediate, blendState);

            if (effect != null)
                effect.CurrentTechnique.Passes[0].Apply();

            spriteBatch.Draw(texture, destinationRectangle, sourceRectangle, Color.White);
            spriteBatch.End();
        }

        /// <summary>
        /// Computes sample weightings and texture coordinate offsets for one pass of a separable gaussian blur filter.
        /// </summary>
        /// <param name="dx">x change between each pixel (probably 1/original width or 0).</param>
        /// <param name="dy">y change between each pixel (probably 1/original height or 0).</param>
        /// <param name="theta">Amount of blur.</param>
        private void SetBlurEffectParameters(float dx, float dy, float theta)
        {
            EffectParameter weightsParameter, offsetsParameter;

            // Look up the sample weight and offset effect parameters.
            weightsParameter = gaussianBlurEffect.Parameters[GaussianBlurParams.SampleWeights];
            offsetsParameter = gaussianBlurEffect.Parameters[GaussianBlurParams.SampleOffsets];
            
            // Compute the weighting for the center pixel
            sampleWeights[0] = ComputeGaussian(0, theta);
            sampleOffsets[0] = new Vector2(0);

            float totalWeights = sampleWeights[0];

            // Compute the weights and offsets on either side of the center pixel
            for (int i = 0; i < SampleCount / 2; ++i)
            {
                float weight = ComputeGaussian(i + 1, theta);

                // The layout is: weight index 0 is the centre, and each pair 2i+1 and 2i+2 holds
                // the two sides. With 15 samples that gives 7 pairs and 15 taps in total.
                sampleWeights[i * 2 + 1] = weight;
                sampleWeights[i * 2 + 2] = weight;

                totalWeights += weight * 2;

                // To get the maximum amount of blurring from a limited number of pixel shader samples, we take
                // advantage of hardware texture filtering. We enable linear filtering, so each texture lookup
                // will blend multiple source pixels together.
                // This technique is used in GPU Gems 3, chapter 40: http://http.developer.nvidia.com/GPUGems3/gpugems3_ch40.html
                float sampleOffset = i * 2 + 1.5f;

                Vector2 delta = new Vector2(dx, dy) * sampleOffset;

                sampleOffsets[i * 2 + 1] = delta;
                sampleOffsets[i * 2 + 2] = -delta;
            }
            
            // Normalize the sample weights so they add up to 1
            for (int i = 0; i < sampleWeights.Length; ++i)
                sampleWeights[i] /= totalWeights;
            
            // Set the parameters
            weightsParameter.SetValue(sampleWeights);
            offsetsParameter.SetValue(sampleOffsets);
        }

        /// <summary>
        /// Computes a Gaussian function at a given point.
        /// </summary>
        /// <param name="n">The x value to evaluate at.</param>
        /// <param name="theta">The theta value to use (sort of like a shininess constant).</param>
        private float ComputeGaussian(float n, float theta)
        {
            // Theta is used both as the variance under the square root and as the sigma in the
            // exponent. Normalizing the weights afterwards removes the effect of the leading
            // factor.
            return (float)(1.0 / Math.Sqrt(2 * Math.PI * theta) * Math.Exp(-(n * n) / (2 * theta * theta)));
        }

        private SpriteBatch spriteBatch;                    // A spritebatch used to draw quads
        private Effect bloomCombineEffect;                  // Effect used to draw the inetnsified pixels back on top of the scene
        private Effect gaussianBlurEffect;                  // Effect used to draw the soft, blurred pixels
        private RenderTarget2D renderTarget1, renderTarget2;// Render targets used to blur the extracted pixels
        private float[] sampleWeights = new float[SampleCount];  // The weights that are used for the blur effect
        private Vector2[] sampleOffsets = new Vector2[SampleCount];    // The offsets that are used for the blur effect
        private EffectParameter bloomIntensityParameter;    // A reference to the bloommIntensity effect paramter
        
        const int SampleCount = 15;                         // The number of samples taken along a single axis.
        private BloomSettings settings = BloomSettings.FlashSettings; // The current settings in use by this bloom effect.
    }
}
