/*
 * Implements a machine gun that can be used as one gun or as a pair, and fires hitscan shots
 * through queued physics ray queries. Fire picks a barrel, shows its muzzle flash, queues a ray
 * from the owner's eye and spends a round. FireCallback later draws the tracer and then applies
 * blood and damage, or leaves a bullet hole. Update runs after the base class has placed the gun
 * at the right wrist: it tilts the gun toward the aim point and, in dual mode, builds the left
 * gun's transform from the left wrist. The draw methods render model part 0 with the right
 * transform, and other parts with the left transform only while dual wielding.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class MachineGun : Weapon
    {
        /// <summary>
        /// Holds FireCallback as a delegate created once in the constructor, so every shot passes
        /// the same instance to the physics query.
        /// </summary>
        OutputCallback<RayIntersectResult> fireCallback;
        MuzzleFlash muzzleFlash;
        /// <summary>
        /// Second flash effect, placed at the left gun's tip and triggered only on left-barrel
        /// shots.
        /// </summary>
        MuzzleFlash leftMuzzleFlash;

        // Used when dual wielding
        Matrix leftWeaponTransform;
        /// <summary>
        /// Full locator matrix from the model, unlike the base weaponTipLocator, which keeps only a
        /// translation. It is combined with leftWeaponTransform for both the left flash and the
        /// tracer start.
        /// </summary>
        Matrix leftWeaponTipLocator;

        bool dualWield;
        /// <summary>
        /// Records which barrel the latest shot came from: Fire sets it and FireCallback reads it
        /// to choose where the tracer starts.
        /// </summary>
        bool fireLeftWeapon;

        /// <summary>
        /// Smoothed tilt angle in radians from the previous frame, carried between calls of
        /// GetAngleOffsetMatrix.
        /// </summary>
        float prevAngleOffset = 0f;

        /// <summary>
        /// Switching mode replaces the reload time, fire interval, clip and spare capacities,
        /// reload sound and side offset. The current ammo counts are left as they are.
        /// </summary>
        public bool DualWield
        {
            get { return dualWield; }
            set
            {
                dualWield = value;
                if (dualWield == true)
                {
                    reloadTime = TimeSpan.FromSeconds(2.2);
                    coolDownTime = TimeSpan.FromSeconds(0.075);
                    maxAmmoInClip = 60;
                    maxSpareAmmo = 120;
                    reloadSoundCue = "Machine Gun Reload2";
                    // Side offset is zero in dual mode; the single-gun value is 1.8.
                    sideOffset = 0f;
                }
                else
                {
                    reloadTime = TimeSpan.FromSeconds(1.5);
                    coolDownTime = TimeSpan.FromSeconds(0.1);
                    maxAmmoInClip = 30;
                    maxSpareAmmo = 60;
                    reloadSoundCue = "Machine Gun Reload";
                    sideOffset = 1.8f;
                }
            }
        }
        
        public MachineGun() : base()
        {
            fireCallback = FireCallback;

            modelName = "Weapons/mp5";
        }

        public override void Initialize()
        {
            base.Initialize();

            // Reads the left tip locator directly by key, so the model is expected to contain it,
            // unlike the base class's optional "WeaponTip" lookup.
            leftWeaponTipLocator = model.Locators["LeftWeaponTip"];
        }

        public override void Create()
        {
            // base.Create zeroes both ammo counts and stops the timers, so the starting 30 in the
            // clip and 30 spare must be set after it. Setting DualWield afterwards restores the
            // single-gun capacities and fire rate.
            base.Create();
            ammoInClip = 30;
            spareAmmo = 30;
            this.DualWield = false;
            fireLeftWeapon = false;
        }
             
        public override void Fire()
        {
            Player player = Owner;
            SoundManager.Instance.Play3DCue("Machine Gun Fire", player);

            // In dual mode the flag flips on every shot, so the barrels alternate right, left,
            // right. In single mode the right barrel is always used.
            if (dualWield == true)
                fireLeftWeapon = !fireLeftWeapon;
            else
                fireLeftWeapon = false;

            if (fireLeftWeapon == true)
                leftMuzzleFlash.AddFlash();
            else
                muzzleFlash.AddFlash();


            Ray ray = player.EyeAimRay;
            // Adds random spread to the aim direction before the query is queued.
            ray.Direction = Util.RandomDeviantVolume(ray.Direction, 0.05f);
            
            CollisionFilter filter = new CollisionFilter();
            filter.LayerFlags = PhysicsLayerFlags.WorldDetail |
                PhysicsLayerFlags.CharacterAlive;

            var controller = Owner.GetComponent<CharacterControllerComponent>();
            if (controller != null)
            {
                // Excludes the shooter's own rigid body group, so the ray does not hit the
                // character that fired it.
                filter.ExcludedSystemGroup = controller.RigidBody.SystemGroup;
            }

            // The hit arrives later through fireCallback, while the round is spent right away
            // below.
            PhysicsManager.Instance.QueueRayIntersectionQuery(
                ray, float.PositiveInfinity, filter, 0, fireCallback);

            DecreaseAmmo();
        }

        public override void OnEntityAdded()
        {
            base.OnEntityAdded();

            muzzleFlash = ParticleManager.Instance.CreateMuzzleFlashMachineGun(this);
            // Both flashes are created for every gun, so switching into dual mode needs no new
            // particle setup.
            leftMuzzleFlash = ParticleManager.Instance.CreateMuzzleFlashMachineGun(this);
        }
        
        public override void Update(TimeSpan elapsedTime)
        {
            base.Update(elapsedTime);

            Player player = Owner;
            if (player != null)
            {
                if (dualWield == true)
                {
                    // Angle the gun towards the target
                    Matrix angleOffsetMat = GetAngleOffsetMatrix(elapsedTime);
                    // Premultiplying applies the tilt in the gun's local space, on top of the
                    // wrist transform that the base update just set.
                    WorldMatrix = angleOffsetMat * WorldMatrix;

                    // Get the left weapon transform
                    leftWeaponTransform = player.GetComponent<
                        PlayerAnimationComponent>().WorldTransforms[
                        player.LeftWristBone];
                    // Applies the same tilt, plus the owner's world matrix, to the left wrist
                    // transform. This mirrors how the base class builds the right gun's transform.
                    leftWeaponTransform = angleOffsetMat * (leftWeaponTransform * 
                        player.WorldMatrix);

                    Matrix loc = Matrix.CreateTranslation(weaponTipLocator) * WorldMatrix;
                    Matrix lloc = leftWeaponTipLocator * leftWeaponTransform;

                    muzzleFlash.SetWorldMatrix(loc);
                    leftMuzzleFlash.SetWorldMatrix(lloc);
                }
                else
                {
                    // Single mode positions only the right flash; the left one keeps its last
                    // matrix and is not triggered.
                    Matrix loc = Matrix.CreateTranslation(weaponTipLocator) * WorldMatrix;
                    muzzleFlash.SetWorldMatrix(loc);
                }
            }
        }

        /// <summary>
        /// Replaces the base draw entirely, because the model holds both guns and each part needs
        /// its own world matrix along with the shadow map and light parameters.
        /// </summary>
        public override void Draw(Camera camera)
        {
            // Gun model modified for double weapons
            TransparencyState state = Util.SetTransparency(model,
                AlphaTransparency);

            if (state == TransparencyState.FullyTransparent)
                return;

            for (int i = 0; i < model.ModelParts.Count; i++)
            {
                var part = model.ModelParts[i];
                Effect effect = part.Effect;

                // Parts after the first are skipped unless dual wielding.
                if (SetPartParameters(i, effect.Parameters, camera) == false)
                    continue;

                effect.Parameters[ModelShaderParams.LightViewProj].
                    SetValue(ShadowManager.Instance.LightViewProjection);

                effect.Parameters[ModelShaderParams.ShadowMap].SetValue(
                    ShadowManager.Instance.ShadowMap);
                LightManager.Instance.SetEffectLightParameters(effect, WorldBoundingBox);
                model.DrawPart(i);
            }

            if (state == TransparencyState.Translucent)
            {
                // Restores the default blend state that SetTransparency changed for translucent
                // drawing.
                Game.Instance.GraphicsDevice.BlendState = Util.DefaultBlendState;
            }
        }

        public override void DrawNormalDepth(Camera camera)
        {
            TransparencyState state = Util.SetTransparency(model,
                AlphaTransparency);

            if (state == TransparencyState.FullyTransparent)
                return;

            for (int i = 0; i < model.ModelParts.Count; i++)
            {
                var part = model.ModelParts[i];
                Effect effect = part.Effect;

                if (SetPartParameters(i, effect.Parameters, camera) == false)
                    continue;

                EffectTechnique currentTech = effect.CurrentTechnique;
                // Swaps to the normal-depth technique only for this draw and restores the previous
                // one afterwards, so the regular draw pass keeps its technique.
                effect.CurrentTechnique = effect.Techniques["NormalDepth"];

                model.DrawPart(i);

                effect.CurrentTechnique = currentTech;
            }

            if (state == TransparencyState.Translucent)
            {
                Game.Instance.GraphicsDevice.BlendState = Util.DefaultBlendState;
            }
        }

        public override void DrawShadowOccluder(Camera camera,
            Matrix lightViewProjection)
        {
            // A gun at or below half opacity casts no shadow.
            if (AlphaTransparency <= 0.5f)
                return;

            for (int i = 0; i < model.ModelParts.Count; i++)
            {
                var part = model.ModelParts[i];
                Effect effect = part.Effect;

                if (SetPartParameters(i, effect.Parameters, camera) == false)
                    continue;

                EffectTechnique currentTech = effect.CurrentTechnique;
                effect.CurrentTechnique = effect.Techniques["CreateShadowMap"];
                effect.Parameters[ModelShaderParams.LightViewProj].
                    SetValue(lightViewProjection);

                model.DrawPart(i);

                effect.CurrentTechnique = currentTech;
            }
        }

        /// <summary>
        /// Sets world, view and projection for one model part and returns false when that part must
        /// not be drawn. Part 0 is the right gun; every other index is treated as the left gun and
        /// uses leftWeaponTransform.
        /// </summary>
        bool SetPartParameters(int partIndex, 
            EffectParameterCollection parameters, Camera camera)
        {
            if (partIndex == 0)
            {
                parameters[ModelShaderParams.World].SetValue(WorldMatrix);
            }
            else
            {
                if (dualWield == false)
                    return false;

                parameters[ModelShaderParams.World].
                    SetValue(leftWeaponTransform);
            }
            
            parameters[ModelShaderParams.View].SetValue(camera.ViewMatrix);
            parameters[ModelShaderParams.Projection].
                SetValue(camera.ProjectionMatrix);
            return true;
        }

        /// <summary>
        /// Builds a smoothed rotation about Z that tilts the gun toward whatever the owner's aim
        /// ray hit. The target angle is atan2(1.8, distance) plus 0.05. At a distance of 18 that is
        /// about 0.0997 + 0.05 = 0.1497 radians, and nearer targets give a steeper tilt.
        /// </summary>
        Matrix GetAngleOffsetMatrix(TimeSpan elapsedTime)
        {
            Player player = Owner;

            Vector3 diff = player.RayHitPosition - player.EyePosition;
            float rayHitDist = diff.Length();
            float angle = (float)Math.Atan2(1.8, rayHitDist);
            
            angle += 0.05f;

            // Avoid abrupt snaps
            float t = 1f;
            float elapsedSeconds = (float)elapsedTime.TotalSeconds;
            // A frame of 0.1 s or longer jumps straight to the target angle, while a shorter frame
            // moves only part of the way. For a 0.05 s frame t is 0.5, so a previous angle of 0.10
            // and a target of 0.15 give 0.125.
            if (elapsedSeconds < 0.1f)
            {
                t = elapsedSeconds / 0.1f;
            }

            angle = prevAngleOffset + t * (angle - prevAngleOffset);
            prevAngleOffset = angle;

            return Matrix.CreateRotationZ(-angle);
        }
        
        /// <summary>
        /// Runs when the queued ray query completes. It draws a tracer from the barrel chosen by
        /// the last Fire call to the hit point. It then either damages a live character or leaves a
        /// bullet hole and smoke on other geometry.
        /// </summary>
        void FireCallback(RayIntersectResult result)
        {
            // The gun may have lost its owner before the query completed.
            if (Owner == null)
                return;

            Vector3 position = result.GetHitPos();
            Vector3 normal = result.hitNormal;
            
            // Calculate tracer position
            Vector3 barrelPos;
            if (fireLeftWeapon == true)
            {
                barrelPos = Vector3.Transform(
                    leftWeaponTipLocator.Translation, leftWeaponTransform);
            }
            else
            {
                barrelPos = LocalToGlobalPosition(weaponTipLocator);
            }
            ParticleManager.Instance.CreateTracer(barrelPos, position, 0.25f);

            if (result.hitBody != null && 
                result.hitBody.PhysicsLayer == PhysicsLayer.CharacterAlive)
            {                
                // Bodies on the CharacterAlive layer are cast straight to Player here.
                Player hit = (Player)result.hitBody.Entity;

                // A blocked shot produces no blood and no damage.
                if (hit.TryBlock(result.input.ray.Direction, 
                    WeaponType.MachineGun) == false)
                {
                    // Each unblocked hit deals 5 damage, and the same value sets the amount of
                    // blood particles.
                    const int giveDamage = 5;

                    ParticleManager.Instance.CreateBloodSplat(position, 
                        normal, giveDamage);
                    DecalManager.Instance.CreateSmallBloodSplat(position,
                        1, 20f, 0f, result.input.ray.Direction);

                    GameMode.Instance.OnDamage(hit, Owner, 
                        giveDamage, DamageType.MachineGun, 
                        result.input.ray.Direction);
                }
            }
            else
            {
                DecalManager.Instance.CreateBulletHole(position, normal);
                ParticleManager.Instance.CreateImpactSmoke(position, normal);
            }
        }

        public override void ReleaseEntity()
        {
            // Hands this instance back to the entity manager. The base class calls this when the
            // gun is removed while it has no owner.
            EntityManager.Instance.ReleaseMachineGun(this);
        }

        public override void OnDropWeapon()
        {
            base.OnDropWeapon();
            // Dropping always reverts to single-gun stats, so whoever picks the gun up next starts
            // with one gun.
            this.DualWield = false;
        }
    }
}
