/*
 * Builds and draws camera-facing particle quads for one or more particle systems using its own
 * copy of the particle shader. Particle data goes through two RenderData buffers: UpdateRenderData
 * fills updatingRenderData, Synchronize passes both buffers to Util.Swap, and Draw and BatchDraw
 * read only readOnlyRenderData, so filling and drawing work on separate arrays. Initialize must
 * run before any other member, because it allocates both vertex arrays and looks up the effect
 * parameters that the property setters and the draw methods write to.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class ParticleSystemRender
    {
        /// <summary>
        /// A clone of the loaded shader, so each renderer keeps its own texture, size, origin and
        /// technique settings.
        /// </summary>
        Effect particleEffect;

        /// <summary>
        /// Draw and BatchDraw read this buffer; UpdateRenderData writes only to updatingRenderData.
        /// </summary>
        RenderData readOnlyRenderData;
        RenderData updatingRenderData;

        /// <summary>
        /// These parameter handles are looked up once in Initialize and reused every frame, so
        /// names are not resolved again while drawing.
        /// </summary>
        EffectParameter effectWorldParameter;
        EffectParameter effectViewParameter;
        EffectParameter effectProjectionParameter;
        EffectParameter effectCameraPositionParameter;
        EffectParameter directionStretchParameter;
        EffectParameter particleSizeParameter;
        EffectParameter particleOriginParameter;

        ParticleBlendType blendType = ParticleBlendType.AlphaBlend;
        Matrix worldMatrix = Matrix.Identity;

        /// <summary>
        /// Holds a fixed-size vertex array and a count of the vertices currently in use; each
        /// particle takes four consecutive vertices.
        /// </summary>
        struct RenderData
        {
            public VertexParticle[] vertices;
            public int vertexCount;

            public void Initialize(int maxElements)
            {
                // The array never grows, so maxElements is a hard limit on particles per buffer.
                // For example, maxElements 100 gives 400 vertices.
                vertices = new VertexParticle[maxElements * 4]; //4 vertices per particle
            }

            public void Draw()
            {
                // Each particle is two triangles, so vertexCount / 2 is the triangle count: 3
                // particles give 12 vertices and 6 triangles. The indices come from the shared
                // Util.QuadIndices array.
                Game.Instance.GraphicsDevice.DrawUserIndexedPrimitives<VertexParticle>(PrimitiveType.TriangleList, vertices, 0, vertexCount,
                    Util.QuadIndices, 0, vertexCount / 2);
            }

            public void AddParticles(ParticleSystem particleSystem)
            {
                int numParticles = particleSystem.Particles.Count;
                // Particles that do not fit are dropped, taken from the end of the list. For
                // example, with 400 slots, vertexCount 392 and 5 new particles, 392 + 20 exceeds
                // 400, so numParticles becomes (400 - 392) / 4 = 2.
                if (vertexCount + numParticles * 4 > vertices.Length)
                {
                    numParticles = (vertices.Length - vertexCount) / 4;
                }
                for (int i = 0; i < numParticles; ++i)
                {
                    Particle p = particleSystem.Particles[i];
                    // The four vertices of a particle get the same position, direction, colour,
                    // rotation and scale. Only the texture coordinate differs, running (0,0),
                    // (1,0), (0,1), (1,1), and that coordinate is the only thing telling the
                    // corners apart.
                    vertices[vertexCount].Position = p.position;
                    vertices[vertexCount].Normal = p.direction;
                    vertices[vertexCount].Color = p.color;
                    vertices[vertexCount].TextureCoordinate = new Vector2(0, 0);
                    vertices[vertexCount].RotationScale = new Vector2(p.rotation, p.scale);
                    ++vertexCount;

                    vertices[vertexCount].Position = p.position;
                    vertices[vertexCount].Normal = p.direction;
                    vertices[vertexCount].Color = p.color;
                    vertices[vertexCount].TextureCoordinate = new Vector2(1, 0);
                    vertices[vertexCount].RotationScale = new Vector2(p.rotation, p.scale);
                    ++vertexCount;

                    vertices[vertexCount].Position = p.position;
                    vertices[vertexCount].Normal = p.direction;
                    vertices[vertexCount].Color = p.color;
                    vertices[vertexCount].TextureCoordinate = new Vector2(0, 1);
                    vertices[vertexCount].RotationScale = new Vector2(p.rotation, p.scale);
                    ++vertexCount;

                    vertices[vertexCount].Position = p.position;
                    vertices[vertexCount].Normal = p.direction;
                    vertices[vertexCount].Color = p.color;
                    vertices[vertexCount].TextureCoordinate = new Vector2(1, 1);
                    vertices[vertexCount].RotationScale = new Vector2(p.rotation, p.scale);
                    ++vertexCount;
                }
            }
        };

        public ParticleBlendType BlendType { get { return blendType; } set { blendType = value; } }

        /// <summary>
        /// These setters write straight into the effect, so they throw if used before Initialize
        /// has cached the parameters.
        /// </summary>
        public float DirectionStretch
        {
            set
            {
                directionStretchParameter.SetValue(value);
            }
        }

        public Vector2 ParticleSize
        {
            set
            {
                particleSizeParameter.SetValue(value);
            }
        }

        public Vector2 ParticleOrigin
        {
            set
            {
                particleOriginParameter.SetValue(value);
            }
        }

        /// <summary>
        /// Reflects the buffer that is drawn, so newly filled data shows up here only after
        /// Synchronize.
        /// </summary>
        public bool HasRenderData { get { return readOnlyRenderData.vertexCount > 0; } }

        public void Initialize(string textureName, int maxElements, Vector2 particleSize, ParticleType particleType)
        {
            readOnlyRenderData.Initialize(maxElements);
            updatingRenderData.Initialize(maxElements);
            // The default origin is the centre of the quad; the ParticleOrigin setter can change
            // it later.
            Vector2 particleOrigin = new Vector2(0.5f,0.5f);

            Effect effect = Game.Instance.Content.Load<Effect>("Shaders/ParticleEffect");
            // Cloning keeps the settings made below from changing the shared effect that the
            // content manager returns to other renderers.
            particleEffect = effect.Clone();

            EffectParameterCollection parameters = particleEffect.Parameters;
            effectWorldParameter = parameters["World"];
            effectViewParameter = parameters["View"];
            effectProjectionParameter = parameters["Projection"];
            effectCameraPositionParameter = parameters["CameraPosition"];
            directionStretchParameter = parameters["DirectionStretch"];
            particleSizeParameter = parameters["ParticleSize"];
            particleOriginParameter = parameters["ParticleOrigin"];

            Texture2D texture = Game.Instance.Content.Load<Texture2D>(textureName);
            parameters["Texture"].SetValue(texture);
            parameters["ParticleSize"].SetValue(particleSize);
            parameters["ParticleOrigin"].SetValue(particleOrigin);

            string techniqueName = String.Empty;
            // Maps the particle type to a technique name in the shader; any other value leaves the
            // name empty.
            switch (particleType)
            {
                case ParticleType.Parallel:
                    techniqueName = "ParallelParticles";
                    break;
                case ParticleType.Perpendicular:
                    techniqueName = "PerpendicularParticles";
                    break;
                case ParticleType.Point:
                    techniqueName = "PointParticles";
                    break;
            }

            particleEffect.CurrentTechnique = particleEffect.Techniques[techniqueName];

            // Draw and BatchDraw overwrite World with the stored matrix, so this identity value
            // only stands until the first draw.
            effectWorldParameter.SetValue(Matrix.Identity);
        }

        /// <summary>
        /// The matrix is only stored here and sent to the shader when drawing, so calling this
        /// between draws costs nothing.
        /// </summary>
        public void SetWorldMatrix(Matrix worldMatrix)
        {
            this.worldMatrix = worldMatrix;
        }

        public void UpdateRenderData(ParticleSystem particleSystem)
        {
            // Resetting the count overwrites the previous frame's contents instead of appending to
            // them.
            updatingRenderData.vertexCount = 0;
            updatingRenderData.AddParticles(particleSystem);
        }

        /// <summary>
        /// Packs several systems into one buffer in list order. They share the single maxElements
        /// capacity, so later systems are cut short or left out once it is full.
        /// </summary>
        public void UpdateRenderData(List<ParticleSystem> particleSystems)
        {
            updatingRenderData.vertexCount = 0;
            foreach (ParticleSystem ps in particleSystems)
            {
                updatingRenderData.AddParticles(ps);
            }
        }

        public void Synchronize()
        {
            // Call this once UpdateRenderData has finished, so the data just filled becomes the
            // set that Draw reads.
            Util.Swap<RenderData>(ref readOnlyRenderData, ref updatingRenderData);
        }

        public void Draw(Camera camera)
        {
            // An empty buffer returns before any device state or shader parameter is changed.
            if (readOnlyRenderData.vertexCount == 0)
            {
                return;
            }

            GraphicsDevice graphicsDevice = Game.Instance.GraphicsDevice;
            // Only Additive and AlphaBlend set a blend state; any other value keeps whatever state
            // the device already has.
            switch (blendType)
            {
                case ParticleBlendType.Additive:
                    graphicsDevice.BlendState = BlendState.Additive;
                    break;

                case ParticleBlendType.AlphaBlend:
                    graphicsDevice.BlendState = BlendState.NonPremultiplied;
                    break;
            }

            effectWorldParameter.SetValue(worldMatrix);
            effectCameraPositionParameter.SetValue(camera.Position);
            effectViewParameter.SetValue(camera.ViewMatrix);
            effectProjectionParameter.SetValue(camera.ProjectionMatrix);

            // Only the first pass of the technique is applied.
            EffectPass pass = particleEffect.CurrentTechnique.Passes[0];
            pass.Apply();

            readOnlyRenderData.Draw();
        }

        /// <summary>
        /// Draws several systems with this renderer's shader and blend state, applying the camera
        /// once and then each system's own world matrix and read buffer. Unlike Draw, it does not
        /// skip systems whose buffers are empty.
        /// </summary>
        public void BatchDraw(Camera camera, List<ParticleSystem> particleSystems)
        {
            GraphicsDevice graphicsDevice = Game.Instance.GraphicsDevice;
            switch (blendType)
            {
                case ParticleBlendType.Additive:
                    graphicsDevice.BlendState = BlendState.Additive;
                    break;

                case ParticleBlendType.AlphaBlend:
                    graphicsDevice.BlendState = BlendState.NonPremultiplied;
                    break;
            }

            effectCameraPositionParameter.SetValue(camera.Position);
            effectViewParameter.SetValue(camera.ViewMatrix);
            effectProjectionParameter.SetValue(camera.ProjectionMatrix);

            EffectPass pass = particleEffect.CurrentTechnique.Passes[0];

            foreach (ParticleSystem ps in particleSystems)
            {
                // Reads private fields of the other system's renderer; C# allows this because they
                // are instances of the same class. The pass is applied again after each change of
                // World, so the new matrix reaches the shader.
                effectWorldParameter.SetValue(ps.ParticleSystemRender.worldMatrix);
                pass.Apply();
                ps.ParticleSystemRender.readOnlyRenderData.Draw();
            }
        }
    }
}
