/*
 * A weapon with a one-round clip that sends a rocket toward the world surface under the owner's
 * aim. Fire plays the sound and spends ammo, and for non-remote owners it queues a ray query
 * against world detail. When the result arrives, FireCallback launches a rocket from the next of
 * four barrel locators. The launch speed is raised by part of the owner's velocity along the
 * flight direction.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace Sollevia
{
    /// <summary>
    /// Fires rockets at the surface the player is aiming at.
    /// </summary>
    public class RocketLauncher : Weapon
    {
        public RocketLauncher()
        {
            // The delegate is stored once so every queued query receives the same instance.
            fireCallback = FireCallback;
            modelName = "Weapons/rocket_launcher";
            coolDownTime = TimeSpan.FromSeconds(0.5);
            reloadTime = TimeSpan.FromSeconds(0.8);
            maxAmmoInClip = 1;
            maxSpareAmmo = 10;
            reloadSoundCue = "Rocket Launcher Load";
        }
        
        public override void Create()
        {
            base.Create();
            ammoInClip = 1;
            spareAmmo = 5;
        }

        public override void Fire()
        {
            Player owner = Owner;
            SoundManager.Instance.Play3DCue("Rocket Launcher Fire", owner);
            DecreaseAmmo();

            if (owner.PlayerType != PlayerType.Remote)
            {
                // The ray has infinite length, so the target is the first world-detail surface
                // along the aim.
                Ray ray = owner.EyeAimRay;
                CollisionFilter filter = new CollisionFilter(PhysicsLayerFlags.WorldDetail);
                PhysicsManager.Instance.QueueRayIntersectionQuery(ray, float.PositiveInfinity, filter,
                    0, fireCallback);
            }
        }

        public override void Initialize()
        {
            base.Initialize();

            rocketBarrelLocators = new Vector3[4];
            for (int i = 0; i < 4; i++)
                rocketBarrelLocators[i] = model.Locators["RocketBarrel" + (i + 1)].Translation;
        }

        public override void ReleaseEntity()
        {
            EntityManager.Instance.ReleaseRocketLauncher(this);
        }

        private OutputCallback<RayIntersectResult> fireCallback;
        private Vector3[] rocketBarrelLocators;
        private int barrelNumber = 0;

        private void FireCallback(RayIntersectResult result)
        {
            // The query completes after Fire returns, and the weapon may have lost its owner by
            // then.
            if (Owner == null)  // owner released this weapon already
                return;

            Player owner = Owner;
            Vector3 start = LocalToGlobalPosition(rocketBarrelLocators[barrelNumber]);
            Vector3 target = result.GetHitPos();
            Vector3 normal = result.hitNormal;

            // Project the player's velocity onto the rocket direction to determine
            // initial velocity.
            Vector3 rocketDir = target - start;
            rocketDir.Normalize();
            // Adds three quarters of the owner's speed along the rocket's direction and never
            // subtracts. A velocity of (10,0,0) firing along +X adds 7.5, while moving backwards
            // adds 0.
            float playerSpeed = Math.Max(0.75f * Vector3.Dot(owner.Velocity, rocketDir), 0.0f);

            EntityManager.Instance.CreateRocket(owner, start, target, normal,
                RocketProjectile.RocketSpeed + playerSpeed);

            // Cycles through barrels 0 to 3 so that successive rockets leave different tubes.
            barrelNumber++;
            if (barrelNumber >= 4)
                barrelNumber = 0;
        }
    }
}
