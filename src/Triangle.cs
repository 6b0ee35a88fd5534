using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// A triangle in world space. Its front face is the side from which P1, P2, P3 run
    /// counter-clockwise; the normal points out of that side.
    /// </summary>
    public struct Triangle
    {
        public Vector3 P1;
        public Vector3 P2;
        public Vector3 P3;

        public Triangle(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            this.P1 = p1;
            this.P2 = p2;
            this.P3 = p3;
        }

        /// <summary>
        /// The unit normal of the front face, or zero for a triangle with no area.
        /// </summary>
        public Vector3 Normal
        {
            get
            {
                Vector3 normal = Vector3.Cross(P2 - P1, P3 - P1);
                JiggleMath.NormalizeSafe(ref normal);
                return normal;
            }
        }

        public Vector3 Centre
        {
            get { return (P1 + P2 + P3) / 3.0f; }
        }

        public BoundingBox GetTriangleBoundingBox()
        {
            return new BoundingBox(Vector3.Min(Vector3.Min(P1, P2), P3), Vector3.Max(Vector3.Max(P1, P2), P3));
        }
    }
}
