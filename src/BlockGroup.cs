/*
 * Merges the models of several entities, each at its own world matrix, into one combined model
 * when initialized. It then swaps any BasicEffect parts for a clone of the shared model shader
 * that keeps the part's texture. When drawn as texture-only it switches to a depth-biased,
 * depth-read-only state, with non-premultiplied blending if transparent, and restores the defaults
 * afterwards.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    class BlockGroup : Entity
    {
        List<Entity> entities = new List<Entity>();

        public bool TextureOnly { get; set; }
        public bool Transparent { get; set; }

        /// <summary>
        /// Only entities added before Initialize end up in the combined model, since Initialize
        /// reads this list once.
        /// </summary>
        public void AddEntity(Entity entity)
        {
            entities.Add(entity);
        }

        public override void Initialize()
        {
            List<Pair<SolleviaModel, Matrix>> modelsAndMatrices = new List<Pair<SolleviaModel, Matrix>>();

            foreach (Entity entity in entities)
            {
                modelsAndMatrices.Add(new Pair<SolleviaModel, Matrix>(entity.Model, entity.WorldMatrix));
            }

            model = new SolleviaModel(modelsAndMatrices, true);

            base.Initialize();

            foreach (SolleviaModel.ModelPart modelPart in this.model.ModelParts)
            {
                BasicEffect basicEffect = modelPart.Effect as BasicEffect;
                if (basicEffect != null)
                {
                    // The texture is read before the effect is replaced, because the freshly
                    // loaded shader does not hold it.
                    Texture2D texture = basicEffect.Texture;
                    // Cloning gives each part its own parameter set, so setting this texture
                    // leaves other users of the loaded shader unchanged.
                    modelPart.Effect = Game.Instance.Content.Load<Effect>("Shaders/ModelShader").Clone();
                    modelPart.Effect.Parameters[ModelShaderParams.Texture].SetValue(texture);
                    modelPart.Effect.CurrentTechnique = modelPart.Effect.Techniques["DrawWithShadowMap"];

                    Util.SetupDirectionalLighting(modelPart.Effect);
                }
            }
        }

        public override void Draw(Camera camera)
        {
            if (TextureOnly)
            {
                // Depth is tested but not written, so texture-only geometry cannot hide what is
                // drawn after it.
                Game.Instance.GraphicsDevice.RasterizerState = Util.NegativeDepthBias;
                Game.Instance.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
                if (Transparent)
                {
                    Game.Instance.GraphicsDevice.BlendState = BlendState.NonPremultiplied;
                }
            }

            base.Draw(camera);

            if (TextureOnly)
            {
                Game.Instance.GraphicsDevice.RasterizerState = Util.DefaultRasterizerState;
                Game.Instance.GraphicsDevice.DepthStencilState = Util.DefaultDepthStencilState;

                if (Transparent)
                {
                    Game.Instance.GraphicsDevice.BlendState = Util.DefaultBlendState;
                }
            }
        }
    }
}
