/*
 * Turns BillboardChain point lists into quads made of triangles and draws them with a cloned
 * billboard effect. UpdateRenderData writes only into updatingRenderData, while Draw and
 * DrawShadowOccluder read only readOnlyRenderData; Synchronize passes both by ref to Util.Swap, so
 * new geometry is drawn only after a Synchronize call. Initialize must run first, since it
 * allocates both buffers and loads the effect and texture. Several chains can be packed into one
 * buffer pair and drawn in a single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class BillboardChainRender
    {
        /// <summary>
        /// Holds arrays sized once for the worst case, plus counts of the entries in use; the
        /// counts, not the array lengths, limit what is drawn.
        /// </summary>
        struct RenderData
        {
            public VertexParticle[] vertices;
            public int vertexCount;
            public short[] indices;
            public int indexCount;

            public void Initialize(int maxElements, int maxInstances)
            {
                // Each point needs two vertices, and each link between neighbouring points needs
                // six indices; maxElements 10 with maxInstances 1 gives 20 vertices and 54
                // indices, room for 9 quads. maxElements must be at least 1, since 0 makes the
                // index length negative.
                vertices = new VertexParticle[maxElements * maxInstances * 2];
                indices = new short[(maxElements - 1) * maxInstances * 6];
            }

            public void Draw()
            {
                GraphicsDevice graphicsDevice = Game.Instance.GraphicsDevice;
                // Draws straight from the arrays with no vertex or index buffer; each three
                // indices form one triangle, so 54 indices give 18 triangles.
                graphicsDevice.DrawUserIndexedPrimitives<VertexParticle>
                (
                    PrimitiveType.TriangleList,
                    vertices,
                    0,  // vertex offset
                    vertexCount,
                    indices,
                    0,  // index offset
                    indexCount / 3
                );
            }
        }

        private Effect billboardEffect;
        private RenderData readOnlyRenderData;
        private RenderData updatingRenderData;
        private ParticleBlendType blendType;
        private EffectParameter effectViewParameter;
        private EffectParameter effectProjectionParameter;
        private EffectParameter effectLightViewProjParameter;
        private EffectParameter effectCameraPositionParameter;

        public void Initialize(string textureName, int maxElements, int maxInstances, ParticleBlendType blendType)
        {
            this.blendType = blendType;

            //Load/create vertex and index buffers for read only as updating data
            readOnlyRenderData.Initialize(maxElements, maxInstances);
            updatingRenderData.Initialize(maxElements, maxInstances);

            //Loading Effect
            billboardEffect = Game.Instance.Content.Load<Effect>("Shaders/BillboardShader").Clone();
            // Because the effect is a clone, the texture, World and camera values set on it stay
            // separate from other users of the loaded asset; the parameter handles are cached so
            // each draw skips lookups by name.
            EffectParameterCollection shaderParameters = billboardEffect.Parameters;
            effectViewParameter = shaderParameters["View"];
            effectProjectionParameter = shaderParameters["Projection"];
            effectLightViewProjParameter = shaderParameters["LightViewProj"];
            effectCameraPositionParameter = shaderParameters["CameraPosition"];
            shaderParameters["Texture"].SetValue(Game.Instance.Content.Load<Texture2D>(textureName));
            shaderParameters["World"].SetValue(Matrix.Identity);
        }

        public void UpdateRenderData(BillboardChain chain)
        {
            updatingRenderData.vertexCount = 0;
            updatingRenderData.indexCount = 0;
            UpdateRenderDataInternal(chain);
        }

        private void UpdateRenderDataInternal(BillboardChain chain)
        {
            // A chain with fewer than two points forms no quad, so it adds nothing.
            if (chain.Elements.Count <= 1) return;

            BillboardChain.Element? lastElement = null;
            BillboardChain.Element? nextElement = null;

            for (int i = 0; i < chain.Elements.Count; i++)
            {
                // Stops when two more vertices would not fit, so the chain is cut at the last
                // point that has room rather than dropped whole; if its first point has no room,
                // the chain adds nothing.
                if (updatingRenderData.vertexCount + 2 > updatingRenderData.vertices.Length)
                {
                    // The previous point already wrote indices for a quad reaching this point.
                    if (i > 0) updatingRenderData.indexCount -= 6;
                    return;
                }

                BillboardChain.Element element = chain.Elements[i];

                // Add index for next quad
                if (i + 1 < chain.Elements.Count)
                {
                    // The quad joins this point's vertices, vertexCount and vertexCount+1, to the
                    // next point's, which will land at +2 and +3; with vertexCount 4 the triangles
                    // are 4,5,6 and 6,5,7. The last point writes no quad, so n points use 2n
                    // vertices and 6(n-1) indices.
                    nextElement = chain.Elements[i + 1];
                    updatingRenderData.indices[updatingRenderData.indexCount++] = (short)updatingRenderData.vertexCount;
                    updatingRenderData.indices[updatingRenderData.indexCount++] = (short)(updatingRenderData.vertexCount + 1);
                    updatingRenderData.indices[updatingRenderData.indexCount++] = (short)(updatingRenderData.vertexCount + 2);
                    updatingRenderData.indices[updatingRenderData.indexCount++] = (short)(updatingRenderData.vertexCount + 2);
                    updatingRenderData.indices[updatingRenderData.indexCount++] = (short)(updatingRenderData.vertexCount + 1);
                    updatingRenderData.indices[updatingRenderData.indexCount++] = (short)(updatingRenderData.vertexCount + 3);
                }
                else
                {
                    nextElement = null;
                }

                // Adds the incoming and outgoing segments before normalising, so an inner point
                // gets a length-weighted blend of both directions and an end point uses its one
                // segment; for points (0,0,0), (1,0,0), (1,1,0) the middle gets (1,1,0), about
                // (0.707, 0.707, 0) once normalised.
                Vector3 normal = Vector3.Zero;
                if (lastElement.HasValue) normal += element.position - lastElement.Value.position;
                if (nextElement.HasValue) normal += nextElement.Value.position - element.position;
                normal.Normalize();

                // top
                updatingRenderData.vertices[updatingRenderData.vertexCount].Position = element.position;
                updatingRenderData.vertices[updatingRenderData.vertexCount].Normal = normal;
                updatingRenderData.vertices[updatingRenderData.vertexCount].Color = element.color;
                updatingRenderData.vertices[updatingRenderData.vertexCount].TextureCoordinate = new Vector2(0, element.texCoord);
                updatingRenderData.vertices[updatingRenderData.vertexCount].RotationScale = new Vector2(element.width, 0);
                updatingRenderData.vertexCount++;

                // bottom
                updatingRenderData.vertices[updatingRenderData.vertexCount].Position = element.position;
                updatingRenderData.vertices[updatingRenderData.vertexCount].Normal = normal;
                updatingRenderData.vertices[updatingRenderData.vertexCount].Color = element.color;
                updatingRenderData.vertices[updatingRenderData.vertexCount].TextureCoordinate = new Vector2(1, element.texCoord);
                updatingRenderData.vertices[updatingRenderData.vertexCount].RotationScale = new Vector2(element.width, 0);
                updatingRenderData.vertexCount++;

                lastElement = element;
            }
        }

        /// <summary>
        /// Resets the counts once, then appends the chains in list order; no quad joins one chain
        /// to the next. Once a chain is cut, every later chain adds nothing, because the room check
        /// fails on its first point.
        /// </summary>
        public void UpdateRenderData(List<BillboardChain> chains)
        {
            updatingRenderData.vertexCount = 0;
            updatingRenderData.indexCount = 0;
            foreach (BillboardChain chain in chains) UpdateRenderDataInternal(chain);
        }

        public void Synchronize()
        {
            Util.Swap<RenderData>(ref readOnlyRenderData, ref updatingRenderData);
        }

        public void Draw(Camera camera)
        {
            if (readOnlyRenderData.indexCount > 0)
            {
                // Only Additive and AlphaBlend set a blend state; any other value keeps whatever
                // the device already had, while the sampler is put back to the default afterwards.
                GraphicsDevice graphicsDevice = Game.Instance.GraphicsDevice;

                // Render state changes
                switch (blendType)
                {
                    case ParticleBlendType.Additive:
                        graphicsDevice.BlendState = BlendState.Additive;
                        break;
                    case ParticleBlendType.AlphaBlend:
                        graphicsDevice.BlendState = BlendState.NonPremultiplied;
                        break;
                }
                graphicsDevice.SamplerStates[0] = Util.BillboardChainSamplerState;

                effectCameraPositionParameter.SetValue(camera.Position);
                effectViewParameter.SetValue(camera.ViewMatrix);
                effectProjectionParameter.SetValue(camera.ProjectionMatrix);

                billboardEffect.CurrentTechnique.Passes[0].Apply();
                readOnlyRenderData.Draw();

                // Restore render state changes
                graphicsDevice.SamplerStates[0] = Util.DefaultSamplerState;
            }
        }

        public void DrawShadowOccluder(Camera camera, Matrix lightViewProjection)
        {
            if (readOnlyRenderData.indexCount > 0)                
            {
                GraphicsDevice graphicsDevice = Game.Instance.GraphicsDevice;

                // Render state changes
                graphicsDevice.SamplerStates[0] = Util.BillboardChainSamplerState;
                // Switches to CreateShadowMap for this draw only and restores the previous
                // technique afterwards, so Draw keeps using the effect's current technique.
                EffectTechnique oldTechnique = billboardEffect.CurrentTechnique;
                billboardEffect.CurrentTechnique = billboardEffect.Techniques["CreateShadowMap"];

                effectCameraPositionParameter.SetValue(camera.Position);
                effectViewParameter.SetValue(camera.ViewMatrix);
                effectProjectionParameter.SetValue(camera.ProjectionMatrix);
                effectLightViewProjParameter.SetValue(lightViewProjection);

                billboardEffect.CurrentTechnique.Passes[0].Apply();
                readOnlyRenderData.Draw();

                // Restore render state changes
                billboardEffect.CurrentTechnique = oldTechnique;
                graphicsDevice.SamplerStates[0] = Util.DefaultSamplerState;
            }
        }
    }
}
