using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Represents a single shock projectile.
    /// </summary>
    /// <remarks>It has two modes of firing: shooting normally, shooting to do a combo.</remarks>
    public class ShockProjectile : Projectile
    {
        /// <summary>
        /// Creates a new ShockProjectile.
        /// </summary>
        public ShockProjectile()
        {
            modelName = "Weapons/shock_ball";
            // The ball flies toward a fixed target point instead of only exploding on contact.
            explodeAtTarget = true;
        }

        /// <seealso cref="Entity.Initialize" />
        public override void Initialize()
        {
            base.Initialize();

            // Set up collision properties
            RigidBody rigidBody = this.GetComponent<RigidBodyComponent>().RigidBody;
            // This sphere only touches things without colliding with level geometry or falling
            // under gravity, and the ball reaches walls only through its stored target position.
            rigidBody.AddShape(new CollisionSphere(Vector3.Zero, ShockRadius));
            rigidBody.CollideWithGeometry = false;
            rigidBody.ApplyGravity = false;

            // Set up attributes
            blastRadius = 20;
            damageType = DamageType.ShockCombo;
            maxDamage = 200;
        }

        /// <summary>
        /// Initializes a shock ball with its properties. This method should be called right after you change any
        /// initialize-only properties, such as the model name.
        /// </summary>
        public void Create(Player owner, Vector3 startPos, Vector3 targetPos, Vector3 targetNormal, float speed)
        {
            this.owner = owner;

            Vector3 dir = startPos - targetPos;
            Util.SafeNormalize(ref dir);

            Position = startPos;
            // The target is pulled back along the incoming path by the ball's radius, so the ball
            // stops with its surface, not its centre, at the hit point. For example, a target 10
            // units away gives a stopping point 8.5 units along the path.
            targetPosition = targetPos + dir * ShockRadius;
            this.targetNormal = targetNormal;
            hasExploded = false;

            Vector3 direction = targetPos - startPos;
            // Normalize on a zero vector gives NaN, so startPos must differ from targetPos. Only
            // the earlier direction goes through SafeNormalize.
            direction.Normalize();
            Velocity = direction * speed;
            Rotation = Util.GetRotationTo(Vector3.UnitY, direction);

            shockBallEffect = ComponentBase<ParticleManager>.Instance.CreateShockBallEffect(this);

            // We haven't exploded with the shock rifle yet
            hitByShockRifle = false;

            ComponentBase<LightManager>.Instance.AttachLight(this, LightColor, LightRange);

            OnEntityCreate();
        }

        /// <summary>
        /// Forces a shock explosion - when this happens, the projectile will do significantly more damage,
        /// have a random rotation, explode when it touches a person, etc.
        /// </summary>
        public void ShockExplode()
        {
            hitByShockRifle = true;
            // A zero hit normal tells OnExplode that the ball hit no surface, and that path leaves
            // no decal.
            Explode(Vector3.Zero);
        }

        /// <seealso cref="Projectile.OnHitPlayer">
        protected override void OnHitPlayer(Player player, ContactInfo contactInfo)
        {
            Vector3 dir = player.Position - Position;
            dir.Normalize();

            int damage = 35;

            ComponentBase<ParticleManager>.Instance.CreateBloodSplat(contactInfo.ContactPos, contactInfo.Normal, damage);
            ComponentBase<GameMode>.Instance.OnDamage(player, Owner, damage, DamageType.ShockBall, dir);

            base.OnHitPlayer(player, contactInfo);
        }

        /// <seealso cref="Projectile.OnEnterPortal">
        protected override void OnEnterPortal(Portal portal)
        {
            base.OnEnterPortal(portal);

            // Detaching before the reference is cleared leaves the old particle effect at the
            // portal entrance instead of following the ball through it, and a new effect is made
            // on exit.
            shockBallEffect.FollowEntity = null;
            shockBallEffect = null;
        }

        /// <seealso cref="Projectile.OnExitPortal">
        protected override void OnExitPortal(Portal portal)
        {
            base.OnExitPortal(portal);

            shockBallEffect = ComponentBase<ParticleManager>.Instance.CreateShockBallEffect(this);
        }

        /// <seealso cref="Projectile.OnExplode">
        protected override void OnExplode(Vector3 hitNormal)
        {
            // Only a combo explosion does area damage, through the queued explosion query. A
            // normal wall hit only adds a sound, a decal and a light.
            if (hitByShockRifle)
            {
                ComponentBase<SoundManager>.Instance.Play3DCue("Shock Ball Explode", Position);
                ComponentBase<ParticleManager>.Instance.CreateShockExplosion(Position);

                // Queue an explosion query
                ComponentBase<PhysicsManager>.Instance.QueueExplosionQuery(Position, blastRadius,
                    new CollisionFilter(PhysicsLayerFlags.CharacterAlive), explosionCallback);

                // The combo light uses double the range and four times the fade time of a normal
                // hit.
                ComponentBase<LightManager>.Instance.CreateFadingLight(Position, LightColor, ShockExplodeLightRange,
                    LightExplodeFadeTime);
            }
            else
            {
                ComponentBase<SoundManager>.Instance.Play3DCue("Shock Ball Hit Wall", Position);
                if (hitNormal != Vector3.Zero)
                    ComponentBase<DecalManager>.Instance.CreateShockBallMark(Position, hitNormal);

                ComponentBase<LightManager>.Instance.CreateFadingLight(Position, LightColor, LightRange,
                    LightFadeTime);
            }
        }

        /// <seealso cref="Entity.Draw" />
        public override void Draw(Camera camera)
        {
            // Set up blend state for alpha blending
            Game.Instance.GraphicsDevice.BlendState = BlendState.NonPremultiplied;
            // The ball is drawn see-through: it reads depth but does not write it, so objects
            // behind it are still drawn. The device state is put back afterwards so later draws
            // are not affected.
            Game.Instance.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            Game.Instance.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;

            for (int i = 0; i < model.ModelParts.Count; ++i)
            {
                SolleviaModel.ModelPart part = model.ModelParts[i];
                Effect effect = part.Effect;

                // Assign the parameters for this effect
                effect.Parameters[ShockBallParams.Time].SetValue((float)Game.Instance.LocalLevelTime.TotalSeconds);
                effect.Parameters[ShockBallParams.World].SetValue(WorldMatrix);
                effect.Parameters[ShockBallParams.View].SetValue(camera.ViewMatrix);
                effect.Parameters[ShockBallParams.Projection].SetValue(camera.ProjectionMatrix);

                model.DrawPart(i);
            }

            // Revert blend state
            Game.Instance.GraphicsDevice.BlendState = Util.DefaultBlendState;
            Game.Instance.GraphicsDevice.DepthStencilState = Util.DefaultDepthStencilState;
            Game.Instance.GraphicsDevice.SamplerStates[0] = Util.DefaultSamplerState;
        }

        /// <seealso cref="Entity.DrawNormalDepth" />
        public override void DrawNormalDepth(Camera camera)
        {
            for (int i = 0; i < model.ModelParts.Count; ++i)
            {
                SolleviaModel.ModelPart part = model.ModelParts[i];
                Effect effect = part.Effect;

                EffectTechnique originalTechnique = effect.CurrentTechnique;
                // The original technique is restored after each part because the Effect object is
                // shared with the normal Draw pass.
                effect.CurrentTechnique = effect.Techniques[part.NormalDepthTechniqueName];

                // Assign the parameters for this effect
                effect.Parameters[ShockBallParams.World].SetValue(WorldMatrix);
                effect.Parameters[ShockBallParams.View].SetValue(camera.ViewMatrix);
                effect.Parameters[ShockBallParams.Projection].SetValue(camera.ProjectionMatrix);

                model.DrawPart(i);

                effect.CurrentTechnique = originalTechnique;
            }
        }

        /// <seealso cref="Entity.DrawShadowOccluder" />
        public override void DrawShadowOccluder(Camera camera, Matrix lightViewProjection)
        {
        }

        /// <summary>
        /// Gets whether or not the projectile was hit with a shock rifle shot.
        /// </summary>
        public bool HitByShockRifle
        {
            get { return hitByShockRifle; }
        }

        /// <seealso cref="Projectile.ExplosionCallback" />
        protected override void ExplosionCallback(ExplosionResult result)
        {
            ApplyExplosionDamage(result);
        }

        public const float ShockSpeed = 30;             // Speed of shock ball
        private const float ShockRadius = 1.5f;         // Radius of the shock ball
        private const float LightRange = 15;            // Range of the shock ball light
        private const float ShockExplodeLightRange = 30; // Range of the shock ball shocked light

        private static readonly Color LightColor = new Color(0.25f, 0.8f, 1.0f);
        private static readonly TimeSpan LightFadeTime = TimeSpan.FromSeconds(0.2f);
        private static readonly TimeSpan LightExplodeFadeTime = TimeSpan.FromSeconds(0.8f);

        private bool hitByShockRifle;                   // Whether or not the projectile should shock explode
        private ShockBallEffect shockBallEffect;        // Effect attached to the shock ball
    }
}
