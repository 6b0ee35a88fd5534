/*
 * Bundles an explosion centre, radius and collision filter with the callback that receives
 * ExplosionResult outputs.
 */
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public struct ExplosionQuery
    {
        public Vector3 position;
        public float radius;
        public CollisionFilter collisionFilter;
        public OutputCallback<ExplosionResult> callback;
    }
}
