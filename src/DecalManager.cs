/*
 * Owns the game's decal groups and routes requests to them. Direct marks go straight into a group,
 * while blood splats are sprayed as physics ray queries whose hits become decals later in a
 * callback. The decalGroups list ties these together, because a group's position in it is passed
 * through the query and used to find the group again. Initialize must run before decals are
 * created; Update ages the groups, OnUnloadLevel empties them, and Draw renders them under shared
 * render states.
 */
namespace Sollevia
{
    //using statements
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// A class to manage all the decals.
    /// </summary>
    public class DecalManager : ComponentBase<DecalManager>
    {
        //private fields
        private DecalGroup bulletDecals = new SimpleDecalGroup();
        private DecalGroup leftFootPrints = new SimpleDecalGroup();
        private DecalGroup rightFootPrints = new SimpleDecalGroup();
        /// <summary>
        /// Five textures per blood size; each sprayed splat picks one at random, so neighbouring
        /// splats differ.
        /// </summary>
        private DecalGroup[] bigBloodSplatDecals = new DecalGroup[] {
            new MeshedDecalGroup(), new MeshedDecalGroup(), new MeshedDecalGroup(), new MeshedDecalGroup(),
            new MeshedDecalGroup() };
        private DecalGroup[] smallBloodSplatDecals = new DecalGroup[] {
            new SimpleDecalGroup(), new SimpleDecalGroup(), new SimpleDecalGroup(), new SimpleDecalGroup(),
            new SimpleDecalGroup() };
        private DecalGroup explosionDecals = new MeshedDecalGroup();
        private DecalGroup bananaDecals1 = new MeshedDecalGroup(), bananaDecals2 = new MeshedDecalGroup();
        private DecalGroup shockImpactDecals = new MeshedDecalGroup();

        /// <summary>
        /// Holds every group in the order built in Initialize. An index into this list is the key
        /// carried through spray ray queries, so groups must not be reordered or removed while
        /// sprays can still be answered.
        /// </summary>
        private List<DecalGroup> decalGroups = new List<DecalGroup>();
        /// <summary>
        /// Created in Initialize and passed to every spray query, so SprayDecal depends on
        /// Initialize having run.
        /// </summary>
        private OutputCallback<RayIntersectResult> sprayCallback;

        public DecalManager()
        {
            loadingName = "Decals";
        }

        public override void Initialize()
        {
            base.Initialize();

            sprayCallback = new OutputCallback<RayIntersectResult>(SprayCallback);

            // Each group gets a texture, a count and a world-space size; big blood splats are
            // twice the size of small ones.
            bulletDecals.Initialize("Decals/bullet_hole", 100, new Vector2(0.6f, 0.6f));
            leftFootPrints.Initialize("Decals/leftfootprint", 100, new Vector2(2.5f, 2.5f));
            rightFootPrints.Initialize("Decals/rightfootprint", 100, new Vector2(2.5f, 2.5f));
            explosionDecals.Initialize("Decals/rocket_impact", 50, new Vector2(12f, 12f));
            bananaDecals1.Initialize("Decals/banana_impact_1", 50, new Vector2(12f, 12f));
            bananaDecals2.Initialize("Decals/banana_impact_2", 50, new Vector2(12f, 12f));
            shockImpactDecals.Initialize("Decals/ball_impact", 50, new Vector2(4f, 4f));

            bigBloodSplatDecals[0].Initialize("Decals/ground_blood_big_1", 5, new Vector2(4f, 4f));
            bigBloodSplatDecals[1].Initialize("Decals/ground_blood_big_2", 5, new Vector2(4f, 4f));
            bigBloodSplatDecals[2].Initialize("Decals/ground_blood_big_3", 5, new Vector2(4f, 4f));
            bigBloodSplatDecals[3].Initialize("Decals/ground_blood_big_4", 5, new Vector2(4f, 4f));
            bigBloodSplatDecals[4].Initialize("Decals/ground_blood_big_5", 5, new Vector2(4f, 4f));

            smallBloodSplatDecals[0].Initialize("Decals/ground_blood_small_1", 5, new Vector2(2f, 2f));
            smallBloodSplatDecals[1].Initialize("Decals/ground_blood_small_2", 5, new Vector2(2f, 2f));
            smallBloodSplatDecals[2].Initialize("Decals/ground_blood_small_3", 5, new Vector2(2f, 2f));
            smallBloodSplatDecals[3].Initialize("Decals/ground_blood_small_4", 5, new Vector2(2f, 2f));
            smallBloodSplatDecals[4].Initialize("Decals/ground_blood_small_5", 5, new Vector2(2f, 2f));

            // Insertion order fixes each group's index for SprayCallback: 7 single groups at 0–6,
            // big blood at 7–11, small blood at 12–16, for 17 in all.
            decalGroups.Add(bulletDecals);
            decalGroups.Add(leftFootPrints);
            decalGroups.Add(rightFootPrints);
            decalGroups.Add(explosionDecals);
            decalGroups.Add(bananaDecals1);
            decalGroups.Add(bananaDecals2);
            decalGroups.Add(shockImpactDecals);
            decalGroups.AddRange(bigBloodSplatDecals);
            decalGroups.AddRange(smallBloodSplatDecals);

            // Only the footprint groups are given a lifetime here, five seconds.
            leftFootPrints.LifeTime = TimeSpan.FromSeconds(5.0f);
            rightFootPrints.LifeTime = TimeSpan.FromSeconds(5.0f);
        }

        public void CreateBulletHole(Vector3 position, Vector3 normal)
        {
            bulletDecals.AddDecal(position, normal);
        }

        public void CreateExplosionMark(Vector3 position, Vector3 normal)
        {
            explosionDecals.AddDecal(position, normal);
        }

        public void CreateBananaMark(Vector3 position, Vector3 normal)
        {
            // Two groups are stamped at the same spot, so their textures layer into one mark.
            bananaDecals1.AddDecal(position, normal);
            bananaDecals2.AddDecal(position, normal);
        }

        public void CreateShockBallMark(Vector3 position, Vector3 normal)
        {
            shockImpactDecals.AddDecal(position, normal);
        }

        /// <summary>
        /// Sends num independent rays. Each picks a random small-splat group and a direction
        /// deviated from direction by up to maxDeviation. Only rays that hit world detail within
        /// maxDistance leave a mark, so fewer than num splats may appear.
        /// </summary>
        public void CreateSmallBloodSplat(Vector3 position, int num, float maxDistance, float maxDeviation, Vector3 direction)
        {
            for (int i = 0; i < num; ++i)
            {
                SprayDecal(Util.GetRandom(smallBloodSplatDecals), position, maxDistance, maxDeviation, direction);
            }
        }

        /// <summary>
        /// Works the same way as the small splat, but draws from the five big splat groups.
        /// </summary>
        public void CreateBigBloodSplat(Vector3 position, int num, float maxDistance, float maxDeviation, Vector3 direction)
        {
            for (int i = 0; i < num; ++i)
            {
                SprayDecal(Util.GetRandom(bigBloodSplatDecals), position, maxDistance, maxDeviation, direction);
            }
        }

        public void CreateFootPrint(Vector3 position, Quaternion orientation, FootPrintType footPrintType)
        {
            // Any value other than Left is treated as a right foot.
            if (footPrintType == FootPrintType.Left)
            {
                leftFootPrints.AddDecal(position, orientation);
            }
            else
            {
                rightFootPrints.AddDecal(position, orientation);
            }
        }

        /// <summary>
        /// Only queues the ray; the decal is added later in SprayCallback. The group's list index
        /// travels as the query's user data, so smallBloodSplatDecals[2] travels as 14.
        /// </summary>
        private void SprayDecal(DecalGroup decal, Vector3 position, float maxDistance, float maxDeviation, Vector3 direction)
        {
            Ray ray;
            int decalIndex = decalGroups.IndexOf(decal);
            ray.Position = position;
            ray.Direction = Util.RandomDeviantVolume(direction, maxDeviation);
            ComponentBase<PhysicsManager>.Instance.QueueRayIntersectionQuery(ray, maxDistance, new CollisionFilter(PhysicsLayerFlags.WorldDetail),
                decalIndex, sprayCallback);
        }

        private void SprayCallback(RayIntersectResult result)
        {
            // A miss has no hit distance and is dropped. A hit is turned back into a world
            // position along the original ray, and the group is recovered from the index stored in
            // userData.
            if (result.hitDist.HasValue)
            {
                DecalGroup decal = decalGroups[result.input.userData];
                Vector3 globalPosition = Util.GetPosition(result.input.ray, result.hitDist.Value);
                decal.AddDecal(globalPosition, result.hitNormal);
            }
        }

        public override void Update(TimeSpan elapsedTime)
        {
            foreach (DecalGroup decalGroup in decalGroups)
            {
                decalGroup.Update(elapsedTime);
            }
        }

        /// <summary>
        /// Clears the decals of every group but leaves the groups registered, so the index mapping
        /// stays valid for the next level.
        /// </summary>
        public override void OnUnloadLevel()
        {
            foreach (DecalGroup decalGroup in decalGroups)
            {
                decalGroup.ClearDecals();
            }
        }

        public void Draw(Camera camera)
        {
            GraphicsDevice device = Game.Instance.GraphicsDevice;
            // Decals blend with non-premultiplied alpha and read depth without writing it, so
            // nearer geometry hides them, yet they do not hide each other through the depth
            // buffer.
            device.BlendState = BlendState.NonPremultiplied;
            device.DepthStencilState = DepthStencilState.DepthRead;
            device.RasterizerState = Util.DecalRasterizerState;

            foreach (DecalGroup decalGroup in decalGroups)
            {
                decalGroup.Draw(camera);
            }

            // Restores the shared default states so later drawing is unaffected.
            device.BlendState = Util.DefaultBlendState;
            device.DepthStencilState = Util.DefaultDepthStencilState;
            device.RasterizerState = Util.DefaultRasterizerState;
        }
    }
}
