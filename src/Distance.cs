using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Squared distances between points, segments and boxes. Segment parameters run from 0 at
    /// Origin to 1 at Origin + Delta and are clamped to that range.
    /// </summary>
    public static class Distance
    {
        /// <summary>
        /// Squared distance from a point to a segment; t is the parameter of the closest segment
        /// point.
        /// </summary>
        public static float PointSegmentDistanceSq(out float t, Vector3 point, Segment segment)
        {
            Vector3 toPoint = point - segment.Origin;
            float lengthSq = segment.Delta.LengthSquared();

            // A segment with no length is a point, so its start is the closest point.
            if (lengthSq < JiggleMath.EpsilonSquared)
            {
                t = 0.0f;
                return toPoint.LengthSquared();
            }

            t = MathHelper.Clamp(Vector3.Dot(toPoint, segment.Delta) / lengthSq, 0.0f, 1.0f);
            return Vector3.DistanceSquared(point, segment.GetPoint(t));
        }

        /// <summary>
        /// Squared distance between two segments; t0 and t1 are the parameters of the closest
        /// points on s0 and s1.
        /// </summary>
        public static float SegmentSegmentDistanceSq(out float t0, out float t1, Segment s0, Segment s1)
        {
            Vector3 r = s0.Origin - s1.Origin;
            float a = s0.Delta.LengthSquared();
            float e = s1.Delta.LengthSquared();
            float f = Vector3.Dot(s1.Delta, r);

            if (a < JiggleMath.EpsilonSquared && e < JiggleMath.EpsilonSquared)
            {
                // Both segments are points.
                t0 = t1 = 0.0f;
                return r.LengthSquared();
            }

            if (a < JiggleMath.EpsilonSquared)
            {
                // The first segment is a point.
                t0 = 0.0f;
                t1 = MathHelper.Clamp(f / e, 0.0f, 1.0f);
            }
            else
            {
                float c = Vector3.Dot(s0.Delta, r);
                if (e < JiggleMath.EpsilonSquared)
                {
                    // The second segment is a point.
                    t1 = 0.0f;
                    t0 = MathHelper.Clamp(-c / a, 0.0f, 1.0f);
                }
                else
                {
                    float b = Vector3.Dot(s0.Delta, s1.Delta);
                    float denom = a * e - b * b;

                    // Parallel segments have no single closest pair, so the search starts from
                    // the start of s0.
                    if (denom > JiggleMath.Epsilon * a * e)
                    {
                        t0 = MathHelper.Clamp((b * f - c * e) / denom, 0.0f, 1.0f);
                    }
                    else
                    {
                        t0 = 0.0f;
                    }

                    // The closest point on s1 to s0's point; when it falls off either end of s1,
                    // s0's parameter is recomputed for that end.
                    t1 = (b * t0 + f) / e;
                    if (t1 < 0.0f)
                    {
                        t1 = 0.0f;
                        t0 = MathHelper.Clamp(-c / a, 0.0f, 1.0f);
                    }
                    else if (t1 > 1.0f)
                    {
                        t1 = 1.0f;
                        t0 = MathHelper.Clamp((b - c) / a, 0.0f, 1.0f);
                    }
                }
            }

            return Vector3.DistanceSquared(s0.GetPoint(t0), s1.GetPoint(t1));
        }

        /// <summary>
        /// Squared distance from a point to a box. The closest box point (x, y, z) is given in the
        /// box's own frame, relative to its centre: rotate it by the box's Rotation and add
        /// GetCentre() to get it in world space.
        /// </summary>
        public static float PointBoxDistanceSq(Vector3 point, CollisionBox box, out float x, out float y, out float z)
        {
            Vector3 localPoint = ToBoxFrame(point, box);
            Vector3 halfSideLengths = box.GetHalfSideLengths();
            Vector3 closest = Vector3.Clamp(localPoint, -halfSideLengths, halfSideLengths);

            x = closest.X;
            y = closest.Y;
            z = closest.Z;
            return Vector3.DistanceSquared(localPoint, closest);
        }

        /// <summary>
        /// Squared distance from a segment to a box. segT is the parameter of the closest segment
        /// point; (u, v, w) is the closest box point in the box's frame relative to its centre,
        /// as in PointBoxDistanceSq.
        /// </summary>
        public static float SegmentBoxDistanceSq(out float segT, out float u, out float v, out float w, Segment segment, CollisionBox box)
        {
            Vector3 origin = ToBoxFrame(segment.Origin, box);
            Vector3 delta = Vector3.Transform(segment.Delta, Quaternion.Inverse(box.Rotation));
            Vector3 half = box.GetHalfSideLengths();

            // The squared distance along the segment is convex and, between the parameters where
            // the segment crosses a face plane, quadratic. Each piece is minimised in closed form.
            float[] breaks = new float[8];
            int numBreaks = 0;
            breaks[numBreaks++] = 0.0f;
            breaks[numBreaks++] = 1.0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = GetAxis(origin, axis);
                float d = GetAxis(delta, axis);
                if (d != 0.0f)
                {
                    float tMin = (-GetAxis(half, axis) - o) / d;
                    float tMax = (GetAxis(half, axis) - o) / d;
                    if (tMin > 0.0f && tMin < 1.0f) breaks[numBreaks++] = tMin;
                    if (tMax > 0.0f && tMax < 1.0f) breaks[numBreaks++] = tMax;
                }
            }
            Array.Sort(breaks, 0, numBreaks);

            float bestT = 0.0f;
            float bestDistSq = float.MaxValue;
            for (int i = 0; i < numBreaks - 1; i++)
            {
                float t0 = breaks[i];
                float t1 = breaks[i + 1];
                float middle = 0.5f * (t0 + t1);

                // On this piece every axis is either inside its slab (no distance) or outside one
                // face, adding (o + t d - face)^2; the sum is least at t = -b / a.
                float a = 0.0f;
                float b = 0.0f;
                for (int axis = 0; axis < 3; axis++)
                {
                    float o = GetAxis(origin, axis);
                    float d = GetAxis(delta, axis);
                    float h = GetAxis(half, axis);
                    float p = o + middle * d;
                    float face = p < -h ? -h : (p > h ? h : p);
                    if (face != p)
                    {
                        a += d * d;
                        b += d * (o - face);
                    }
                }

                float t = a > 0.0f ? MathHelper.Clamp(-b / a, t0, t1) : t0;
                float distSq = Vector3.DistanceSquared(origin + t * delta, Vector3.Clamp(origin + t * delta, -half, half));
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    bestT = t;
                }
            }

            Vector3 segmentPoint = origin + bestT * delta;
            Vector3 closest = Vector3.Clamp(segmentPoint, -half, half);
            segT = bestT;
            u = closest.X;
            v = closest.Y;
            w = closest.Z;
            return Vector3.DistanceSquared(segmentPoint, closest);
        }

        /// <summary>
        /// Moves a world point into the box's frame, with the box centre at the origin.
        /// </summary>
        private static Vector3 ToBoxFrame(Vector3 point, CollisionBox box)
        {
            return Vector3.Transform(point - box.GetCentre(), Quaternion.Inverse(box.Rotation));
        }

        private static float GetAxis(Vector3 vector, int axis)
        {
            return axis == 0 ? vector.X : (axis == 1 ? vector.Y : vector.Z);
        }
    }
}
