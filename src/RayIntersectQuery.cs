/*
 * Describes one ray cast: the ray, its distance limit, a collision filter, caller data and the
 * callback that receives the result.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public struct RayIntersectQuery
    {
        public Ray ray;
        public float maxDist;
        public int userData;
        public CollisionFilter collisionFilter;
        public OutputCallback<RayIntersectResult> callback;
    }
}
