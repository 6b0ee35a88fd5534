/*
 * Shock rifle with a one-round clip. Primary fire queues two ray queries and resolves the hit once
 * both have answered; alt fire queues one query and launches a shock ball toward its result. The
 * primary queries share one callback, which counts arrivals in rayCount and stores the eye and gun
 * results in fields. ProcessRayHitResults then picks the hit to use, draws the beam, and applies
 * damage or explodes a projectile. Both callbacks do nothing once the weapon has no owner.
 */
namespace Sollevia
{
    // Using statements
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.Xna.Framework;

    public class ShockRifle : Weapon
    {
        private OutputCallback<RayIntersectResult> fireCallback;
        private OutputCallback<RayIntersectResult> altFireCallback;

        private int rayCount = 0;
        private RayIntersectResult gunRayResult;
        private RayIntersectResult eyeRayResult;

        public ShockRifle()
        {
            fireCallback = new OutputCallback<RayIntersectResult>(FireCallback);
            altFireCallback = new OutputCallback<RayIntersectResult>(AltFireCallback);
            modelName = "Weapons/shock_rifle";
            sideOffset = 3.1f;
            coolDownTime = TimeSpan.FromSeconds(0.9);
            altCoolDownTime = TimeSpan.FromSeconds(0.7);
            reloadTime = TimeSpan.FromSeconds(0.0);
            maxAmmoInClip = 1;
            maxSpareAmmo = 20;
        }

        public override bool CanAltFire
        {
            get
            {
                // Alt fire needs a loaded round, the same single round that primary fire uses.
                return ammoInClip > 0;
            }
        }

        public override void Create()
        {
            base.Create();
            ammoInClip = 1;
            spareAmmo = 10;
        }

        public override void Fire()
        {
            Player user = Owner;
            ComponentBase<SoundManager>.Instance.Play3DCue("Shock Rifle Fire", user);
            ComponentBase<SoundManager>.Instance.Play3DCue("Shock Rifle Reload", user);
            DecreaseAmmo();

            // get the hit entity
            CollisionFilter filter = new CollisionFilter();
            CharacterControllerComponent characterController = Owner.GetComponent<CharacterControllerComponent>();
            // The eye ray stops on world detail, projectiles and living characters, excluding the
            // shooter's own body group. The gun ray sees only projectiles, so it can only win when
            // a projectile sits nearer along the barrel line.
            filter.LayerFlags = PhysicsLayerFlags.WorldDetail | PhysicsLayerFlags.Projectile
                | PhysicsLayerFlags.CharacterAlive;
            if (characterController != null)
            {
                filter.ExcludedSystemGroup = characterController.RigidBody.SystemGroup;
            }

            CollisionFilter filter2 = new CollisionFilter();
            filter2.LayerFlags = PhysicsLayerFlags.Projectile;
            if (characterController != null)
            {
                filter2.ExcludedSystemGroup = characterController.RigidBody.SystemGroup;
            }

            Ray eyeRay = user.EyeAimRay;
            Vector3 weaponTipPosition = LocalToGlobalPosition(weaponTipLocator);
            // The gun ray runs from the barrel tip toward the point the player's aim ray hits.
            Ray gunRay = new Ray(weaponTipPosition, Vector3.Normalize(user.RayHitPosition - weaponTipPosition));

            // Order matters: FireCallback treats the first answer as the eye result and the second
            // as the gun result, which relies on the queries completing in the order queued.
            ComponentBase<PhysicsManager>.Instance.QueueRayIntersectionQuery(eyeRay, float.PositiveInfinity, filter, 0, this.fireCallback);
            ComponentBase<PhysicsManager>.Instance.QueueRayIntersectionQuery(gunRay, float.PositiveInfinity, filter2, 0, this.fireCallback);
        }

        private void ProcessRayHitResults()
        {
            RayIntersectResult result;
            // The gun result is used only if it hit and either the eye ray missed or the gun hit
            // is nearer, such as gun 5 against eye 12. Otherwise the eye result stands, even when
            // both missed.
            if ((gunRayResult.hitDist < eyeRayResult.hitDist && gunRayResult.hitDist.HasValue && eyeRayResult.hitDist.HasValue)
                || (!eyeRayResult.hitDist.HasValue && gunRayResult.hitDist.HasValue))
            {
                result = gunRayResult;
            }
            else
            {
                result = eyeRayResult;
            }

            Vector3 finalHitPos = result.GetHitPos();

            ComponentBase<ParticleManager>.Instance.CreateShockBeam(LocalToGlobalPosition(weaponTipLocator), finalHitPos);

            // The impact burst is shown only for a hit body that is neither a projectile nor a
            // player; misses and hits with no body show only the beam.
            bool skipImpactEffect = true;
            const int damage = 40;

            if (result.hitBody != null)
            {
                Entity entity = result.hitBody.Entity;
                if (entity is Projectile)
                {
                    Projectile projectile = (Projectile)entity;
                    // A shock projectile hit by the beam triggers its own shock explosion; other
                    // projectiles explode with a zero vector.
                    if (projectile is ShockProjectile)
                    {
                        ((ShockProjectile)projectile).ShockExplode();
                    }
                    else
                    {
                        projectile.Explode(Vector3.Zero);
                    }
                }
                else if (entity is Player)
                {
                    Player hitPlayer = (Player)entity;
                    // A blocked shot draws no blood and deals no damage. Otherwise blood always
                    // shows, but the 40 damage is reported only if the player is still alive.
                    if (!hitPlayer.TryBlock(result.input.ray.Direction, WeaponType.ShockRifle))
                    {
                        ComponentBase<ParticleManager>.Instance.CreateBloodSplat(finalHitPos, result.hitNormal, damage);

                        if (hitPlayer.Alive)
                        {
                            ComponentBase<GameMode>.Instance.OnDamage(hitPlayer, Owner, damage,
                                DamageType.ShockRifle, result.input.ray.Direction);
                        }
                    }
                }
                else
                {
                    skipImpactEffect = false;
                }
            }

            if (!skipImpactEffect)
            {
                ComponentBase<ParticleManager>.Instance.CreateShockImpact(finalHitPos, result.hitNormal);
            }
        }

        #region Alt Fire

        public override void AltFire()
        {
            Player user = Owner;
            ComponentBase<SoundManager>.Instance.Play3DCue("Shock Ball Fire", user);
            DecreaseAmmo();

            // Only non-remote users query for a target and spawn the ball; remote users just play
            // the sound and spend ammo.
            if (user.PlayerType != PlayerType.Remote)
            {
                Ray eyeRay = user.EyeAimRay;
                CollisionFilter collisionFilter = new CollisionFilter(PhysicsLayerFlags.WorldDetail);

                // single raycast
                ComponentBase<PhysicsManager>.Instance.QueueRayIntersectionQuery(eyeRay, float.PositiveInfinity,
                    collisionFilter, 0, this.altFireCallback);
            }
        }
        #endregion

        public override void ReleaseEntity()
        {
            ComponentBase<EntityManager>.Instance.ReleaseShockRifle(this);
        }

        private void FireCallback(RayIntersectResult result)
        {
            if (Owner != null)
            {
                // rayCount alternates between 1 and 0. The first arrival stores the eye result;
                // the second stores the gun result, resets the count and resolves the shot.
                rayCount++;

                if (rayCount == 1)
                {
                    eyeRayResult = result;
                }
                else
                {
                    gunRayResult = result;
                    rayCount = 0;
                    ProcessRayHitResults();
                }
            }
        }

        private void AltFireCallback(RayIntersectResult result)
        {
            if (Owner == null) return;

            Player user = Owner;
            Vector3 startPos = LocalToGlobalPosition(weaponTipLocator);
            Vector3 hitPos = result.GetHitPos(500.0f); // ensures the alt fire goes far, if no hit pos
            Vector3 hitNormal = result.hitNormal;
            Vector3 direction = hitPos - startPos;
            direction.Normalize();
            const float inheritedSpeedModifier = 0.75f;
            // Adds 0.75 of the shooter's speed along the firing direction, never negative; for
            // example, moving forward at 20 units/s adds 15, and moving backward adds 0.
            float inheritedSpeed = Math.Max(inheritedSpeedModifier * Vector3.Dot(user.Velocity, direction), 0);

            ComponentBase<EntityManager>.Instance.CreateShockBall(user, startPos, hitPos, hitNormal,
                ShockProjectile.ShockSpeed + inheritedSpeed);
        }
    }
}
