/*
 * Draws a five-part burst from particle emitters. Static render objects are sized once for a
 * maximum number of simultaneous effects and shared by every instance. Each instance builds its
 * own particle systems, tied to the shared static settings. InitializeRender sets up the shared
 * renders, and Initialize creates the per-instance systems and adds them to the base list in a
 * fixed order.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public class BananaExplosion : BaseEffect
    {
        /// <summary>
        /// These are public and static, so each emitter's settings object is shared by all
        /// explosions, and a change to one affects every instance.
        /// </summary>
        public static ParticleSettings outerPuffSettings = new ParticleSettings();
        public static ParticleSettings puffyCenterSettings = new ParticleSettings();
        public static ParticleSettings intenseCenterSettings = new ParticleSettings();
        public static ParticleSettings splatSettings = new ParticleSettings();
        public static ParticleSettings pangSettings = new ParticleSettings();

        // we need separate render objects because the emitters have different particle sizes
        static ParticleSystemRender outerPuffRender = new ParticleSystemRender();
        static ParticleSystemRender puffyCenterRender = new ParticleSystemRender();
        static ParticleSystemRender intenseCenterRender = new ParticleSystemRender();
        static ParticleSystemRender splatRender = new ParticleSystemRender();
        static ParticleSystemRender pangRender = new ParticleSystemRender();

        public override void InitializeRender(int maxInstances)
        {
            // Render capacity is the per-instance count times maxInstances: 20 for the puff and
            // splat emitters and 1 for the intense center and pang. With maxInstances 8, the outer
            // puff gets 160 slots and pang gets 8.
            outerPuffRender.Initialize("Textures/toonpuff", 20 * maxInstances, new Vector2(5, 5), ParticleType.Point);
            puffyCenterRender.Initialize("Textures/toonpuff", 20 * maxInstances, new Vector2(5, 5), ParticleType.Point);
            intenseCenterRender.Initialize("Textures/toonpuff", maxInstances, new Vector2(5, 5), ParticleType.Point);
            intenseCenterRender.BlendType = ParticleBlendType.Additive;
            splatRender.Initialize("Textures/banana_splat", 20 * maxInstances, new Vector2(2, 2), ParticleType.Parallel);
            pangRender.Initialize("Textures/pang", maxInstances, new Vector2(5, 5), ParticleType.Point);
            pangRender.BlendType = ParticleBlendType.Additive;
        }

        public override void Initialize()
        {
            ParticleSystem outerPuff = new ParticleSystem();
            ParticleSystem puffyCenter = new ParticleSystem();
            ParticleSystem intenseCenter = new ParticleSystem();
            ParticleSystem splat = new ParticleSystem();
            ParticleSystem pang = new ParticleSystem();

            // These per-instance counts must stay in step with the multipliers in
            // InitializeRender, or the shared renders cannot hold maxInstances explosions at once.
            outerPuff.Initialize(20, outerPuffSettings, outerPuffRender);
            puffyCenter.Initialize(20, puffyCenterSettings, puffyCenterRender);
            intenseCenter.Initialize(1, intenseCenterSettings, intenseCenterRender);
            splat.Initialize(20, splatSettings, splatRender);
            pang.Initialize(1, pangSettings, pangRender);

            particleSystems.Add(outerPuff);
            particleSystems.Add(splat); // because it should look like it blows up from splat
            particleSystems.Add(puffyCenter);
            particleSystems.Add(intenseCenter);
            particleSystems.Add(pang);
        }
    }
}
