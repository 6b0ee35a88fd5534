/*
 * Fires a ten-pellet blast as separate physics ray queries and turns their results into effects
 * and one damage call per player. Fire queues one query per pellet, each with a random spread
 * around the aim ray, and uses one round. FireCallback draws a tracer for each result and adds
 * blood or a bullet hole. It also sums 7 damage per unblocked hit on a living player. When the
 * tenth result arrives, each hit player gets one OnDamage with the summed total and the counters
 * reset.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public class Shotgun : Weapon
    {
        const int bulletsPerShotgunBlast = 10;
        OutputCallback<RayIntersectResult> fireCallback;
        MuzzleFlash muzzleFlash;

        int shotgunBulletCount = 0; // Number of bullets fired in one shotgun blast
        // Used to track damage done, until we can cause a single impulse for all the bullets
        Dictionary<Player, int> shotgunDamageCount = new Dictionary<Player, int>();

        public Shotgun()
        {
            // The delegate is stored once and reused for every queued query.
            fireCallback = FireCallback;
            modelName = "Weapons/shotgun";
            sideOffset = 1.8f;
            coolDownTime = System.TimeSpan.FromSeconds(1.2);
            reloadTime = System.TimeSpan.FromSeconds(3600);
            maxAmmoInClip = 8;
            maxSpareAmmo = 8;
        }

        public override void Create()
        {
            base.Create();
            ammoInClip = 8;
            spareAmmo = 0;
        }

        public override void Fire()
        {
            Player player = Owner;
            SoundManager.Instance.Play3DCue("Shotgun Fire", player);

            muzzleFlash.AddFlash(Vector3.Right * 0.2f);
            muzzleFlash.AddFlash(Vector3.Left * 0.2f);

            Ray ray = player.EyeAimRay;

            CollisionFilter collisionFilter = new CollisionFilter();
            // Rays test only world detail and living characters, and skip the owner's own physics
            // group when the owner has a character controller.
            collisionFilter.LayerFlags = PhysicsLayerFlags.WorldDetail |
                PhysicsLayerFlags.CharacterAlive;
            CharacterControllerComponent ownerController =
                    Owner.GetComponent<CharacterControllerComponent>();
            if (ownerController != null)
                collisionFilter.ExcludedSystemGroup = ownerController.RigidBody.SystemGroup;
            
            // The aim direction is saved because ray.Direction is overwritten for each pellet, so
            // every pellet deviates from the original aim, not from the previous pellet.
            Vector3 origDirection = ray.Direction;
            for(int i = 0; i < bulletsPerShotgunBlast; ++i) {
                ray.Direction = Util.RandomDeviantVolume(origDirection, 0.2f);
                PhysicsManager.Instance.QueueRayIntersectionQuery(ray,
                                                          float.PositiveInfinity,
                                                          collisionFilter,
                                                          0,
                                                          fireCallback);
            }


            DecreaseAmmo();
        }

        public override void OnEntityAdded()
        {
            base.OnEntityAdded();
            muzzleFlash = ParticleManager.Instance.CreateMuzzleFlashShotgun(this);
        }

        public override void Update(System.TimeSpan elapsedTime)
        {
            base.Update(elapsedTime);

            Player owner = Owner;
            if (owner != null)
            {
                // The muzzle flash sits at the weapon tip locator, carried from weapon space into
                // world space by the weapon's world matrix.
                Matrix muzzleTransform = Matrix.CreateTranslation(weaponTipLocator) * WorldMatrix;

                muzzleFlash.SetWorldMatrix(muzzleTransform);
            }
        }

        void FireCallback(RayIntersectResult result)
        {
            if (Owner == null) { return; }
            Vector3 hitPos = result.GetHitPos();

            Vector3 normal = result.hitNormal;

            ParticleManager.Instance.CreateTracer(LocalToGlobalPosition(weaponTipLocator), hitPos, 0.1f);

            if (result.hitBody != null && result.hitBody.PhysicsLayer == PhysicsLayer.CharacterAlive)
            {
                Player player = (Player)result.hitBody.Entity;
                if (!player.TryBlock(result.input.ray.Direction, Sollevia.WeaponType.Shotgun))
                {
                    ParticleManager.Instance.CreateBloodSplat(hitPos, normal, 7);
                    DecalManager.Instance.CreateSmallBloodSplat(hitPos, 1, 20.0f, 0.0f,
                        result.input.ray.Direction);
                    // Damage is only collected here: three pellets hitting one player add up to 21
                    // and are applied once when the blast completes.
                    if (player.Alive)
                    {
                        if (shotgunDamageCount.ContainsKey(player))
                            shotgunDamageCount[player] += 7;
                        else
                            shotgunDamageCount[player] = 7;
                    }
                }
            }
            else
            {
                DecalManager.Instance.CreateBulletHole(hitPos, normal);
                ParticleManager.Instance.CreateImpactSmoke(hitPos, normal);
            }

            shotgunBulletCount++;

            // Completion is counted per callback, assuming each of the ten queued queries reports
            // back once. The damage direction used is that of the pellet whose result arrived
            // last.
            if (shotgunBulletCount == bulletsPerShotgunBlast)
            {
                foreach (KeyValuePair<Player, int> keyValue in shotgunDamageCount)
                {
                    GameMode.Instance.OnDamage(keyValue.Key, Owner, keyValue.Value,
                        DamageType.Shotgun, result.input.ray.Direction);
                }
                shotgunBulletCount = 0;
                shotgunDamageCount.Clear();
            }
        }

        public void InsertShell()
        {
            // Adds one shell from spare ammo: 7 in the clip with 2 spare becomes 8 and 1. A full
            // clip or no spare ammo leaves both unchanged.
            if (spareAmmo > 0  && ammoInClip < maxAmmoInClip)
            {
                ++ammoInClip;
                --spareAmmo;
            }
        }

        public override void ReloadComplete()
        {
        }

        public override void ReleaseEntity() 
        { 
            EntityManager.Instance.ReleaseShotgun(this); 
        }
    }
}
