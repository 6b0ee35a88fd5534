/*
 * Produces brief additive muzzle flashes bound to an owning entity, using five particle systems
 * indexed by a private enum. Three are side flashes drawn parallel and two are front flashes drawn
 * perpendicular, and all share one static settings object. Each AddFlash call puts one particle in
 * a randomly picked side system and one in a randomly picked front system. The effect counts as
 * expired while the owner reference is empty, and Create(Entity) fills it before starting.
 */
using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public class MuzzleFlash : BaseEffect
    {
        public override bool HasExpired
        {
            get { return owner.Target == null; }
        }

        public static ParticleSettings flashSettings = new ParticleSettings();

        /// <summary>
        /// The values double as indexes into particleSystems, and Count bounds the creation loop.
        /// AddFlash relies on the three side flashes coming first and the two front flashes after
        /// them.
        /// </summary>
        private enum ParticleName
        {
            SideFlash1,
            SideFlash2,
            SideFlash3,
            FrontFlash1,
            FrontFlash2,
            Count,
        }

        public override void Initialize()
        {
            for (int i = 0; i < (int)ParticleName.Count; i++)
            {
                particleSystems.Add(new ParticleSystem());
            }

            var size = new Vector2(3.0f, 3.0f);
            // Only the side flashes get this particle origin; the front flashes keep the render's
            // default.
            var origin = new Vector2(0.5f, 0.0f);
            particleSystems[(int)ParticleName.SideFlash1].Initialize("Textures/muzzleflash1", 10, size, ParticleType.Parallel);
            particleSystems[(int)ParticleName.SideFlash2].Initialize("Textures/muzzleflash2", 10, size, ParticleType.Parallel);
            particleSystems[(int)ParticleName.SideFlash3].Initialize("Textures/muzzleflash3", 10, size, ParticleType.Parallel);
            particleSystems[(int)ParticleName.SideFlash1].ParticleSystemRender.ParticleOrigin = origin;
            particleSystems[(int)ParticleName.SideFlash2].ParticleSystemRender.ParticleOrigin = origin;
            particleSystems[(int)ParticleName.SideFlash3].ParticleSystemRender.ParticleOrigin = origin;

            particleSystems[(int)ParticleName.FrontFlash1].Initialize("Textures/muzzlefrontflash1", 10, size, ParticleType.Perpendicular);
            particleSystems[(int)ParticleName.FrontFlash2].Initialize("Textures/muzzlefrontflash2", 10, size, ParticleType.Perpendicular);

            foreach (var particleSystem in particleSystems)
            {
                particleSystem.ParticleSystemRender.BlendType = ParticleBlendType.Additive;
                particleSystem.Settings = flashSettings;
            }
        }

        static Vector3 Forward = new Vector3(-1, 0, 0);

        public void AddFlash()
        {
            AddFlash(Vector3.Zero);
        }

        public void AddFlash(Vector3 position)
        {
            // Particle is a struct assigned field by field, so every field must be set before use.
            // Because it is passed by value, the same local is reused for the second particle with
            // only its position changed.
            Particle particle;
            particle.direction = Forward;
            particle.lifeTime = TimeSpan.FromSeconds(0.15);
            particle.time = TimeSpan.Zero;
            particle.color = new Color(1.0f, 1.0f, 0.7f, 1.0f);
            particle.rotation = 0.0f;
            particle.rotationSpeed = 0.0f;
            particle.scale = 1.0f;

            // Forward is (-1, 0, 0), so the side flash sits at position + (0.25, 0, 0) and the
            // front flash at position + (-0.25, 0, 0).
            particle.position = position + Forward * -0.25f;
            particleSystems[Util.Random.Next(3)].AddParticle(particle);
            particle.position = position + Forward * 0.25f;
            particleSystems[Util.Random.Next(2)+3].AddParticle(particle);
        }

        EntityReference<Entity> owner = new EntityReference<Entity>();

        public override void Draw(Camera camera)
        {
            // Afterwards this restores the default state, not whatever was set before, so later
            // drawing runs with Util.DefaultRasterizerState.
            Game.Instance.GraphicsDevice.RasterizerState = Util.ParticleEffectRasterizerState;
            base.Draw(camera);
            Game.Instance.GraphicsDevice.RasterizerState = Util.DefaultRasterizerState;
        }

        public void Create(Entity owner)
        {
            this.owner.Target = owner;
            Create(Vector3.Zero, Vector3.Up);
        }
    }

    public class MuzzleFlashShotgun : MuzzleFlash
    {
        public override void Initialize()
        {
            base.Initialize();
            this.SetParticleSizes(new Vector2(4.0f, 4.0f));
        }
    }

    public class MuzzleFlashMachineGun : MuzzleFlash
    {
        public override void Initialize()
        {
            base.Initialize();
            this.SetParticleSizes(new Vector2(3.0f, 3.0f));
        }
    }
}
