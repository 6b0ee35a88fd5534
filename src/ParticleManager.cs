#region Using Directives
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
#endregion

namespace Sollevia
{
    /// <summary>
    /// Contains logic for instantiating all particles and updating them on another thread.
    /// </summary>
    public class ParticleManager : ComponentBase<ParticleManager>
    {
        // The different particle pools that we'll use in the game
        Pool<Tracer> tracers = new Pool<Tracer>(PoolDrawMode.Batched);
        Pool<ShockBeam> shockBeams = new Pool<ShockBeam>(PoolDrawMode.Batched);
        Pool<ShockImpact> shockImpacts = new Pool<ShockImpact>(PoolDrawMode.Batched);
        Pool<ImpactSmoke> impactSmokes = new Pool<ImpactSmoke>(PoolDrawMode.Batched);
        Pool<SmokeTrail> smokeTrails = new Pool<SmokeTrail>(PoolDrawMode.Batched);
        Pool<RocketExplosion> rocketExplosions = new Pool<RocketExplosion>(PoolDrawMode.Batched);
        Pool<ShockExplosion> shockExplosions = new Pool<ShockExplosion>(PoolDrawMode.Batched);
        Pool<MuzzleFlashMachineGun> muzzleFlashesMachineGun = new Pool<MuzzleFlashMachineGun>(PoolDrawMode.BatchedTransform);
        Pool<MuzzleFlashShotgun> muzzleFlashesShotgun = new Pool<MuzzleFlashShotgun>(PoolDrawMode.BatchedTransform);
        Pool<ShockBallEffect> shockBalls = new Pool<ShockBallEffect>(PoolDrawMode.BatchedTransform);
        Pool<FuseEffect> fuseEffects = new Pool<FuseEffect>(PoolDrawMode.BatchedTransform);
        Pool<BananaExplosion> bananaExplosions = new Pool<BananaExplosion>(PoolDrawMode.Batched);
        Pool<FlashExplosion> flashExplosions = new Pool<FlashExplosion>(PoolDrawMode.Batched);
        Pool<BloodSplat> bloodSplats = new Pool<BloodSplat>(PoolDrawMode.Batched);

        /// <summary>
        /// Effect types scanned by reflection for public ParticleSettings fields to load and save.
        /// MuzzleFlash is listed instead of the two pooled muzzle flash subclasses, and Tracer is
        /// not listed.
        /// </summary>
        public static Type[] particleEffects = { typeof(RocketExplosion), typeof(ImpactSmoke), typeof(MuzzleFlash), typeof(ShockBeam),
            typeof(ShockImpact), typeof(SmokeTrail), typeof(ShockBallEffect), typeof(ShockExplosion), typeof(FuseEffect), typeof(BananaExplosion),
            typeof(FlashExplosion), typeof(BloodSplat) };

        #region Initialization

        /// <summary>
        /// Constructs an empty particle manager.
        /// </summary>
        public ParticleManager()
        {
            loadingName = "Particles";
            initializationWeight = 8.0f;
        }

        /// <summary>
        /// Initializes all pools.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // Settings are loaded before the pools are filled, in case pooled objects read the
            // static settings when they are created.
            LoadParticleSettings();

            // Fixed starting sizes for each pool. GetFreeObject is the only way effects are taken
            // from a pool.
            tracers.Initialize(50);
            shockBeams.Initialize(10);
            shockImpacts.Initialize(10);
            impactSmokes.Initialize(50);
            smokeTrails.Initialize(10);
            rocketExplosions.Initialize(10);
            shockExplosions.Initialize(10);
            muzzleFlashesMachineGun.Initialize(20);
            muzzleFlashesShotgun.Initialize(20);
            shockBalls.Initialize(10);
            fuseEffects.Initialize(10);
            bananaExplosions.Initialize(10);
            flashExplosions.Initialize(10);
            bloodSplats.Initialize(20);

            // Particles update on their own thread through UpdateInThread. Synchronize is passed
            // as the hand-off that returns dead particles to the pools.
            ThreadManager.Instance.CreateNewThread("Particles", 4, UpdateInThread, Synchronize, 5);
        }

        /// <summary>
        /// Release objects from pools when the level is unloaded.
        /// </summary>
        public override void OnUnloadLevel()
        {
            tracers.ReleaseAllObjects();
            shockBeams.ReleaseAllObjects();
            shockImpacts.ReleaseAllObjects();
            impactSmokes.ReleaseAllObjects();
            smokeTrails.ReleaseAllObjects();
            rocketExplosions.ReleaseAllObjects();
            shockExplosions.ReleaseAllObjects();
            muzzleFlashesMachineGun.ReleaseAllObjects();
            muzzleFlashesShotgun.ReleaseAllObjects();
            shockBalls.ReleaseAllObjects();
            fuseEffects.ReleaseAllObjects();
            bananaExplosions.ReleaseAllObjects();
            flashExplosions.ReleaseAllObjects();
            bloodSplats.ReleaseAllObjects();
        }

        #endregion
        #region Effects Creation

        /// <summary>
        /// Creates a machine gun tracer. These are fired every three bullets, and create a fading line.
        /// </summary>
        /// <param name="start">The beginning of the tracer line.</param>
        /// <param name="end">The end of the tracer line.</param>
        /// <param name="maxAlpha">the maximum alpha value of the tracer</param>
        public void CreateTracer(Vector3 start, Vector3 end, float maxAlpha)
        {
            // Effects that no camera can see are never created, so they take no pool slot.
            if (LineVisible(start, end) == false)
            {
                return;
            }

            tracers.GetFreeObject().Create(start, end, maxAlpha);
        }

        /// <summary>
        /// Creates shock beam. These are shot by the shock rifle, and create a glowing line.
        /// </summary>
        /// <param name="start">The beginning of the shock beam line.</param>
        /// <param name="end">The end of the shock beam line.</param>
        public void CreateShockBeam(Vector3 start, Vector3 end)
        {
            if (LineVisible(start, end) == false)
            {
                return;
            }

            shockBeams.GetFreeObject().Create(start, end);
        }

        /// <summary>
        /// Creates an electrical sparks shock impact. These are fired by the shock rifle when the 
        /// beam hits nothing, and create electrical sparks.
        /// </summary>
        /// <param name="position">The point of impact.</param>
        /// <param name="normal">The normal of the impact.</param>
        public void CreateShockImpact(Vector3 position, Vector3 normal)
        {
            if (PositionVisible(position) == false)
            {
                return;
            }

            shockImpacts.GetFreeObject().Create(position, normal);
        }

        /// <summary>
        /// Creates an impact smoke, the smoke left after a rifle round.
        /// </summary>
        /// <param name="position">The point of impact.</param>
        /// <param name="normal">The normal of the impact.</param>
        public void CreateImpactSmoke(Vector3 position, Vector3 normal)
        {
            if (PositionVisible(position) == false)
            {
                return;
            }

            impactSmokes.GetFreeObject().Create(position, normal);
        }

        /// <summary>
        /// Creates a bit of smoke that follows an entity, used for rocket trails.
        /// </summary>
        /// <param name="followEntity">The entity that the smoke follows.</param>
        public SmokeTrail CreateSmokeTrail(Entity followEntity)
        {
            // Trails and attached effects skip the visibility test because they move with their
            // entity. The caller receives the instance, so it can keep track of it.
            SmokeTrail smokeTrail = smokeTrails.GetFreeObject();
            smokeTrail.Create(followEntity);
            return smokeTrail;
        }

        /// <summary>
        /// Creates a rocket exaplosion, created when a rocket hits something and explodes.
        /// </summary>
        /// <param name="position">The position to explode at.</param>
        public void CreateRocketExplosion(Vector3 position)
        {
            if (PositionVisible(position) == false)
            {
                return;
            }

            rocketExplosions.GetFreeObject().Create(position, Vector3.Up);
        }

        /// <summary>
        /// Creates a banana explosion.
        /// </summary>
        /// <param name="position">The position to explode at.</param>
        public void CreateBananaExplosion(Vector3 position)
        {
            if (PositionVisible(position) == false)
            {
                return;
            }

            bananaExplosions.GetFreeObject().Create(position, Vector3.Up);
        }

        /// <summary>
        /// Creates an exaplosion, created when a flash grenade explodes.
        /// </summary>
        /// <param name="position">The position to explode at.</param>
        public void CreateFlashExplosion(Vector3 position)
        {
            if (PositionVisible(position) == false)
            {
                return;
            }

            flashExplosions.GetFreeObject().Create(position, Vector3.Up);
        }

        /// <summary>
        /// Creates enough 80's gore to satisfy your 80's gore needs.
        /// </summary>
        /// <param name="position">The position to start the gore.</param>
        /// <param name="normal">The surface normal where the blood will drip from.</param>
        /// <param name="numParticles">The number of blood particles to create.</param>
        public void CreateBloodSplat(Vector3 position, Vector3 normal, int numParticles)
        {
            if (PositionVisible(position) == false)
            {
                return;
            }

            bloodSplats.GetFreeObject().Create(position, normal, numParticles);
        }

        /// <summary>
        /// Creates a shock exaplosion, created when a shock round hits something.
        /// </summary>
        /// <param name="position">The position to explode at.</param>
        public void CreateShockExplosion(Vector3 position)
        {
            if (PositionVisible(position) == false)
            {
                return;
            }

            shockExplosions.GetFreeObject().Create(position, Vector3.Up);
        }

        /// <summary>
        /// Creates a machine gun muzzle flash, this is a bunch of particles that act as a flash.
        /// </summary>
        /// <param name="owner">The entity that the flash is attached to.</param>
        public MuzzleFlash CreateMuzzleFlashMachineGun(Entity owner)
        {
            MuzzleFlash flash = muzzleFlashesMachineGun.GetFreeObject();
            flash.Create(owner);
            return flash;
        }

        /// <summary>
        /// Creates a shotgun muzzle flash, this is a bunch of particles that act as a flash.
        /// </summary>
        /// <param name="owner">The entity that the flash is attached to.</param>
        public MuzzleFlash CreateMuzzleFlashShotgun(Entity owner)
        {
            MuzzleFlash flash = muzzleFlashesShotgun.GetFreeObject();
            flash.Create(owner);
            return flash;
        }

        /// <summary>
        /// Creates a ball of glowing electricity, this is the effect seen at the end of the shock
        /// rifle gun.
        /// </summary>
        /// <param name="followEntity">The entity to follow. Usually the shock rifle projectile.</param>
        public ShockBallEffect CreateShockBallEffect(Entity followEntity)
        {
            ShockBallEffect effect = shockBalls.GetFreeObject();
            effect.Create(followEntity);
            return effect;
        }

        /// <summary>
        /// Creates a fuse effect on a port entity.
        /// </summary>
        /// <param name="owner">The entity that owns the port.</param>
        /// <param name="position">The position of the effect.</param>
        /// <param name="tangent">The normal of the port the effect is emitted from.</param>
        public FuseEffect CreateFuseEffect(Entity owner, Vector3 position, Vector3 tangent)
        {
            FuseEffect effect = fuseEffects.GetFreeObject();
            // The world matrix is set before Create, so the effect starts out already placed on
            // the owner.
            effect.SetWorldMatrix(owner.WorldMatrix);
            effect.Create(owner, position, tangent);
            return effect;
        }

        #endregion
        #region Visibility

        /// <summary>
        /// Determines if a position is inside any camera's view frustum.
        /// </summary>
        /// <param name="position">The position in question.</param>
        /// <returns>True if the position is inside any camera's view, false otherwise.</returns>
        private bool PositionVisible(Vector3 position)
        {
            foreach (Camera camera in CameraManager.Instance.Cameras)
            {
                // Any camera is enough. In split screen, an effect visible to one player is
                // created for all of them.
                if (camera.Frustum.Contains(position) != ContainmentType.Disjoint)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determins if a box is inside any camera's view frustum.
        /// </summary>
        /// <param name="box">The box in question.</param>
        /// <returns>True if the box is inside any camera's view, false otherwise.</returns>
        private bool BoundingBoxVisible(BoundingBox box)
        {
            foreach (Camera camera in CameraManager.Instance.Cameras)
            {
                if (camera.Frustum.Intersects(box))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines if a line segment is inside any camera's view frustum.
        /// </summary>
        /// <param name="p1">The first point of the segment.</param>
        /// <param name="p2">The seconst point of the segment.</param>
        /// <returns>True if the line is inside any camera's view, false otherwise.</returns>
        private bool LineVisible(Vector3 p1, Vector3 p2)
        {
            Ray ray = new Ray();
            ray.Position = p1;
            ray.Direction = p2 - p1;
            float length;
            // A zero-length segment fails SafeNormalize and counts as invisible, so tracers or
            // beams with equal end points are never created.
            return Util.SafeNormalize(ref ray.Direction, out length) && RayVisible(ray, length);
        }

        /// <summary>
        /// Determines if a ray cast is inside any camera's view frustum.
        /// </summary>
        /// <param name="ray">The ray to cast.</param>
        /// <param name="length">The length to cast.</param>
        /// <returns>True if the line is inside any camera's view, false otherwise.</returns>
        private bool RayVisible(Ray ray, float length)
        {
            foreach (Camera camera in CameraManager.Instance.Cameras)
            {
                float? dist = camera.Frustum.Intersects(ray);
                // Ray.Intersects with a frustum gives the distance at which the ray enters it.
                // Past the segment's length means the segment itself never enters the view.
                if (dist.HasValue && dist.Value <= length)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion
        #region Update

        /// <summary>
        /// This update function updates particles that need to be instantly updated in the game
        /// update loop. Almost all particles are updated on another thread.
        /// </summary>
        /// <param name="elapsedTime">The amount of time that has passed since last frame</param>
        public override void Update(TimeSpan elapsedTime)
        {
            // RocketExplosions need to be instantly updated so that we can get their position value
            // for level destruction
            rocketExplosions.Update(elapsedTime);

            // Shock balls need instant update so they dont look stuttered on the shock rifle.
            shockBalls.Update(elapsedTime);

            // Need to instantly update the effects to enable level destruction in sync with particles.
            fuseEffects.Update(elapsedTime);
        }

        /// <summary>
        /// Updates all particle pools.
        /// </summary>
        /// <param name="elapsedTime">The amount of time that has passed since last frame.</param>
        void UpdateInThread(TimeSpan elapsedTime)
        {
            tracers.UpdateInThread(elapsedTime);
            shockBeams.UpdateInThread(elapsedTime);
            shockImpacts.UpdateInThread(elapsedTime);
            impactSmokes.UpdateInThread(elapsedTime);
            smokeTrails.UpdateInThread(elapsedTime);
            rocketExplosions.UpdateInThread(elapsedTime);
            shockExplosions.UpdateInThread(elapsedTime);
            muzzleFlashesMachineGun.UpdateInThread(elapsedTime);
            muzzleFlashesShotgun.UpdateInThread(elapsedTime);
            shockBalls.UpdateInThread(elapsedTime);
            fuseEffects.UpdateInThread(elapsedTime);
            bananaExplosions.UpdateInThread(elapsedTime);
            flashExplosions.UpdateInThread(elapsedTime);
            bloodSplats.UpdateInThread(elapsedTime);
        }

        /// <summary>
        /// Waits for the particle thread to finish updating, and then synchronizes the dead particles
        /// back into the free particle list.
        /// </summary>
        public void Synchronize()
        {
            tracers.Synchronize();
            shockBeams.Synchronize();
            shockImpacts.Synchronize();
            impactSmokes.Synchronize();
            smokeTrails.Synchronize();
            rocketExplosions.Synchronize();
            shockExplosions.Synchronize();
            muzzleFlashesMachineGun.Synchronize();
            muzzleFlashesShotgun.Synchronize();
            shockBalls.Synchronize();
            fuseEffects.Synchronize();
            bananaExplosions.Synchronize();
            flashExplosions.Synchronize();
            bloodSplats.Synchronize();
        }

        #endregion
        #region Draw

        /// <summary>
        /// Tells the particle pools to draw, and sets some gpu settings to have the particles
        /// draw properly.
        /// </summary>
        /// <param name="camera">The camera being drawn from.</param>
        public void Draw(Camera camera)
        {
            GraphicsDevice device = Game.Instance.GraphicsDevice;

            // Particles test depth but do not write it, and both faces are drawn. The states are
            // put back to the defaults afterwards so later draws are not affected.
            device.DepthStencilState = DepthStencilState.DepthRead;
            device.RasterizerState = RasterizerState.CullNone;

            tracers.Draw(camera);
            shockBeams.Draw(camera);
            shockImpacts.Draw(camera);
            impactSmokes.Draw(camera);
            smokeTrails.Draw(camera);
            rocketExplosions.Draw(camera);
            shockExplosions.Draw(camera);
            muzzleFlashesMachineGun.Draw(camera);
            muzzleFlashesShotgun.Draw(camera);
            shockBalls.Draw(camera);
            fuseEffects.Draw(camera);
            bananaExplosions.Draw(camera);
            flashExplosions.Draw(camera);
            bloodSplats.Draw(camera);

            device.DepthStencilState = Util.DefaultDepthStencilState;
            device.RasterizerState = Util.DefaultRasterizerState;
        }

        #endregion
        #region Draw Shadow Occluders

        /// <summary>
        /// Draws the shadow occluding particle emitters.
        /// </summary>
        /// <param name="camera">The camera being drawn from.</param>
        /// <param name="lightViewProjection">The light's view projection matrix.</param>
        public void DrawShadowOccluders(Camera camera, Matrix lightViewProjection)
        {
            // Only smoke trails cast shadows.
            smokeTrails.DrawShadowOccluder(camera, lightViewProjection);
        }

        #endregion
        #region Serialization

        /// <summary>
        /// Saves a particle setting to a xml file.
        /// </summary>
        /// <param name="particleSettings">The particle setting info.</param>
        /// <param name="path">The path to save the data to.</param>
        private void SaveParticleSettings(ParticleSettings particleSettings, string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ParticleSettings));
            // FileMode.Create overwrites any settings file already at this path.
            Stream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            serializer.Serialize(stream, particleSettings);
            stream.Close();
        }

        /// <summary>
        /// Loads a particle setting from a xml file.
        /// </summary>
        /// <param name="path">The path to load the data from.</param>
        /// <returns>The particle data from the file, or null if the file doesnt exist.</returns>
        private ParticleSettings LoadParticleSettings(string path)
        {
            // A missing file returns null, and the caller then keeps the compiled-in default
            // settings.
            if (File.Exists(path) == false)
            {
                return null;
            }

            XmlSerializer serializer = new XmlSerializer(typeof(ParticleSettings));
            TextReader reader = new StreamReader(path);
            ParticleSettings particleSettings = (ParticleSettings)serializer.Deserialize(reader);
            reader.Close();
            return particleSettings;
        }

        /// <summary>
        /// Saves all particle settings.
        /// </summary>
        public void SaveParticleSettings()
        {
            foreach (Type type in particleEffects)
            {
                // Only public fields are scanned. They are read with a null target, so only static
                // ParticleSettings fields can work here.
                foreach (FieldInfo field in type.GetFields())
                {
                    if (field.FieldType == typeof(ParticleSettings))
                    {
                        string particleDir = "Data/ParticleEffects/" + type.Name;
                        if (Directory.Exists(particleDir) == false)
                        {
                            Directory.CreateDirectory(particleDir);
                        }

                        string path = string.Format("{0}/{1}.xml", particleDir, field.Name);
                        SaveParticleSettings((ParticleSettings)field.GetValue(null), path);

                        // Also copies the file to a relative path three levels up. A missing
                        // target folder is ignored, so saving still succeeds when that tree is
                        // absent.
                        string path2 = ("../../../Sollevia/" + path);
                        try
                        {
                            File.Copy(path, path2, true);
                        }
                        catch (DirectoryNotFoundException)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads all particle settings, and sets the values to their settings.
        /// </summary>
        public void LoadParticleSettings()
        {
            foreach (Type type in particleEffects)
            {
                foreach (FieldInfo field in type.GetFields())
                {
                    if (field.FieldType == typeof(ParticleSettings))
                    {
                        // The path is built from the type and field names, so renaming either one
                        // means the existing XML file is no longer found.
                        string path = string.Format("Data/ParticleEffects/{0}/{1}.xml", type.Name, field.Name);
                        ParticleSettings particleSettings = LoadParticleSettings(path);
                        if (particleSettings != null)
                        {
                            field.SetValue(null, particleSettings);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
