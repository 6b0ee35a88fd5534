/*
 * Builds a rocket explosion from six particle layers plus a point light whose range rises and then
 * falls over its life. InitializeRender sets up static renderers that all explosions share, and
 * Initialize gives each explosion its own particle systems. The particle counts passed in
 * Initialize (20, 20, 1, 20, 10, 1) match the multipliers in InitializeRender, so each shared
 * buffer holds maxInstances explosions. Create places the effect and takes a light from
 * LightManager. Update drives the light's range and hands the light back after 1.5 seconds.
 * HasExpired keeps the effect alive until that release.
 */
namespace Sollevia
{
    using System;
    using Microsoft.Xna.Framework;

    public class RocketExplosion : BaseEffect
    {
        // Initial settings (static)
        public static ParticleSettings outerPuffSettings = new ParticleSettings();
        public static ParticleSettings puffyCenterSettings = new ParticleSettings();
        public static ParticleSettings intenseCenterSettings = new ParticleSettings();
        public static ParticleSettings debrisSettings = new ParticleSettings();
        public static ParticleSettings crestySettings = new ParticleSettings();
        public static ParticleSettings pangSettings = new ParticleSettings();

        // Rendering obects (static)
        private static ParticleSystemRender outerPuffRender = new ParticleSystemRender();
        private static ParticleSystemRender puffyCenterRender = new ParticleSystemRender();
        private static ParticleSystemRender intenseCenterRender = new ParticleSystemRender();
        private static ParticleSystemRender debrisRender = new ParticleSystemRender();
        private static ParticleSystemRender crestyRender = new ParticleSystemRender();
        private static ParticleSystemRender pangRender = new ParticleSystemRender();

        // instance data
        private TimeSpan time;

        // Light
        static readonly TimeSpan lifeTime = TimeSpan.FromSeconds(1.5);
        /// <summary>
        /// Maps the fraction of lifeTime elapsed (0 to 1) to a light range. The keys set in the
        /// static constructor are 15 at the start, a peak of 30 at 0.1, and 0 at the end.
        /// </summary>
        static Interpolator rangeInterpolator;
        /// <summary>
        /// Non-null from Create until Update releases it. Every light taken from LightManager must
        /// go back through ReleaseLight.
        /// </summary>
        Light light;

        // HasExpired
        public override bool HasExpired
        {
            // The particles may finish before the light does. Waiting for light to be null keeps
            // the effect from expiring while it still owns a light from LightManager.
            get
            {
                // retain effect until light expires
                return light == null && base.HasExpired;
            }
        }


        // Render
        public override void InitializeRender(int maxInstances)
        {
            // Capacity is the per-explosion particle count times maxInstances. For example,
            // maxInstances 4 gives this renderer room for 80 puffs.
            outerPuffRender.Initialize(
                "Textures/toonpuff",
                20 * maxInstances,
                new Vector2(5.0f, 5.0f),
                ParticleType.Point);

            puffyCenterRender.Initialize(
                "Textures/toonpuff",
                20 * maxInstances,
                new Vector2(5.0f, 5.0f),
                ParticleType.Point);

            intenseCenterRender.Initialize(
                "Textures/toonpuff",
                maxInstances,
                new Vector2(5, 5),
                ParticleType.Point);
            intenseCenterRender.BlendType = ParticleBlendType.Additive;

            debrisRender.Initialize(
                "Textures/debris",
                20 * maxInstances,
                new Vector2(5, 5),
                ParticleType.Parallel);

            crestyRender.Initialize(
                "Textures/cresty",
                10 * maxInstances,
                new Vector2(5, 5),
                ParticleType.Parallel);

            pangRender.Initialize(
                "Textures/pang",
                maxInstances,
                new Vector2(5, 5),
                ParticleType.Point);
            pangRender.BlendType = ParticleBlendType.Additive;
        }


        // Effect Initialize
        public override void Initialize()
        {
            // New systems are made for each explosion, while the renderers and settings they use
            // are static and shared.
            ParticleSystem outerPuffSystem = new ParticleSystem();
            ParticleSystem puffyCenterSystem = new ParticleSystem();
            ParticleSystem intenseCenterSystem = new ParticleSystem();
            ParticleSystem debrisSystem = new ParticleSystem();
            ParticleSystem crestySystem = new ParticleSystem();
            ParticleSystem pangSystem = new ParticleSystem();

            // Initialize all the particle systems with their respective
            // settings values, currently, these are static.
            outerPuffSystem.Initialize(20, outerPuffSettings, outerPuffRender);
            puffyCenterSystem.Initialize(20, puffyCenterSettings, puffyCenterRender);
            intenseCenterSystem.Initialize(1, intenseCenterSettings, intenseCenterRender);
            debrisSystem.Initialize(20, debrisSettings, debrisRender);
            crestySystem.Initialize(10, crestySettings, crestyRender);
            pangSystem.Initialize(1, pangSettings, pangRender);

            // add the effects to the effect system to be rendered
            particleSystems.Add(outerPuffSystem);
            particleSystems.Add(puffyCenterSystem);
            particleSystems.Add(intenseCenterSystem);
            particleSystems.Add(debrisSystem);
            particleSystems.Add(crestySystem);
            particleSystems.Add(pangSystem);
        }

        // Create
        public override void Create(Vector3 position, Vector3 normal)
        {
            base.Create(position, normal);

            // The starting range is the interpolator's value at 0, which is 15.
            light = LightManager.Instance.CreateLight(position, RocketProjectile.LightColor, rangeInterpolator.GetValue(0));
            
            // Resetting time restarts the light curve from zero on every Create.
            time = TimeSpan.Zero;
        }

        #region Update

        // Update
        public override void Update(TimeSpan elapsedTime)
        {
            time += elapsedTime;

            // update light and release if it has expired
            if (light != null)
            {
                // The test is strictly greater than. At exactly 1.5 s the fraction is 1.0 and the
                // range is 0, and the light is released on the next update.
                if (time > lifeTime)
                {
                    LightManager.Instance.ReleaseLight(light);
                    // Clearing the field stops ReleaseLight from being called twice and lets
                    // HasExpired become true.
                    light = null;
                }
                else
                {
                    // Turns elapsed time into a fraction of lifeTime. For example, 0.15 s divided
                    // by 1.5 s gives 0.1, the key where the range peaks at 30.
                    float value = (float)(time.TotalSeconds / lifeTime.TotalSeconds);

                    light.Range = rangeInterpolator.GetValue(value);
                }
            }
        }
        #endregion

        static RocketExplosion()
        {
            rangeInterpolator = new Interpolator();
            rangeInterpolator.AddValue(0.0f, 15);
            rangeInterpolator.AddValue(0.1f, 30);
            rangeInterpolator.AddValue(1.0f, 0);

        }
    }
}
