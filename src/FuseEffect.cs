/*
 * Particle effect with a flickering light that follows an owner entity. Initialize sets up four
 * additive particle systems from the static settings, Create attaches the owner and a light,
 * Update moves and recolours the light, and Synchronize stops emission once the owner is gone. The
 * owner is held through an EntityReference, so a destroyed owner reads as null. From then on
 * Update releases the light, and the effect only counts as expired once the base effect has
 * expired too.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class FuseEffect : BaseEffect
    {
        ParticleSystem fuse1 = new ParticleSystem();
        ParticleSystem fuse2 = new ParticleSystem();
        ParticleSystem fuse3 = new ParticleSystem();
        ParticleSystem fuse4 = new ParticleSystem();

        EntityReference<Entity> owner = new EntityReference<Entity>();
        Light light;

        /// <summary>
        /// All three conditions must hold, so the effect lives on while the owner exists or while
        /// the light is still held.
        /// </summary>
        public override bool HasExpired { get { return base.HasExpired && owner.Target == null && light == null; } }
        public Entity Owner { get { return owner.Target; } set { owner.Target = value; } }

        /// <summary>
        /// Static, so every instance takes its particle settings from the same four fields when it
        /// initializes.
        /// </summary>
        public static ParticleSettings fuse1Settings = new ParticleSettings();
        public static ParticleSettings fuse2Settings = new ParticleSettings();
        public static ParticleSettings fuse3Settings = new ParticleSettings();
        public static ParticleSettings fuse4Settings = new ParticleSettings();

        public static readonly Color LightColor1 = new Color(1.0f, 0.6f, 0.35f);
        public static readonly Color LightColor2 = new Color(1.0f, 1.0f, 0.70f);

        public override void Initialize()
        {
            fuse1.Initialize("Textures/fuse1", 100, new Vector2(1.0f, 1.0f), ParticleType.Parallel);
            fuse1.ParticleSystemRender.BlendType = ParticleBlendType.Additive;
            fuse1.ParticleSystemRender.DirectionStretch = 0.1f;
            fuse1.ParticleSystemRender.ParticleOrigin = new Vector2(0.5f, 0.90f);

            fuse2.Initialize("Textures/fuse2", 100, new Vector2(0.3f, 0.3f), ParticleType.Parallel);
            fuse2.ParticleSystemRender.BlendType = ParticleBlendType.Additive;
            fuse2.ParticleSystemRender.DirectionStretch = 0.2f;

            fuse3.Initialize("Textures/fuse3", 100, new Vector2(0.5f, 0.5f), ParticleType.Point);
            fuse3.ParticleSystemRender.BlendType = ParticleBlendType.Additive;

            fuse4.Initialize("Textures/fuse4", 100, new Vector2(5.0f, 5.0f), ParticleType.Point);
            fuse4.ParticleSystemRender.BlendType = ParticleBlendType.Additive;

            fuse1.Settings = fuse1Settings;
            fuse2.Settings = fuse2Settings;
            fuse3.Settings = fuse3Settings;
            fuse4.Settings = fuse4Settings;

            particleSystems.Add(fuse1); 
            particleSystems.Add(fuse2);
            particleSystems.Add(fuse3);
            particleSystems.Add(fuse4);
        }

        public void Create(Entity owner, Vector3 position, Vector3 normal)
        {
            this.owner.Target = owner;
            // The colour passed here is replaced on the first Update while the owner exists.
            this.light = ComponentBase<LightManager>.Instance.CreateLight(position, new Color(1.0f, 1.0f, 7.0f), 15.0f);

            base.Create(position, normal);
        }

        public override void Synchronize()
        {
            if (owner.Target == null)
            {
                foreach (ParticleSystem particleSystem in particleSystems)
                {
                    particleSystem.StopEmitting();
                }
            }

            base.Synchronize();
        }

        public override void Update(TimeSpan elapsedTime)
        {
            if (light != null)
            {
                if (owner.Target != null)
                {
                    light.Position = Vector3.Transform(localPosition, worldMatrix);

                    // Cosine of level time × 60 rad/s mapped from [-1, 1] to [0, 1], cycling about
                    // every 0.105 s; 0 gives LightColor1 and 1 gives LightColor2.
                    float fraction = (float)(Math.Cos(Game.Instance.LocalLevelTime.TotalSeconds * 60.0) + 1.0f) / 2.0f;
                    light.Color = Color.Lerp(LightColor1, LightColor2, fraction).ToVector3();
                }
                else
                {
                    // The light goes back to the manager and is cleared, which meets one of the
                    // conditions of HasExpired.
                    ComponentBase<LightManager>.Instance.ReleaseLight(light);
                    light = null;
                }
            }

        }

        public override void Draw(Camera camera)
        {
            // Particles draw with their own rasterizer state, and the default is set back
            // afterwards for later drawing.
            Game.Instance.GraphicsDevice.RasterizerState = Util.ParticleEffectRasterizerState;
            base.Draw(camera);
            Game.Instance.GraphicsDevice.RasterizerState = Util.DefaultRasterizerState;
        }

    }
}
