/*
 * Draws a block with a flat tint and a highlight amount. Initialization switches every model part
 * to a colored shadow-map technique, and each draw pushes the current colour and highlight into
 * the parts' effects before drawing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class ColoredBlock : Block
    {
        /// <summary>
        /// Kept as an RGB vector, so any alpha set through BlockColor is dropped and reading it
        /// back gives full opacity.
        /// </summary>
        private Vector3 color = Color.Red.ToVector3();

        public Color BlockColor { get { return new Color(color); } set { color = value.ToVector3(); } }

        private float highlight;
        public float Highlight { get { return highlight; } set { highlight = value; } }

        public ColoredBlock(string blockTypeName, int blockRotation)
            : base(blockTypeName, blockRotation)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            foreach (SolleviaModel.ModelPart modelMesh in model.ModelParts)
            {
                Effect effect = modelMesh.Effect;
                effect.CurrentTechnique = effect.Techniques["DrawWithShadowMapColored"];
            }
        }

        public override void Draw(Camera camera)
        {
            foreach (SolleviaModel.ModelPart modelMesh in model.ModelParts)
            {
                Effect effect = modelMesh.Effect;
                EffectParameter colorParam = effect.Parameters[ModelShaderParams.TargetColor];
                EffectParameter highlightParam = effect.Parameters[ModelShaderParams.Highlight];
                // Each parameter is set only when the effect declares it, avoiding a null
                // dereference on effects without it.
                if (colorParam != null) colorParam.SetValue(color);
                if (highlightParam != null) highlightParam.SetValue(highlight);
            }

            base.Draw(camera);
        }
    }
}
