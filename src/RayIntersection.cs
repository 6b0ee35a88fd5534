/*
 * Result of a ray hit: the distance along the ray and the index of the triangle that was hit.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public struct RayIntersection
    {
        public float hitDist;
        public int triangleIndex;
    }
}
