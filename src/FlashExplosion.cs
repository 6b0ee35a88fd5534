using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// The white burst of a Coco Flash: four particle systems that share static renders across
    /// instances.
    /// </summary>
    public class FlashExplosion : BaseEffect
    {
        public static ParticleSettings flareSettings = new ParticleSettings();
        public static ParticleSettings ringSettings = new ParticleSettings();
        public static ParticleSettings sparksSettings = new ParticleSettings();
        public static ParticleSettings smokeSettings = new ParticleSettings();

        static ParticleSystemRender flareRender = new ParticleSystemRender();
        static ParticleSystemRender ringRender = new ParticleSystemRender();
        static ParticleSystemRender sparksRender = new ParticleSystemRender();
        static ParticleSystemRender smokeRender = new ParticleSystemRender();

        /// <summary>
        /// Each render holds the particles of every instance, so the multipliers must match the
        /// per-instance counts in Initialize.
        /// </summary>
        public override void InitializeRender(int maxInstances)
        {
            flareRender.Initialize("Textures/spikeystar", maxInstances, new Vector2(60, 60), ParticleType.Point);
            flareRender.BlendType = ParticleBlendType.Additive;
            ringRender.Initialize("Textures/ring", maxInstances, new Vector2(30, 30), ParticleType.Point);
            ringRender.BlendType = ParticleBlendType.Additive;
            sparksRender.Initialize("Textures/blurstar", 50 * maxInstances, new Vector2(2, 2), ParticleType.Point);
            sparksRender.BlendType = ParticleBlendType.Additive;
            smokeRender.Initialize("Textures/toonpuff", 20 * maxInstances, new Vector2(5, 5), ParticleType.Point);
        }

        public override void Initialize()
        {
            ParticleSystem flare = new ParticleSystem();
            ParticleSystem ring = new ParticleSystem();
            ParticleSystem sparks = new ParticleSystem();
            ParticleSystem smoke = new ParticleSystem();

            flare.Initialize(1, flareSettings, flareRender);
            ring.Initialize(1, ringSettings, ringRender);
            sparks.Initialize(50, sparksSettings, sparksRender);
            smoke.Initialize(20, smokeSettings, smokeRender);

            // The smoke is drawn first, so the flash shows over it.
            particleSystems.Add(smoke);
            particleSystems.Add(sparks);
            particleSystems.Add(ring);
            particleSystems.Add(flare);
        }
    }
}
