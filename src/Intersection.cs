using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Overlap tests between segments, capsules, spheres and triangles. A contact normal points
    /// from the triangle towards the other shape, so moving that shape by depth along the normal
    /// separates them; the contact position is the deepest point of the other shape.
    /// </summary>
    public static class Intersection
    {
        /// <summary>
        /// Finds where a segment first enters a capsule; t is the parameter along the segment (0
        /// at Origin, 1 at Origin + Delta). A segment starting inside the capsule hits at 0.
        /// </summary>
        public static bool SegmentCapsuleIntersection(out float t, Segment segment, CollisionCapsule capsule)
        {
            float radiusSq = capsule.Radius * capsule.Radius;
            Segment axis = new Segment(capsule.P1, capsule.P2 - capsule.P1);

            float axisT;
            if (Distance.PointSegmentDistanceSq(out axisT, segment.Origin, axis) <= radiusSq)
            {
                t = 0.0f;
                return true;
            }

            float best = float.MaxValue;

            // The cylinder side: solve |(m + t n) x d|^2 = r^2 |d|^2 for the entering root and
            // keep it only between the two end caps.
            Vector3 d = axis.Delta;
            Vector3 m = segment.Origin - capsule.P1;
            Vector3 n = segment.Delta;
            float dd = Vector3.Dot(d, d);
            float md = Vector3.Dot(m, d);
            float nd = Vector3.Dot(n, d);
            float a = dd * Vector3.Dot(n, n) - nd * nd;
            float b = dd * Vector3.Dot(m, n) - nd * md;
            float c = dd * (Vector3.Dot(m, m) - radiusSq) - md * md;
            if (a > JiggleMath.Epsilon)
            {
                float discriminant = b * b - a * c;
                if (discriminant >= 0.0f)
                {
                    float root = (-b - (float)Math.Sqrt(discriminant)) / a;
                    float along = md + root * nd;
                    if (root >= 0.0f && root <= 1.0f && along >= 0.0f && along <= dd)
                    {
                        best = root;
                    }
                }
            }

            // The two end caps.
            float capT;
            if (SegmentSphereIntersection(out capT, segment, capsule.P1, radiusSq) && capT < best)
            {
                best = capT;
            }
            if (SegmentSphereIntersection(out capT, segment, capsule.P2, radiusSq) && capT < best)
            {
                best = capT;
            }

            t = best;
            return best <= 1.0f;
        }

        /// <summary>
        /// Tests a capsule against the front side of a triangle.
        /// </summary>
        public static bool TriangleCapsuleIntesection(Triangle triangle, CollisionCapsule capsule, out float depth, out Vector3 normal, out Vector3 contactPos)
        {
            return TriangleSweptSphereIntersection(triangle, capsule.P1, capsule.P2, capsule.Radius, out depth, out normal, out contactPos);
        }

        /// <summary>
        /// Tests a sphere against the front side of a triangle.
        /// </summary>
        public static bool TriangleSphereIntesection(Triangle triangle, CollisionSphere sphere, out float depth, out Vector3 normal, out Vector3 contactPos)
        {
            return TriangleSweptSphereIntersection(triangle, sphere.Position, sphere.Position, sphere.Radius, out depth, out normal, out contactPos);
        }

        /// <summary>
        /// Tests the shape swept by a sphere of the given radius from p1 to p2 (a capsule, or a
        /// sphere when the points are equal) against a triangle. Triangles are one-sided: a shape
        /// whose nearest point lies behind the triangle's plane is left to the faces it is in
        /// front of. A shape whose deepest end lies over the triangle is pushed out along the
        /// triangle normal, even when that end has sunk behind the plane.
        /// </summary>
        private static bool TriangleSweptSphereIntersection(Triangle triangle, Vector3 p1, Vector3 p2, float radius,
            out float depth, out Vector3 normal, out Vector3 contactPos)
        {
            depth = 0.0f;
            normal = Vector3.Zero;
            contactPos = Vector3.Zero;

            Vector3 triangleNormal = triangle.Normal;
            if (triangleNormal == Vector3.Zero)
            {
                return false;
            }

            float d1 = Vector3.Dot(triangleNormal, p1 - triangle.P1);
            float d2 = Vector3.Dot(triangleNormal, p2 - triangle.P1);
            if ((d1 >= radius && d2 >= radius) || (d1 <= -radius && d2 <= -radius))
            {
                return false;
            }

            Vector3 deepest = d1 <= d2 ? p1 : p2;
            float deepestDist = Math.Min(d1, d2);

            if (PointInTriangle(deepest - deepestDist * triangleNormal, triangle, triangleNormal))
            {
                depth = radius - deepestDist;
                normal = triangleNormal;
                contactPos = deepest - radius * normal;
                return true;
            }

            Vector3 segmentPoint, trianglePoint;
            float distSq = SegmentTriangleDistanceSq(new Segment(p1, p2 - p1), triangle, triangleNormal, out segmentPoint, out trianglePoint);
            if (distSq >= radius * radius)
            {
                return false;
            }

            float dist = (float)Math.Sqrt(distSq);
            if (dist > JiggleMath.Epsilon)
            {
                if (Vector3.Dot(triangleNormal, segmentPoint - triangle.P1) < 0.0f)
                {
                    return false;
                }
                normal = (segmentPoint - trianglePoint) / dist;
                depth = radius - dist;
            }
            else
            {
                // The axis passes through the triangle.
                normal = triangleNormal;
                depth = radius - deepestDist;
            }

            contactPos = segmentPoint - radius * normal;
            return true;
        }

        /// <summary>
        /// Finds where a segment enters a sphere, given the squared radius.
        /// </summary>
        private static bool SegmentSphereIntersection(out float t, Segment segment, Vector3 centre, float radiusSq)
        {
            t = float.MaxValue;
            Vector3 m = segment.Origin - centre;
            float a = segment.Delta.LengthSquared();
            float b = Vector3.Dot(m, segment.Delta);
            float c = m.LengthSquared() - radiusSq;
            float discriminant = b * b - a * c;
            if (a < JiggleMath.EpsilonSquared || discriminant < 0.0f)
            {
                return false;
            }

            t = (-b - (float)Math.Sqrt(discriminant)) / a;
            return t >= 0.0f && t <= 1.0f;
        }

        /// <summary>
        /// Squared distance between a segment and a triangle, with the closest point on each.
        /// </summary>
        private static float SegmentTriangleDistanceSq(Segment segment, Triangle triangle, Vector3 triangleNormal,
            out Vector3 segmentPoint, out Vector3 trianglePoint)
        {
            Vector3 end = segment.GetEnd();

            // A segment crossing the plane inside the triangle touches it.
            float dOrigin = Vector3.Dot(triangleNormal, segment.Origin - triangle.P1);
            float dEnd = Vector3.Dot(triangleNormal, end - triangle.P1);
            if (dOrigin * dEnd < 0.0f)
            {
                Vector3 crossing = segment.GetPoint(dOrigin / (dOrigin - dEnd));
                if (PointInTriangle(crossing, triangle, triangleNormal))
                {
                    segmentPoint = trianglePoint = crossing;
                    return 0.0f;
                }
            }

            // Otherwise the closest pair includes an end of the segment or a point on an edge.
            segmentPoint = segment.Origin;
            trianglePoint = ClosestPointOnTriangle(segment.Origin, triangle);
            float bestDistSq = Vector3.DistanceSquared(segmentPoint, trianglePoint);

            Vector3 point = ClosestPointOnTriangle(end, triangle);
            float distSq = Vector3.DistanceSquared(end, point);
            if (distSq < bestDistSq)
            {
                bestDistSq = distSq;
                segmentPoint = end;
                trianglePoint = point;
            }

            for (int i = 0; i < 3; i++)
            {
                Vector3 edgeStart = i == 0 ? triangle.P1 : (i == 1 ? triangle.P2 : triangle.P3);
                Vector3 edgeEnd = i == 0 ? triangle.P2 : (i == 1 ? triangle.P3 : triangle.P1);
                Segment edge = new Segment(edgeStart, edgeEnd - edgeStart);

                float segmentT, edgeT;
                distSq = Distance.SegmentSegmentDistanceSq(out segmentT, out edgeT, segment, edge);
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    segmentPoint = segment.GetPoint(segmentT);
                    trianglePoint = edge.GetPoint(edgeT);
                }
            }

            return bestDistSq;
        }

        /// <summary>
        /// True when a point in the triangle's plane lies inside it or on its edges.
        /// </summary>
        private static bool PointInTriangle(Vector3 point, Triangle triangle, Vector3 triangleNormal)
        {
            return Vector3.Dot(Vector3.Cross(triangle.P2 - triangle.P1, point - triangle.P1), triangleNormal) >= 0.0f
                && Vector3.Dot(Vector3.Cross(triangle.P3 - triangle.P2, point - triangle.P2), triangleNormal) >= 0.0f
                && Vector3.Dot(Vector3.Cross(triangle.P1 - triangle.P3, point - triangle.P3), triangleNormal) >= 0.0f;
        }

        /// <summary>
        /// The point of the triangle nearest to a point, found from the Voronoi region the point
        /// falls in (a vertex, an edge or the face).
        /// </summary>
        private static Vector3 ClosestPointOnTriangle(Vector3 point, Triangle triangle)
        {
            Vector3 ab = triangle.P2 - triangle.P1;
            Vector3 ac = triangle.P3 - triangle.P1;
            Vector3 ap = point - triangle.P1;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0.0f && d2 <= 0.0f)
            {
                return triangle.P1;
            }

            Vector3 bp = point - triangle.P2;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0.0f && d4 <= d3)
            {
                return triangle.P2;
            }

            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0.0f && d1 >= 0.0f && d3 <= 0.0f)
            {
                return triangle.P1 + (d1 / (d1 - d3)) * ab;
            }

            Vector3 cp = point - triangle.P3;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0.0f && d5 <= d6)
            {
                return triangle.P3;
            }

            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0.0f && d2 >= 0.0f && d6 <= 0.0f)
            {
                return triangle.P1 + (d2 / (d2 - d6)) * ac;
            }

            float va = d3 * d6 - d5 * d4;
            if (va <= 0.0f && (d4 - d3) >= 0.0f && (d5 - d6) >= 0.0f)
            {
                return triangle.P2 + ((d4 - d3) / ((d4 - d3) + (d5 - d6))) * (triangle.P3 - triangle.P2);
            }

            float denom = 1.0f / (va + vb + vc);
            return triangle.P1 + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
