/*
 * A particle effect made of two additive point systems, a ring and a glow, that follows an entity.
 * Create stores the entity and starts the effect at the origin pointing up. Update copies the
 * entity's world matrix, so that matrix decides the effect's placement. The effect counts as
 * expired once the reference no longer returns an entity.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class ShockBallEffect : BaseEffect
    {
        /// <summary>
        /// Static, so one configuration serves every shock ball.
        /// </summary>
        public static ParticleSettings ringSettings = new ParticleSettings();
        public static ParticleSettings glowSettings = new ParticleSettings();

        private EntityReference<Entity> followEntity = new EntityReference<Entity>();
        public Entity FollowEntity { get { return followEntity.Target; } set { followEntity.Target = value; } }

        public override bool HasExpired { get { return followEntity.Target == null; } }

        public override void Initialize()
        {
            ParticleSystem particleSystem1 = new ParticleSystem();
            ParticleSystem particleSystem2 = new ParticleSystem();
            particleSystem1.Initialize("Textures/ring", 5, new Vector2(2.3f, 2.3f), ParticleType.Point);
            particleSystem1.ParticleSystemRender.BlendType = ParticleBlendType.Additive;
            particleSystem1.Settings = ringSettings;
            particleSystem2.Initialize("Textures/shock_glow", 5, new Vector2(6f, 6f), ParticleType.Point);
            particleSystem2.ParticleSystemRender.BlendType = ParticleBlendType.Additive;
            particleSystem2.Settings = glowSettings;
            particleSystems.Add(particleSystem1);
            particleSystems.Add(particleSystem2);
        }

        public void Create(Entity followEntity)
        {
            this.followEntity.Target = followEntity;
            // A zero position and an up direction are enough because Update's world matrix
            // supplies the placement.
            Create(Vector3.Zero, Vector3.Up);
        }

        public override void Update(TimeSpan elapsedTime)
        {
            Entity followEntity = this.followEntity.Target;
            if (followEntity != null)
            {
                SetWorldMatrix(followEntity.WorldMatrix);
            }
        }
    }
}
