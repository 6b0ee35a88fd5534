/*
 * Result structs for ray, box, triangle and explosion queries. Each one keeps the query it answers
 * in input and exposes that query's callback through ICommandBufferOutput, so the result can be
 * handed back to whoever issued it. CollisionFilter pairs layer flags with an excluded system
 * group.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    //////////////////////////////////////// RayIntersect

    public struct RayIntersectResult : ICommandBufferOutput<RayIntersectResult>
    {
        public RayIntersectQuery input;
        /// <summary>
        /// Null when the ray hit nothing; GetHitPos then falls back to a distance the caller
        /// supplies.
        /// </summary>
        public float? hitDist;
        public Vector3 hitNormal;
        public RigidBody hitBody;

        /// <summary>
        /// Uses 1000 as the fallback distance, so a miss yields the position Util.GetPosition gives
        /// at distance 1000 along the query's ray.
        /// </summary>
        public Vector3 GetHitPos()
        {
            return this.GetHitPos(1000);
        }

        public Vector3 GetHitPos(float maxHitDist)
        {
            Ray ray = this.input.ray;
            // The fallback applies only on a miss; a recorded hit distance is used even if it is
            // larger than maxHitDist.
            return Util.GetPosition(ray, this.hitDist ?? maxHitDist);
        }

        #region ICommandBufferOutput<RayIntersectResult> Members

        public OutputCallback<RayIntersectResult> Callback
        {
            get { return this.input.callback; }
        }

        #endregion
    }

    //////////////////////////////////////// BoxIntersect

    public struct BoxIntersectResult : ICommandBufferOutput<BoxIntersectResult>
    {
        public BoxIntersectQuery input;
        /// <summary>
        /// Filled by whoever answers the query; the struct itself neither allocates nor clears the
        /// list.
        /// </summary>
        public List<Triangle> triangles;

        #region ICommandBufferOutput<BoxIntersectResult> Members

        public OutputCallback<BoxIntersectResult> Callback
        {
            get { return this.input.callback; }
        }

        #endregion
    }

    //////////////////////////////////////// TriangleIntersect

    public struct TriangleIntersectResult : ICommandBufferOutput<TriangleIntersectResult>
    {
        public TriangleIntersectQuery input;
        public RigidBody hitBody;
        public ContactInfo contactInfo;

        #region ICommandBufferOutput<TriangleIntersectResult> Members

        public OutputCallback<TriangleIntersectResult> Callback
        {
            get { return this.input.callback; }
        }

        #endregion
    }

    //////////////////////////////////////// ExplosionQuery

    public struct ExplosionResult : ICommandBufferOutput<ExplosionResult>
    {
        public ExplosionQuery input;
        public List<RigidBody> hitBodies;

        #region ICommandBufferOutput<ExplosionResult> Members

        public OutputCallback<ExplosionResult> Callback
        {
            get { return this.input.callback; }
        }

        #endregion
    }

    //////////////////////////////////////// CollisionFilter

    public struct CollisionFilter
    {
        public PhysicsLayerFlags LayerFlags;
        public int ExcludedSystemGroup;

        /// <summary>
        /// Leaves ExcludedSystemGroup at 0, the same value a default-constructed CollisionFilter
        /// holds.
        /// </summary>
        public CollisionFilter(PhysicsLayerFlags layerFlags)
        {
            this.LayerFlags = layerFlags;
            this.ExcludedSystemGroup = 0;
        }

        public CollisionFilter(PhysicsLayerFlags layerFlags, int excludedSystemGroup)
        {
            this.LayerFlags = layerFlags;
            this.ExcludedSystemGroup = excludedSystemGroup;
        }
    }
}
