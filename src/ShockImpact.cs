/*
 * Impact flash for shock hits. Each instance gets a glow system of 3 particles and a sparks system
 * of 100, both drawing through renderers that are shared by all instances and sized for
 * maxInstances of each. Drawing swaps in a particle-specific rasterizer state and restores the
 * default afterwards.
 */
namespace Sollevia
{
    // Using statements
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    public class ShockImpact : BaseEffect
    {
        public static ParticleSettings glowSettings = new ParticleSettings();
        public static ParticleSettings sparksSettings = new ParticleSettings();
        private static ParticleSystemRender glowRender = new ParticleSystemRender();
        private static ParticleSystemRender sparksRender = new ParticleSystemRender();

        public override void InitializeRender(int maxInstances)
        {
            glowRender.Initialize("Textures/blur", 3 * maxInstances, new Vector2(3.0f, 3.0f), ParticleType.Point);
            glowRender.BlendType = ParticleBlendType.Additive;
            sparksRender.Initialize("Textures/blur", 100 * maxInstances, new Vector2(1.0f, 1.0f), ParticleType.Point);
            sparksRender.BlendType = ParticleBlendType.Additive;
        }

        public override void Initialize()
        {
            // The systems are built per instance, while their renders are static and shared.
            ParticleSystem glow = new ParticleSystem();
            ParticleSystem sparks = new ParticleSystem();

            glow.Initialize(3, glowSettings, glowRender);
            sparks.Initialize(100, sparksSettings, sparksRender);

            particleSystems.Add(glow);
            particleSystems.Add(sparks);
        }

        public override void Draw(Camera camera)
        {
            Game.Instance.GraphicsDevice.RasterizerState = Util.ParticleEffectRasterizerState;
            base.Draw(camera);
            Game.Instance.GraphicsDevice.RasterizerState = Util.DefaultRasterizerState;
        }
    }
}
