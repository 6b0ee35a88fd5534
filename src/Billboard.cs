/*
 * Draws one textured quad at a world position through its own copy of the particle effect.
 * Initialize loads and clones the effect, sets the texture, size and centred origin, caches the
 * per-frame parameters and fills four corner vertices. Draw then feeds the world, view and
 * projection matrices and the camera position into those cached parameters and renders the quad
 * once per effect pass. Initialize must run before Draw, since the cached parameters stay null
 * until then.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Sollevia
{
    class Billboard
    {
        /// <summary>
        /// Four corners of the quad, indexed as two triangles by Util.QuadIndices in Draw.
        /// </summary>
        private VertexParticle[] vertices = new VertexParticle[4];

        private Vector3 position;

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public Color Color
        {
            set
            {
                // Write-only: setting a colour overwrites all four corners, so the quad is tinted
                // evenly.
                for (int i = 0; i < 4; ++i)
                {
                    vertices[i].Color = value;
                }
            }
        }


        /// <summary>
        /// A clone owned by this billboard, so its texture and size settings do not change other
        /// users of the loaded effect.
        /// </summary>
        private Effect particleEffect;
        private EffectParameter effectWorldParameter;
        private EffectParameter effectViewParameter;
        private EffectParameter effectProjectionParameter;
        private EffectParameter effectCameraPositionParameter;

        public void Initialize(string textureName, Vector2 size, Color color)
        {
            // Load the shader effect.
            Effect effect = Game.Instance.Content.Load<Effect>("Shaders/ParticleEffect");
            
            // Clone it.
            particleEffect = effect.Clone();

            // Set the technique.
            particleEffect.CurrentTechnique = particleEffect.Techniques["PointParticles"];

            // Get the parameters.
            EffectParameterCollection parameters = particleEffect.Parameters;

            // Set the texture.
            Texture2D tex = Game.Instance.Content.Load<Texture2D>(textureName);
            parameters["Texture"].SetValue(tex);

            // Set the particle size.
            parameters["ParticleSize"].SetValue(size);

            // Set the particle origin.
            parameters["ParticleOrigin"].SetValue(new Vector2(0.5f, 0.5f));

            // Cache the world view and projection parameters.
            effectWorldParameter = parameters["World"];
            effectViewParameter = parameters["View"];
            effectProjectionParameter = parameters["Projection"];
            effectCameraPositionParameter = parameters["CameraPosition"];


            
            // Create the vertices.
            vertices[0].Position = Vector3.Zero;
            // All corners share position zero and differ only in texture coordinate, from (0,0) to
            // (1,1); the billboard's place comes from the world matrix set in Draw.
            vertices[0].Normal = Vector3.UnitY;
            vertices[0].Color = color;
            vertices[0].TextureCoordinate = new Vector2(0f, 0f);
            vertices[0].RotationScale = new Vector2(0f, 1f);

            vertices[1].Position = Vector3.Zero;
            vertices[1].Normal = Vector3.UnitY;
            vertices[1].Color = color;
            vertices[1].TextureCoordinate = new Vector2(1f, 0f);
            vertices[1].RotationScale = new Vector2(0f, 1f);

            vertices[2].Position = Vector3.Zero;
            vertices[2].Normal = Vector3.UnitY;
            vertices[2].Color = color;
            vertices[2].TextureCoordinate = new Vector2(0f, 1f);
            vertices[2].RotationScale = new Vector2(0f, 1f);

            vertices[3].Position = Vector3.Zero;
            vertices[3].Normal = Vector3.UnitY;
            vertices[3].Color = color;
            vertices[3].TextureCoordinate = new Vector2(1f, 1f);
            vertices[3].RotationScale = new Vector2(0f, 1f);
        }

        public void Draw(Camera camera)
        {
            GraphicsDevice device = Game.Instance.GraphicsDevice;

            // Translation only: the world matrix neither rotates nor scales the quad, so Position
            // alone moves it.
            effectWorldParameter.SetValue(Matrix.CreateTranslation(position));
            effectViewParameter.SetValue(camera.ViewMatrix);
            effectProjectionParameter.SetValue(camera.ProjectionMatrix);
            effectCameraPositionParameter.SetValue(camera.Position);

            for (int i = 0; i < particleEffect.CurrentTechnique.Passes.Count; ++i)
            {
                EffectPass pass = particleEffect.CurrentTechnique.Passes[i];
                pass.Apply();

                // Four vertices from index 0, and two triangles read from Util.QuadIndices from
                // offset 0.
                Game.Instance.GraphicsDevice.DrawUserIndexedPrimitives<VertexParticle>(
                    PrimitiveType.TriangleList,
                    vertices,
                    0,
                    4,
                    Util.QuadIndices,
                    0,
                    2);
            }
        }
    }
}
