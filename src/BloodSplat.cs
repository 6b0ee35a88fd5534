/*
 * Blood splat effect split across four particle systems, one per splat texture, which all share a
 * single static ParticleSettings. Create spreads a requested particle count at random across the
 * four systems and then emits from each with its share. Initialize must therefore run before
 * Create, since Create depends on the counter array built there.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class BloodSplat : BaseEffect
    {
        public static ParticleSettings bloodSplatSettings = new ParticleSettings();
       
        /// <summary>
        /// Render resources are static and shared by every BloodSplat instance. InitializeRender
        /// sizes each for 50 particles per instance, so 4 instances give 200.
        /// </summary>
        private static ParticleSystemRender bloodSplat1Render = new ParticleSystemRender();
        private static ParticleSystemRender bloodSplat2Render = new ParticleSystemRender();
        private static ParticleSystemRender bloodSplat3Render = new ParticleSystemRender();
        private static ParticleSystemRender bloodSplat4Render = new ParticleSystemRender();

        private int[] particleSplit;

        public override void InitializeRender(int maxInstances)
        {
            bloodSplat1Render.Initialize("Textures/blood_splat_1", 50*maxInstances, new Vector2(1.5f, 1.5f), ParticleType.Point);

            bloodSplat2Render.Initialize("Textures/blood_splat_2", 50 * maxInstances, new Vector2(1.5f, 1.5f), ParticleType.Point);

            bloodSplat3Render.Initialize("Textures/blood_splat_3", 50 * maxInstances, new Vector2(1.5f, 1.5f), ParticleType.Point);

            bloodSplat4Render.Initialize("Textures/blood_splat_4", 50 * maxInstances, new Vector2(1.5f, 1.5f), ParticleType.Point);
        }

        public override void Initialize()
        {
            ParticleSystem system1, system2, system3, system4;
            
            system1 = new ParticleSystem();
            system2 = new ParticleSystem();
            system3 = new ParticleSystem();
            system4 = new ParticleSystem();
            
            system1.Initialize(50, bloodSplatSettings, bloodSplat1Render);
            system2.Initialize(50, bloodSplatSettings, bloodSplat2Render);
            system3.Initialize(50, bloodSplatSettings, bloodSplat3Render);
            system4.Initialize(50, bloodSplatSettings, bloodSplat4Render);
            
            particleSystems.Add(system1);
            particleSystems.Add(system2);
            particleSystems.Add(system3);
            particleSystems.Add(system4);

            foreach (ParticleSystem system in particleSystems)
            {
                system.Settings = bloodSplatSettings;
            }

            // One counter per system, reused by each Create call.
            particleSplit = new int[particleSystems.Count];
        }

        public void Create(Vector3 position, Vector3 normal, int numParticles)
        {
            // Counts are cleared first, then each particle picks a random system, so the shares
            // always add up to numParticles. For example, 10 may split as 3, 2, 4, 1, and 0 gives
            // all zeros.
            for (int i = 0; i < particleSplit.Length; ++i)
            {
                particleSplit[i] = 0;
            }
            for (int i = 0; i < numParticles; ++i)
            {
                particleSplit[Util.Random.Next(particleSplit.Length)]++;
            }

            int j = 0;
            foreach (ParticleSystem system in particleSystems)
            {
                // All systems share bloodSplatSettings, so NumEmitted must be set right before
                // each system's Create. Otherwise a system would emit the previous system's share
                // instead of its own.
                bloodSplatSettings.NumEmitted = particleSplit[j];
                system.Create(position, normal);
                ++j;
            }
        }
    }
}
