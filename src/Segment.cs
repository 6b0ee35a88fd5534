using System.Linq;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// A line piece stored as start plus offset to its end.
    /// </summary>
    public struct Segment
    {
        public Vector3 Origin;
        public Vector3 Delta;

        /// <summary>
        /// Constructs a segment from the specified origin and direction.
        /// </summary>
        /// <param name="origin">The origin of the segment</param>
        /// <param name="delta">The delta to the segment's end. End = Origin + Delta.</param>
        public Segment(Vector3 origin, Vector3 delta)
        {
            this.Origin = origin;
            this.Delta = delta;
        }

        /// <summary>
        /// Gets the point t along the segment, where 0 gives the start and 1
        /// gives the end.
        /// </summary>
        /// <param name="t">The t to get the point for</param>
        /// <param name="point">The output point</param>
        public void GetPoint(float t, out Vector3 point)
        {
            // t is not clamped, so values outside 0..1 extrapolate past the ends. Example: Origin
            // (1,0,0), Delta (2,0,0), t 0.5 gives (2,0,0).
            point = new Vector3(t * Delta.X, t * Delta.Y, t * Delta.Z);
            point.X += Origin.X;
            point.Y += Origin.Y;
            point.Z += Origin.Z;
        }

        /// <summary>
        /// Gets the point t along the segment, where 0 gives the start and 1
        /// gives the end.
        /// </summary>
        /// <param name="t">The t to get the point for</param>
        public Vector3 GetPoint(float t)
        {
            var point = new Vector3(t * Delta.X, t * Delta.Y, t * Delta.Z);
            point.X += Origin.X;
            point.Y += Origin.Y;
            point.Z += Origin.Z;
            return point;
        }

        /// <summary>
        /// Gets the end of the segment.
        /// </summary>
        public Vector3 GetEnd()
        {
            return new Vector3(Delta.X + Origin.X, Delta.Y + Origin.Y, Delta.Z + Origin.Z);
        }
    }
}
