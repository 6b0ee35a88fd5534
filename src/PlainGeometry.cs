/*
 * Contains two entity types. PlainGeometry merges the models of a list of entities, each placed by
 * its own world matrix, into one model at initialisation, gives every part its own copy of the
 * model shader, and draws the parts with a black technique in the normal/depth pass. CocoFlash is
 * a one-shot throwable weapon: firing starts a short release countdown, and when it ends the
 * weapon spends its ammo, launches a projectile for local owners, and stays hidden until a reload
 * completes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public class PlainGeometry : Entity
    {
        /// <summary>
        /// Source entities whose models are merged; the list must be filled before Initialize,
        /// since only its contents at that moment are used.
        /// </summary>
        List<Entity> entities = new List<Entity>();

        public List<Entity> Entities
        {
            get { return entities; }
            set { entities = value; }
        }

        public override void Initialize()
        {
            List<Pair<SolleviaModel, Matrix>> sourceData = new List<Pair<SolleviaModel, Matrix>>();
            foreach (Entity entity in entities)
                sourceData.Add(new Pair<SolleviaModel, Matrix>(entity.Model, entity.WorldMatrix));

            // The combined model is created before base.Initialize, so the base class sees the
            // merged model.
            model = new SolleviaModel(sourceData, false);
            base.Initialize();

            // load the shaders
            foreach (var modelPart in model.ModelParts)
            {
                // Each part gets its own cloned effect, so setting the technique or parameters on
                // one part does not change the others.
                modelPart.Effect = Game.Instance.Content.Load<Effect>("Shaders/ModelShader").Clone();
                modelPart.Effect.CurrentTechnique = modelPart.Effect.Techniques["DrawWithShadowMap"];
            }
        }

        /// <summary>
        /// Each part is drawn with the "Black" technique, and the saved technique is put back
        /// afterwards so later passes still use the shadow-map technique; i tracks the part index
        /// that DrawPart expects.
        /// </summary>
        public override void DrawNormalDepth(Camera camera)
        {
            int i = 0;
            foreach (var modelPart in model.ModelParts)
            {
                var effect = modelPart.Effect;
                var tech = effect.CurrentTechnique;
                effect.CurrentTechnique = effect.Techniques["Black"];
                effect.Parameters[ModelShaderParams.World].SetValue(WorldMatrix);
                effect.Parameters[ModelShaderParams.View].SetValue(camera.ViewMatrix);
                effect.Parameters[ModelShaderParams.Projection].SetValue(camera.ProjectionMatrix);
                model.DrawPart(i++);
                effect.CurrentTechnique = tech;
            }
        }
    }

    public class CocoFlash : Weapon
    {
        bool hidden;
        bool explodeOnContact;
        /// <summary>
        /// Runs 0.44 seconds from a throw to the projectile's release; IsThrowing is true while it
        /// runs.
        /// </summary>
        GameTimer releaseCountdown = new GameTimer(TimeSpan.FromSeconds(0.44));

        public bool IsThrowing { get { return releaseCountdown.Enabled; } }

        public override bool CanAltFire { get { return ammoInClip > 0; } }
        public override bool CanSwitchWeapon { get { return !IsThrowing; } }
        /// <summary>
        /// The weapon cannot be dropped mid-throw or while hidden after a release.
        /// </summary>
        public override bool CanDropWeapon { get { return !IsThrowing && Visible; } }

        public CocoFlash()
        {
            this.modelName = "Weapons/coco_flash";
            this.coolDownTime = TimeSpan.FromSeconds(0.8);
            this.reloadTime = TimeSpan.FromSeconds(0.5f);
            this.maxAmmoInClip = 1;
            this.maxSpareAmmo = 1;
        }

        public override void Create()
        {
            base.Create();
            ammoInClip = 1;
            spareAmmo = 0;
        }

        public override void Fire()
        {
            SoundManager.Instance.Play3DCue("Banana Throw", Owner);
            releaseCountdown.PlayOnce();
            explodeOnContact = true;
        }

        /// <summary>
        /// Fire sets explodeOnContact to true, so it must run before this line clears it for the
        /// alternate throw.
        /// </summary>
        public override void AltFire()
        {
            Fire();
            explodeOnContact = false;
        }

        public override void Update(TimeSpan elapsedTime)
        {
            base.Update(elapsedTime);

            // When the countdown finishes during this update, the projectile is released.
            if (releaseCountdown.AddTime(elapsedTime))
                ReleaseCocoFlash();

            // Once released, the weapon is forced invisible on every update until ReloadComplete
            // clears the flag.
            if (hidden) Visible = false;
        }

        void ReleaseCocoFlash()
        {
            Player p = Owner;
            // Ammo is spent and the weapon hidden for every owner, but only a non-remote owner
            // spawns the projectile here.
            DecreaseAmmo();

            // throw only for players that are not remote
            if (p.PlayerType != PlayerType.Remote)
            {
                Vector3 throwDir = p.AimPosition - p.Position;
                float dist = throwDir.Length();
                // The aim direction is made unit length, then 1 is added to its Y to tilt the
                // throw upward. The speed is the aim distance plus 5, capped at 50: aiming 20
                // units away along X gives direction (1, 1, 0) and speed 25, so forward velocity
                // (25, 25, 0) plus a quarter of the owner's velocity.
                throwDir /= dist;
                throwDir.Y += 1;
                float throwSpeed = Math.Min(dist + 5, 50);
                Vector3 vForwards = throwSpeed * throwDir + 0.25f * p.Velocity;
                // Adds a sideways velocity at right angles to both the up axis and the owner's
                // velocity, twice the owner's speed in size.
                Vector3 vPerp = 2 * Vector3.Cross(Vector3.Up, p.Velocity);
                EntityManager.Instance.CreateCocoFlash(p, Position, Rotation, vForwards, vPerp, explodeOnContact);
            }
            
            hidden = true;
        }

        public override void ReloadComplete()
        {
            base.ReloadComplete();
            hidden = false;
        }

        public override void ReleaseEntity()
        {
            EntityManager.Instance.ReleaseCocoFlash(this);
        }
    }
}
