/*
 * Bundles a box, an integer of caller data and the callback that receives BoxIntersectResult
 * outputs.
 */
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public struct BoxIntersectQuery
    {
        public BoundingBox box;
        public int userData;
        public OutputCallback<BoxIntersectResult> callback;
    }
}
