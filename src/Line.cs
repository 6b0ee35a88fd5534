using System.Linq;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Represents a 3D line (i.e. like a ray, but extends in both directions)
    /// </summary>
    public struct Line
    {
        public Vector3 Origin;
        public Vector3 Dir;

        /// <summary>
        /// Constructs a line from the specified origin and direction
        /// </summary>
        /// <param name="origin">The origin of the ray</param>
        /// <param name="dir">The direction of the ray</param>
        public Line(Vector3 origin, Vector3 dir)
        {
            this.Origin = origin;
            this.Dir = dir;
        }

        /// <summary>
        /// Gets the point at t along the line
        /// </summary>
        public Vector3 GetOrigin(float t)
        {
            return new Vector3(Origin.X + t * Dir.X, Origin.Y + t * Dir.Y, Origin.Z + t * Dir.Z);
        }
    }
}
