/*
 * Keeps recently placed decals in a fixed-size circular vertex buffer, with a queue of decal
 * records in creation order. The oldest decal's span starts at startVertex, and numVertices counts
 * all live vertices, wrapping past the array end. Update drops expired decals from the front and
 * fades the alpha of those in their last fadeTime. Draw renders the live span with one call, or
 * two when it wraps. Subclasses decide how many vertices a decal uses and must set maxVertices
 * before calling Initialize.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Sollevia
{
    public abstract class DecalGroup
    {
        protected int maxElements;

        protected string textureName;
        protected Vector2 decalSize;
        protected Vector2 decalOrigin = new Vector2(0.5f, 0.5f);
        protected TimeSpan lifeTime = TimeSpan.FromSeconds(60);
        protected TimeSpan fadeTime = TimeSpan.FromSeconds(1);

        protected Effect decalEffect;

        protected VertexDecal[] vertices;
        protected int startVertex;
        protected int numVertices;
        protected int maxVertices;
        protected Queue<Decal> decals;

        public TimeSpan LifeTime { get { return lifeTime; } set { lifeTime = value; } }

        private EffectParameter effectViewParameter;
        private EffectParameter effectProjectionParameter;
        private EffectParameter effectLightViewProjParameter;
        private EffectParameter effectShadowMapParameter;

        public virtual void Initialize(string textureName, int maxElements, Vector2 decalSize)
        {
            this.decalSize = decalSize;
            this.maxElements = maxElements;
            this.textureName = textureName;

            decals = new Queue<Decal>(maxElements);

            // The size comes from maxVertices, which this class never assigns, so it has to be set
            // beforehand.
            vertices = new VertexDecal[maxVertices];

            decalEffect = Game.Instance.Content.Load<Effect>("Shaders/ModelShader").Clone();
            decalEffect.Parameters[ModelShaderParams.Texture].SetValue(Game.Instance.Content.Load<Texture2D>(textureName));
            decalEffect.Parameters[ModelShaderParams.World].SetValue(Matrix.Identity);
            decalEffect.CurrentTechnique = decalEffect.Techniques["DrawDecalWithShadowMap"];

            Util.SetupDirectionalLighting(decalEffect);

            effectViewParameter = decalEffect.Parameters[ModelShaderParams.View];
            effectProjectionParameter = decalEffect.Parameters[ModelShaderParams.Projection];
            effectLightViewProjParameter = decalEffect.Parameters[ModelShaderParams.LightViewProj];
            effectShadowMapParameter = decalEffect.Parameters[ModelShaderParams.ShadowMap];
        }

        public abstract void AddDecal(Vector3 position, Quaternion orientation);

        public void AddDecal(Vector3 position, Vector3 normal)
        {
            // Quaternion products apply the right operand first, so the decal is spun by a random
            // angle about its own Z axis and then turned so Z faces the normal.
            Quaternion orientation =
                Util.GetRotationTo(Vector3.UnitZ, normal) *
                Quaternion.CreateFromAxisAngle(Vector3.UnitZ, Util.NextFloat(Util.Random, MathHelper.TwoPi));
            AddDecal(position, orientation);
        }
        
        /// <summary>
        /// Dropping the oldest decal moves the start of the live span to the next oldest, or back
        /// to 0 once the queue is empty.
        /// </summary>
        protected void RemoveDecal()
        {
            numVertices -= decals.Peek().numVertices;
            decals.Dequeue();

            if (decals.Count > 0)
                startVertex = decals.Peek().startVertex;
            else
                startVertex = 0;
        }

        public void ClearDecals()
        {
            decals.Clear();

            numVertices = 0;
            startVertex = 0;
        }

        public void Update(TimeSpan elapsedTime)
        {
            TimeSpan localLevelTime = Game.Instance.LocalLevelTime;

            // Decals are queued in creation order and share one lifetime, so checking only the
            // front removes every expired one.
            while (decals.Count > 0 && decals.Peek().creationTime + lifeTime < localLevelTime)
            {
                RemoveDecal();
            }

            foreach (Decal decal in decals)
            {
                TimeSpan fadeAwayTimeLeft = decal.creationTime + lifeTime - localLevelTime;

                // Fade is remaining life over fadeTime: with a 60 s life and 1 s fade, a decal
                // 59.5 s old has 0.5 s left and gets alpha 0.5; values of 1 or more leave the
                // colour untouched.
                float fade = (float)fadeAwayTimeLeft.Ticks / (float)fadeTime.Ticks;
                if (fade < 1.0f)
                {
                    Color color = new Color(1.0f, 1.0f, 1.0f, fade);
                    for (int i = decal.startVertex; i < decal.startVertex + decal.numVertices; i++)
                    {
                        // The modulo keeps indices inside the circular buffer.
                        vertices[i % maxVertices].Color = color;
                    }
                }
            }
        }

        public void Draw(Camera camera)
        {
            if (numVertices == 0) return;

            effectViewParameter.SetValue(camera.ViewMatrix);
            effectProjectionParameter.SetValue(camera.ProjectionMatrix);
            // Shadow parameters are set only when the shader declares them.
            if (effectLightViewProjParameter != null)
                effectLightViewProjParameter.SetValue(ShadowManager.Instance.LightViewProjection);
            if (effectShadowMapParameter != null)
                effectShadowMapParameter.SetValue(ShadowManager.Instance.ShadowMap);

            LightManager.Instance.SetEffectLightParameters(decalEffect);

            EffectPass pass = decalEffect.CurrentTechnique.Passes[0];
            pass.Apply();

            // For a wrapped span, with maxVertices 18, startVertex 12 and numVertices 12, the
            // first call draws vertices 12 to 17 (two triangles) and the second draws 6 vertices
            // from index 0.
            if (startVertex + numVertices <= maxVertices)
            {
                Game.Instance.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, startVertex, numVertices / 3);
            }
            else
            {
                int numVerticesPartOne = maxVertices - startVertex;

                Game.Instance.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, startVertex, numVerticesPartOne / 3);

                numVerticesPartOne = startVertex + numVertices - maxVertices;

                Game.Instance.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, numVerticesPartOne / 3);
            }
        }
    }
}
