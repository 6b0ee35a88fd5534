/*
 * A thrown banana cocktail with a burning fuse, a timer and optional explosion on contact. The
 * static constructor reads five fuse locators from the model once and derives a tangent at each
 * one. GetFusePosition turns a fraction of the countdown into a point and direction on the Hermite
 * spline through those points. Create either adopts an existing fuse effect and sound or makes new
 * ones. Update and the portal handlers keep the effect on the fuse or detach it. OnExplode spawns
 * the effects and queues a blast query whose callback applies damage.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Sollevia
{
    /// <summary>
    /// Banana cocktail projectile affected by gravity that explodes after a set amount of
    /// time or on contact on a surface.
    /// </summary>
    public class BananaProjectile : Projectile
    {
        public BananaProjectile()
        {
            modelName = "Weapons/banana_cocktail";
            blastRadius = 20.0f;
            damageType = DamageType.BananaCocktail;
            maxDamage = 200.0f;
            bounceCueName = "Banana Land";

            // The constructor sets this interval; Create later overrides the remaining time per
            // throw.
            explosionCountdown.TimerInterval = BananaCocktail.FuseTime;
        }

        static BananaProjectile()
        {
            // Filled once for the type and shared by every instance; the five locators give a
            // four-segment spline.
            fusePoints = new List<Vector3>();
            SolleviaModel model = Game.Instance.Content.Load<SolleviaModel>("Weapons/banana_cocktail");
            fusePoints.Add(model.Locators["Fuse1"].Translation);
            fusePoints.Add(model.Locators["Fuse2"].Translation);
            fusePoints.Add(model.Locators["Fuse3"].Translation);
            fusePoints.Add(model.Locators["Fuse4"].Translation);
            fusePoints.Add(model.Locators["Fuse5"].Translation);
            
            ComputeFuseTangents();
        }

        public override void Initialize()
        {
            base.Initialize();
            
            RigidBody body = GetComponent<RigidBodyComponent>().RigidBody;
            body.Restitution = 0.2f;
            // The collision shape is a capsule between the centres of the model's P1 and P4 rigid
            // bodies.
            body.AddShape(new CollisionCapsule(model.RigidBodies["P1"].Center,
                model.RigidBodies["P4"].Center,
                1.0f));
        }

        public void Create(Player owner, Vector3 pos, Quaternion rotation, Vector3 velocity,
            Vector3 angularVelocity, TimeSpan explosionTime, FuseEffect fuseEffect, Cue fuseSound, 
            bool explodeOnContact)
        {
            this.owner = owner;

            explosionCountdown.PlayOnce();
            // The countdown is started first and then given the caller's remaining time, so a
            // throw can begin with less than the full fuse.
            explosionCountdown.TimeLeft = explosionTime;
            explodeFreeTime.PlayOnce();

            // A null effect or sound means a fresh one is made; a passed one is reused and
            // re-owned so it follows this projectile.
            if (fuseEffect == null)
            {
                Vector3 fusePos, tangent;
                GetFusePosition(explosionCountdown.TimeLeftFraction, out fusePos, out tangent);
                this.fuseEffect = ParticleManager.Instance.CreateFuseEffect(this, fusePos, tangent);
            }
            else
            {
                this.fuseEffect = fuseEffect;
                fuseEffect.Owner = this;
            }

            if (fuseSound == null)
                this.fuseSound = SoundManager.Instance.Play3DCue("Banana Fuse", this, true);
            else
            {
                this.fuseSound = fuseSound;
                SoundManager.Instance.UpdateCueOwner(fuseSound, this);
            }


            this.explodeOnContact = explodeOnContact;
            hasExploded = false;

            Position = pos;
            Rotation = rotation;
            Velocity = velocity;
            AngularVelocity = angularVelocity;

            // Called only after position, velocity and ownership are set.
            OnEntityCreate();
        }

        public override void Update(TimeSpan elapsedTime)
        {
            // The effect is null while inside a portal, so it is only posed when attached.
            if (fuseEffect != null)
            {
                fuseEffect.SetWorldMatrix(WorldMatrix);

                Vector3 pos, tangent;
                GetFusePosition(explosionCountdown.TimeLeftFraction, out pos, out tangent);
                fuseEffect.SetPose(pos, tangent);
            }

            base.Update(elapsedTime);
        }

        protected override void OnEnterPortal(Portal portal)
        {
            base.OnEnterPortal(portal);

            // The effect is detached and forgotten so Update stops posing it; OnExitPortal builds
            // a new one at the current fuse point.
            fuseSound.Pause();
            fuseEffect.Owner = null;
            fuseEffect = null;
        }

        protected override void OnExitPortal(Portal portal)
        {
            base.OnExitPortal(portal);
            
            fuseSound.Resume();

            Vector3 pos, tangent;
            GetFusePosition(explosionCountdown.TimeLeftFraction, out pos, out tangent);
            fuseEffect = ParticleManager.Instance.CreateFuseEffect(this, pos, tangent);
        }

        protected override void OnExplode(Vector3 hitNormal)
        {
            // The explosion centre is moved 2 units along the surface normal. A zero normal, which
            // means no surface was hit, leaves it at WorldCentre and skips the decal.
            Vector3 center = WorldCentre + 2 * hitNormal;

            SoundManager.Instance.Play3DCue("Banana Explosion", center);
            ParticleManager.Instance.CreateBananaExplosion(center);

            if (hitNormal != Vector3.Zero)
                DecalManager.Instance.CreateBananaMark(Position, hitNormal);

            // Perform blast query to find actors to apply damage to.
            PhysicsManager.Instance.QueueExplosionQuery(center, blastRadius, new CollisionFilter(
                PhysicsLayerFlags.CharacterAlive), explosionCallback);

            LightManager.Instance.CreateFadingLight(center, FuseEffect.LightColor2, 30.0f,
                TimeSpan.FromSeconds(1));
        }

        protected override void ExplosionCallback(ExplosionResult result)
        {
            ApplyExplosionDamage(result);
        }

        #region Spline Helper Methods

        /// <summary>
        /// Interior tangents are half the span between the neighbouring points, and the two end
        /// tangents are one-sided differences. This needs at least two points.
        /// </summary>
        private static void ComputeFuseTangents()
        {
            int pointCount = fusePoints.Count;
            fuseTangents = new Vector3[pointCount];

            for (int i = 1; i < pointCount - 1; i++)
                fuseTangents[i] = (fusePoints[i + 1] - fusePoints[i - 1]) / 2.0f;

            fuseTangents[0] = fusePoints[1] - fusePoints[0];
            fuseTangents[pointCount - 1] = fusePoints[pointCount - 1] - fusePoints[pointCount - 2];
        }

        /// <summary>
        /// Scales u by the segment count, picks the segment and keeps the fractional part as the
        /// local parameter. With five points, u = 0.6 gives 2.4, so segment 2 at t = 0.4. u = 1
        /// gives 4, which is clamped to segment 3 at t = 1, the last point. A negative u is clamped
        /// to segment 0.
        /// </summary>
        public static void GetFusePosition(float u, out Vector3 position, out Vector3 tangent)
        {
            u *= (fusePoints.Count - 1);
            int i = (int)u;

            if (i >= fusePoints.Count - 1)
                i = fusePoints.Count - 2;

            if (i < 0)
                i = 0;

            u -= i;

            position = GetCubicHermiteSplinePosition(fusePoints[i], fusePoints[i + 1],
                fuseTangents[i], fuseTangents[i + 1], u);
            tangent = GetCubicHermiteSplineTangent(fusePoints[i], fusePoints[i + 1],
                fuseTangents[i], fuseTangents[i + 1], u);

            tangent.Normalize();
        }

        // Math from: http://en.wikipedia.org/wiki/Cubic_Hermite_spline#Unit_interval_.280.2C_1.29
        private static Vector3 GetCubicHermiteSplinePosition(Vector3 p0, Vector3 p1, Vector3 m0,
            Vector3 m1, float t)
        {
            // Hermite basis: at t = 0 this returns p0 and at t = 1 it returns p1, with m0 and m1
            // shaping the curve between them.
            float t2 = t * t;
            float t3 = t * t * t;

            Vector3 position = (2.0f * t3 - 3.0f * t2 + 1.0f) * p0;
            position += (t3 - 2.0f * t2 + t) * m0;
            position += (-2.0f * t3 + 3.0f * t2) * p1;
            position += (t3 - t2) * m1;

            return position;
        }

        private static Vector3 GetCubicHermiteSplineTangent(Vector3 p0, Vector3 p1, Vector3 m0,
            Vector3 m1, float t)
        {
            float t2 = t * t;

            // Each coefficient is the derivative of the matching basis term in the position
            // method, so this is the curve's direction at t. GetFusePosition normalizes the
            // result.
            Vector3 tangent = (6.0f * t2 - 6.0f * t) * p0;
            tangent += (3.0f * t2 - 4.0f * t + 1.0f) * m0;
            tangent += (-6.0f * t2 + 6.0f * t) * p1;
            tangent += (3.0f * t2 - 2.0f * t) * m1;

            return tangent;
        }

        #endregion

        private static List<Vector3> fusePoints;
        /// <summary>
        /// Holds one tangent for each fuse point, at the same index.
        /// </summary>
        private static Vector3[] fuseTangents;
        private FuseEffect fuseEffect;
        private Cue fuseSound;
    }
}
