/*
 * Base class for every weapon entity, covering ammo bookkeeping, cooldown and reload data,
 * ownership, drawing with fade-out, and the life of a weapon left in the world. While a weapon is
 * owned, Update pins it to the owner's right wrist each frame. When it is dropped, the host casts
 * a ray down, and the hit sets a target pose that the drop timer interpolates toward. A trigger
 * sphere then lets a living player pick the weapon up again. A 15 second expire timer fades an
 * unowned weapon over its last second, after which the host removes it and notifies clients in a
 * network game.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public abstract class Weapon : Entity
    {
        /// <summary>
        /// Id value that the counter below does not hand out first, since the first id it gives is
        /// 1.
        /// </summary>
        public const ushort InvalidWeaponId = 0;
        
        #region Static
        static readonly TimeSpan FadeTime = TimeSpan.FromSeconds(1.0);
        
        /// <summary>
        /// Shared by all weapons; each constructed weapon increments it to get its local id.
        /// </summary>
        static ushort weaponIdCounter = 0;
        #endregion

        /// <summary>
        /// Tip position in model space, read from the optional "WeaponTip" locator; it stays zero
        /// when the model has none.
        /// </summary>
        protected Vector3 weaponTipLocator;
        
        // Weapons are rendered at a little angle - the extra space created
        // by this offset has to be accounted for in ballistics calculations.
        protected float sideOffset;

        protected TimeSpan coolDownTime;
        protected TimeSpan reloadTime;

        protected int ammoInClip;
        protected int maxAmmoInClip;
        protected int spareAmmo;
        protected int maxSpareAmmo;

        protected string reloadSoundCue;
        /// <summary>
        /// MaxValue marks that there is no separate alternate cooldown, so AltCoolDownTime falls
        /// back to coolDownTime.
        /// </summary>
        protected TimeSpan altCoolDownTime = TimeSpan.MaxValue;
            
        // The owner Entity
        EntityReference<Player> owner = new EntityReference<Player>();

        // Trigger for picking up weapon, if contacted.
        Trigger trigger;

        // Weapon automatically disappears when its expire timer elapes.
        GameTimer expireTimer = new GameTimer(TimeSpan.FromSeconds(15.0));

        // Drop timer allows the weapon to be smoothly dropped.
        GameTimer dropTimer;

        // Callback for the "DropWeapon" ray intersection test.
        OutputCallback<RayIntersectResult> dropWeaponCallback;
        
        // If the weapon has been dropped, these are the transforms
        // that the weapon will be interpolated between.
        Matrix initialDropPosition;
        Matrix targetDropPosition;

        ushort localWeaponId;
        uint uniqueWeaponId;

        /// <summary>
        /// Distance from the model origin down to the lowest point of its bounds. It is subtracted
        /// from the floor distance so that the model, not just its origin, rests on the ground.
        /// </summary>
        float floorDropOffset;

        protected string name;
        
        #region Hud Properties
        /// <summary>
        /// Ammo values the HUD string was last built from, used to detect changes.
        /// </summary>
        int prevAmmoInClip = 0;
        int prevSpareAmmo = 0;
        
        readonly StringBuilder hudAmmoString = new StringBuilder();
        #endregion
        
        WeaponType weaponType;
        
        public abstract void Fire();
        public abstract void ReleaseEntity();

        #region Properties

        public float SideOffset
        {
            get { return sideOffset; }
        }        
        public TimeSpan CoolDownTime
        {
            get { return coolDownTime; }
        }
        public TimeSpan AltCoolDownTime
        {
            get 
            { 
                if (altCoolDownTime == TimeSpan.MaxValue)
                    return coolDownTime;
                else
                    return altCoolDownTime; 
            }
        }
        public TimeSpan ReloadTime
        {
            get { return reloadTime; }
        }
        public bool CanFire
        {
            get { return (ammoInClip > 0); }
        }
        public virtual bool CanAltFire
        {
            get { return false; }
        }
        /// <summary>
        /// True only when spare rounds exist and the clip has room, so either a full clip or an
        /// empty reserve blocks reloading.
        /// </summary>
        public bool CanReload
        {
            get { return (spareAmmo > 0 && 
                ammoInClip < maxAmmoInClip); }
        }
        public bool NeedsReload
        {
            get { return (ammoInClip == 0); }
        }
        public virtual bool CanSwitchWeapon
        {
            get { return true; }
        }
        public bool Empty
        {
            get { return (ammoInClip == 0 && spareAmmo == 0); }
        }
        public string ReloadSoundCue
        {
            get { return reloadSoundCue; }
        }
        public int AmmoInClip
        {
            get { return ammoInClip; }
            set { ammoInClip = value; }
        }
        public int MaxAmmoInClip
        {
            get { return maxAmmoInClip; }
        }
        public int SpareAmmo
        {
            get { return spareAmmo; }
            set { spareAmmo = value; }
        }
        public int MaxSpareAmmo
        {
            get { return maxSpareAmmo; }
        }
        public string Name
        {
            get { return name; }
        }
        public int TotalAmmo
        {
            get { return (ammoInClip + spareAmmo); }
        }
        /// <summary>
        /// Share of total capacity still held. With 30 in the clip and 30 spare, out of 30 plus 60,
        /// this gives 60/90, about 0.67.
        /// </summary>
        public float TotalAmmoFraction
        {
            get
            {
                return (float)(spareAmmo + ammoInClip) / 
                    (float)(maxSpareAmmo + maxAmmoInClip);
            }
        }
        public virtual bool CanDropWeapon
        {
            get { return true; }
        }
        public ushort LocalWeaponId
        {
            get { return localWeaponId; }
        }
        public uint UniqueWeaponId
        {
            get { return uniqueWeaponId; }
            set { uniqueWeaponId = value; }
        }
        /// <summary>
        /// Returns the same cached StringBuilder every time, formatted as clip/spare such as
        /// "30/60", so a caller holding it sees later rebuilds in that buffer. An empty buffer
        /// forces the first build.
        /// </summary>
        public StringBuilder HudAmmoString
        {
            get
            {
                // Only recreate the string if ammoInClip or spareAmmo has changed
                if (hudAmmoString.Length == 0 || ammoInClip != prevAmmoInClip ||
                    spareAmmo != prevSpareAmmo)
                {
                    hudAmmoString.Length = 0;
                    Util.AppendNumber(hudAmmoString, ammoInClip);
                    hudAmmoString.Append('/');
                    Util.AppendNumber(hudAmmoString, spareAmmo);
                    
                    prevAmmoInClip = ammoInClip;
                    prevSpareAmmo = spareAmmo;
                }

                return hudAmmoString;
            }
        }
        /// <summary>
        /// Called only when Owner actually changes. A pickup stops both timers, so the weapon stops
        /// fading and dropping, and takes the pickup trigger out of the physics scene. A null owner
        /// changes nothing here.
        /// </summary>
        protected virtual void OnOwnerChanged(Player player)
        {
            if (player != null)
            {
                // Stop the fade timers if the weapon is being picked up.
                expireTimer.Stop();
                dropTimer.Stop();
                if (trigger.IsInScene == true)
                    PhysicsManager.Instance.RemoveTrigger(trigger);
            }
        }

        public Player Owner
        {
            get { return owner.Target; }
            set
            {
                // Assigning the current owner again is ignored, so OnOwnerChanged runs only on a
                // real change.
                if (owner.Target != value)
                {
                    owner.Target = value;
                    OnOwnerChanged(value);
                }
            }
        }
        public WeaponType WeaponType
        {
            get
            {
                return weaponType;
            }
        }

        /// <summary>
        /// An owned weapon uses its owner's transparency. An unowned one stays opaque until its
        /// expire timer has less than one second left, then fades linearly: with 0.25 s left the
        /// alpha is 0.25, and 0 when time runs out.
        /// </summary>
        public float AlphaTransparency
        {
            get
            {
                if (owner.Target != null)
                    return owner.Target.AlphaTransparency;

                float alpha = 1f;
                if (expireTimer.Enabled == true && 
                    expireTimer.TimeLeft < FadeTime)
                {
                    alpha = (float)expireTimer.TimeLeft.Ticks / FadeTime.Ticks;
                }
                return alpha;
            }
        }
        #endregion

        /// <summary>
        /// Maps the concrete subclass to its WeaponType, takes the display name from that type and
        /// assigns a local id. A subclass missing from this list throws NotImplementedException, so
        /// each new weapon class must be added here.
        /// </summary>
        public Weapon()
        {
            updateMe = true;
            Type type = GetType();
            if (type == typeof(Katana))
                weaponType = WeaponType.Katana;
            else if (type == typeof(MachineGun))
                weaponType = WeaponType.MachineGun;
            else if (type == typeof(Shotgun))
                weaponType = WeaponType.Shotgun;
            else if (type == typeof(BananaCocktail))
                weaponType = WeaponType.BananaCocktail;
            else if (type == typeof(RocketLauncher))
                weaponType = WeaponType.RocketLauncher;
            else if (type == typeof(ShockRifle))
                weaponType = WeaponType.ShockRifle;
            else if (type == typeof(CocoFlash))
                weaponType = WeaponType.CocoFlash;
            else
                throw new NotImplementedException();

            this.name = Util.Description(weaponType);

            dropWeaponCallback = DropWeaponCallback;

            // Assign a local unique ID to the gun 
            this.localWeaponId = ++weaponIdCounter;
        }

        public override void Initialize()
        {
            base.Initialize();

            Matrix loc;
            if (model.Locators.TryGetValue(
                "WeaponTip", out loc) == true)
            {
                weaponTipLocator = loc.Translation;
            }

            SetTechnique("DrawWithShadowMapToon");

            // Calculate bottom offset for dropping to the floor
            BoundingBox bb;
            // The machine gun's model holds a second gun as extra parts, so only part 0 is used
            // for its bounds.
            if (weaponType == WeaponType.MachineGun)
                bb = model.ModelParts[0].BoundingBox;
            else
                bb = model.BoundingBox;
            Vector3 center = 0.5f * (bb.Min + bb.Max);
            // For example, bounds with Min.Y of -0.4 give an offset of 0.4.
            floorDropOffset = -bb.Min.Y;

            // Create a trigger for picking up the weapon
            trigger = new Trigger();
            // Only live characters can touch the trigger, a sphere of radius 3 centered on the
            // bounds used above. It enters the physics scene only when the weapon is dropped.
            trigger.CollisionFilter = new CollisionFilter(
                PhysicsLayerFlags.CharacterAlive);
            trigger.Shapes.Add(new CollisionSphere(center, 3f));
            trigger.ContactEvent += OnContact;
        }

        /// <summary>
        /// Skips drawing entirely when the weapon is fully transparent, and restores the default
        /// blend state after a translucent draw.
        /// </summary>
        public override void Draw(Camera camera)
        {
            TransparencyState state = Util.SetTransparency(model, 
                AlphaTransparency);

            if (state == TransparencyState.FullyTransparent)
                return;

            base.Draw(camera);
            if (state == TransparencyState.Translucent)
            {
                Game.Instance.GraphicsDevice.BlendState = Util.DefaultBlendState;
            }
        }

        public override void DrawShadowOccluder(Camera camera,
            Matrix lightViewProjection)
        {
            // A weapon at or below half opacity is left out of the shadow map.
            if (AlphaTransparency <= 0.5f)
                return;
            base.DrawShadowOccluder(camera, lightViewProjection);
        }

        public override void DrawNormalDepth(Camera camera)
        {
            TransparencyState state = Util.SetTransparency(model, 
                AlphaTransparency);

            if (state == TransparencyState.FullyTransparent)
                return;

            base.DrawNormalDepth(camera);
            if (state == TransparencyState.Translucent)
            {
                Game.Instance.GraphicsDevice.BlendState = Util.DefaultBlendState;
            }
        }

        public virtual void AltFire()
        {
        }

        public override void Update(TimeSpan elapsedTime)
        {
            // Align the gun with the wrist animation
            Player player = Owner;
            if (player != null)
            {
                Matrix animLoc = player.GetComponent<
                    PlayerAnimationComponent>().WorldTransforms[
                    player.RightWristBone];

                animLoc = animLoc * player.WorldMatrix;
                // The wrist bone transform is in the owner's model space, so multiplying by the
                // owner's world matrix places the weapon in the world. Subclasses adjust
                // WorldMatrix after calling base.Update.
                WorldMatrix = animLoc;
                Visible = player.Visible;
            }

            // Only the host removes the weapon when its expire timer elapses
            if (expireTimer.AddTime(elapsedTime) == true)
            {                
                if (NetworkManager.Instance.IsHost == true)
                {
                    if (NetworkManager.Instance.IsNetworkGame == true)
                    {
                        // Notify other clients of the weapon expiration.
                        NetworkManager.Instance.OnWeaponExpire(this);
                    }

                    EntityManager.Instance.RemoveEntity(this);
                }
                else
                {
                    // Client keeps the weapon fully faded until the
                    // host removes it.
                    expireTimer.PlayOnce(); 
                    // Restarting the timer and forcing zero time left makes AlphaTransparency
                    // return 0, so the weapon stays invisible while it remains in the scene.
                    expireTimer.TimeLeft = TimeSpan.Zero;
                }
            }

            // The drop timer runs once a target has been set through SetDropTarget, either from
            // the host's ray callback or by an outside call.
            if (dropTimer.Enabled == true)
            {
                if (dropTimer.AddTime(elapsedTime) == true)
                {
                    // Snap to the target position
                    WorldMatrix = targetDropPosition;
                }
                else
                {
                    // Interpolate between initialDropPosition and 
                    // targetDropPosition
                    Quaternion start;
                    Quaternion.CreateFromRotationMatrix(
                        ref initialDropPosition, out start);

                    Quaternion quat;
                    Quaternion.CreateFromRotationMatrix(
                        ref targetDropPosition, out quat);

                    Quaternion slerp;
                    Quaternion.Slerp(ref start, ref quat,
                        dropTimer.TimeFraction, out slerp);

                    // Rotation follows the timer fraction, moving from the starting orientation to
                    // the ground-aligned one.
                    Rotation = slerp;

                    // x = t^2(98/2)
                    float t = (float)dropTimer.Time.TotalSeconds;
                    // Position follows free-fall distance since the timer started, rather than the
                    // linear timer fraction used for rotation.
                    float x = 49 * t * t;

                    float dist = Vector3.Distance(
                        initialDropPosition.Translation,
                        targetDropPosition.Translation);

                    // Fraction of the fall covered so far. At t = 0.5 s, x is 12.25, so a weapon
                    // falling 24.5 units is halfway down.
                    float slerpFactor = x / dist;
                    Position = Vector3.Lerp(
                        initialDropPosition.Translation,
                        targetDropPosition.Translation, slerpFactor);
                }
            }
        }

        /// <summary>
        /// Spends one round from the clip; spare ammo is untouched.
        /// </summary>
        public void DecreaseAmmo()
        {
            ammoInClip--;
        }

        /// <summary>
        /// Moves as many spare rounds as fit into the clip. With a 30-round clip holding 12 and 10
        /// spare, 18 are needed, capped to 10, leaving 22 loaded and 0 spare.
        /// </summary>
        public virtual void ReloadComplete()
        {
            int needed = maxAmmoInClip - ammoInClip;

            if (needed > spareAmmo)
                needed = spareAmmo;

            ammoInClip += needed;
            spareAmmo -= needed;
        }

        /// <summary>
        /// Resets a weapon for reuse: no ammo, no unique id and stopped timers. Subclasses call
        /// this first and then set their own starting ammo.
        /// </summary>
        public virtual void Create()
        {
            ammoInClip = 0;
            spareAmmo = 0;
            uniqueWeaponId = 0;
            
            expireTimer.Stop();
            dropTimer.Stop();
        }

        public override void OnEntityRemoved()
        {
            base.OnEntityRemoved();
            if (trigger.IsInScene == true)
                PhysicsManager.Instance.RemoveTrigger(trigger);

            // Only an unowned weapon is handed back through ReleaseEntity when it is removed.
            if (owner.Target == null)
            {
                ReleaseEntity();
            }
        }

        /// <summary>
        /// Detaches the weapon from its owner and starts the 15 second expire timer on every
        /// machine. Only the host adds the pickup trigger and casts the downward ray, and
        /// DropWeaponCallback then sends the result to clients.
        /// </summary>
        public virtual void OnDropWeapon()
        {
            // Release the weapon from its owner
            Owner = null;

            // Allow the weapon to drop to the floor
            if (NetworkManager.Instance.IsHost == true)
            {
                PhysicsManager.Instance.AddTrigger(trigger);
                trigger.AttachedEntity = this;

                Ray ray = new Ray(Position, Vector3.Down);
                CollisionFilter filter = new CollisionFilter(
                    PhysicsLayerFlags.WorldDetail);

                PhysicsManager.Instance.QueueRayIntersectionQuery(ray,
                    float.PositiveInfinity, filter, 0, dropWeaponCallback);
            }

            // Start the fade timer
            expireTimer.PlayOnce();
        }

        /// <summary>
        /// Handles the downward ray from OnDropWeapon. It turns the weapon so its up axis matches
        /// the ground normal, then picks a rest point along the ray and a fall time.
        /// </summary>
        void DropWeaponCallback(RayIntersectResult result)
        {
            // Orient the weapon to the ground
            Quaternion rot = Rotation;

            Vector3 up = Vector3.Transform(Vector3.UnitY, rot);

            Quaternion quat = Util.GetRotationTo(up, result.hitNormal);
            rot = quat * rot;

            // Set the target position
            float dropDist = 0f;
            // Example: a hit 5 units below with a floor offset of 0.4 gives a drop of 4.6. With no
            // hit, or a result under 0.1, the drop is clamped to 0.1.
            if (result.hitDist.HasValue)
                dropDist = result.hitDist.Value - floorDropOffset;
            if (dropDist < 0.1f)
                dropDist = 0.1f;
            Vector3 position = Util.GetPosition(result.input.ray, dropDist);

            // Fall time comes from d = g t^2 / 2, so t = sqrt(2d / g), matching the squared-time
            // motion in Update.
            float dropTime = (float)Math.Sqrt(
                2f * dropDist / PhysicsManager.Gravity);

            SetDropTarget(position, rot, dropTime);

            // If we're playing a network game, tell clients where
            // to drop the weapon
            if (NetworkManager.Instance.IsNetworkGame == true)
            {
                NetworkManager.Instance.OnWeaponDropped(this, position,
                    rot, dropTime);
            }
        }

        /// <summary>
        /// Starts the drop animation from the current world matrix toward the given pose over
        /// dropTime seconds.
        /// </summary>
        public void SetDropTarget(Vector3 position,
            Quaternion rotation, float dropTime)
        {
            initialDropPosition = WorldMatrix;
            targetDropPosition = Util.ComposeMatrix(rotation, position);

            dropTimer.TimerInterval = TimeSpan.FromSeconds(dropTime);
            dropTimer.PlayOnce();
        }

        /// <summary>
        /// Picks up the weapon when an alive player touches the trigger while the weapon is unowned
        /// and still in the scene. Comparing squared distances limits pickups to players within 15
        /// units of the weapon's position.
        /// </summary>
        void OnContact(Trigger trigger, RigidBody rigidBody)
        {
            if (this.Owner == null && this.IsInScene == true)
            {
                // Pick up the weapon
                Player player = rigidBody.Entity as Player;
                if (player != null && player.Alive == true)
                {
                    const float radiusSq = 15f * 15f;

                    float distSq = Vector3.DistanceSquared(player.Position, this.Position);
                    if (distSq < radiusSq)
                    {
                        player.PickupWeapon(this);

                        if (NetworkManager.Instance.IsNetworkGame == true)
                        {
                            // Tell everyone the gun has been picked up
                            NetworkManager.Instance.OnWeaponPickup(this, player);
                        }
                    }
                }
            }
        }
    }
}
