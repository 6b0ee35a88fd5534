/*
 * Query that tests a triangle under a collision filter and passes each result to the callback.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    public struct TriangleIntersectQuery
    {
        public Triangle triangle;
        public CollisionFilter collisionFilter;
        public OutputCallback<TriangleIntersectResult> callback;
    }
}
