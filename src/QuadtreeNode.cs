using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// A node of a Quadtree. The tree splits its box in X and Z only, so every node keeps the full
    /// height of the root box. Triangles live in the leaves, in every leaf their bounds overlap,
    /// which is why queries report each index once through Quadtree.VisitTriangle.
    /// </summary>
    class QuadtreeNode
    {
        private Quadtree quadtree;
        private BoundingBox boundingBox;
        private int depth;
        private List<int> triangleIndices = new List<int>();
        private QuadtreeNode[] children;

        public QuadtreeNode(Quadtree quadtree, BoundingBox boundingBox, int depth)
        {
            this.quadtree = quadtree;
            this.boundingBox = boundingBox;
            this.depth = depth;
        }

        /// <summary>
        /// Adds a triangle to every leaf below this node that it overlaps. A leaf holding more than
        /// MaxTrianglesPerNode triangles splits into four, unless it is at MaxDepth.
        /// </summary>
        public void AddTriangle(int index)
        {
            if (children != null)
            {
                BoundingBox triangleBox = quadtree.Triangles[index].GetTriangleBoundingBox();
                foreach (QuadtreeNode child in children)
                {
                    if (child.OverlapsXZ(triangleBox))
                    {
                        child.AddTriangle(index);
                    }
                }
                return;
            }

            triangleIndices.Add(index);

            if (triangleIndices.Count > quadtree.MaxTrianglesPerNode && depth < quadtree.MaxDepth)
            {
                Vector3 min = boundingBox.Min;
                Vector3 max = boundingBox.Max;
                Vector3 centre = (min + max) * 0.5f;

                children = new QuadtreeNode[4];
                children[0] = new QuadtreeNode(quadtree, new BoundingBox(new Vector3(min.X, min.Y, min.Z), new Vector3(centre.X, max.Y, centre.Z)), depth + 1);
                children[1] = new QuadtreeNode(quadtree, new BoundingBox(new Vector3(centre.X, min.Y, min.Z), new Vector3(max.X, max.Y, centre.Z)), depth + 1);
                children[2] = new QuadtreeNode(quadtree, new BoundingBox(new Vector3(min.X, min.Y, centre.Z), new Vector3(centre.X, max.Y, max.Z)), depth + 1);
                children[3] = new QuadtreeNode(quadtree, new BoundingBox(new Vector3(centre.X, min.Y, centre.Z), new Vector3(max.X, max.Y, max.Z)), depth + 1);

                List<int> indices = triangleIndices;
                triangleIndices = null;
                foreach (int triangleIndex in indices)
                {
                    AddTriangle(triangleIndex);
                }
            }
        }

        /// <summary>
        /// Adds to Quadtree.IntersectingTriangles every triangle whose bounds the ray crosses in X
        /// and Z within maxDistance, at any height. The caller tests the candidates itself.
        /// </summary>
        public void GetIntersectingTriangles(Ray ray, float maxDistance)
        {
            if (!RayCrossesXZ(ray, maxDistance, boundingBox))
            {
                return;
            }

            if (children != null)
            {
                foreach (QuadtreeNode child in children)
                {
                    child.GetIntersectingTriangles(ray, maxDistance);
                }
                return;
            }

            foreach (int index in triangleIndices)
            {
                if (quadtree.VisitTriangle(index) && RayCrossesXZ(ray, maxDistance, quadtree.Triangles[index].GetTriangleBoundingBox()))
                {
                    quadtree.IntersectingTriangles.Add(index);
                }
            }
        }

        /// <summary>
        /// Adds to Quadtree.IntersectingTriangles every triangle whose bounding box intersects the
        /// box.
        /// </summary>
        public void GetIntersectingTriangles(BoundingBox box)
        {
            if (!boundingBox.Intersects(box))
            {
                return;
            }

            if (children != null)
            {
                foreach (QuadtreeNode child in children)
                {
                    child.GetIntersectingTriangles(box);
                }
                return;
            }

            foreach (int index in triangleIndices)
            {
                if (quadtree.VisitTriangle(index) && quadtree.Triangles[index].GetTriangleBoundingBox().Intersects(box))
                {
                    quadtree.IntersectingTriangles.Add(index);
                }
            }
        }

        /// <summary>
        /// Finds the closest triangle the ray hits from its front side within maxDistance and
        /// keeps it in Quadtree.ClosestIntersection. hitDistance is in units of ray.Direction and
        /// normal is the triangle's normal.
        /// </summary>
        public bool RayCast(Ray ray, float maxDistance, out float hitDistance, out Vector3 normal)
        {
            float? entry = ray.Intersects(boundingBox);
            float limit = quadtree.ClosestIntersection.HasValue ? quadtree.ClosestIntersection.Value.hitDist : maxDistance;

            // Nodes the ray enters only beyond the best hit so far cannot improve on it.
            if (entry.HasValue && entry.Value <= limit)
            {
                if (children != null)
                {
                    foreach (QuadtreeNode child in children)
                    {
                        child.RayCast(ray, maxDistance, out hitDistance, out normal);
                    }
                }
                else
                {
                    foreach (int index in triangleIndices)
                    {
                        float distance;
                        if (quadtree.VisitTriangle(index) && RayTriangle(ray, quadtree.Triangles[index], out distance) && distance <= limit)
                        {
                            limit = distance;
                            quadtree.ClosestIntersection = new RayIntersection { hitDist = distance, triangleIndex = index };
                        }
                    }
                }
            }

            if (quadtree.ClosestIntersection.HasValue)
            {
                hitDistance = quadtree.ClosestIntersection.Value.hitDist;
                normal = quadtree.Triangles[quadtree.ClosestIntersection.Value.triangleIndex].Normal;
                return true;
            }

            hitDistance = 0.0f;
            normal = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Draws the outline of every leaf; the caller has begun a 3D line list.
        /// </summary>
        public void DrawDebug(Camera camera)
        {
            if (children != null)
            {
                foreach (QuadtreeNode child in children)
                {
                    child.DrawDebug(camera);
                }
                return;
            }

            DebugDraw.Instance.DrawBox(boundingBox.Min, boundingBox.Max - boundingBox.Min, Quaternion.Identity, Color.Yellow);
        }

        private bool OverlapsXZ(BoundingBox box)
        {
            return box.Min.X <= boundingBox.Max.X && box.Max.X >= boundingBox.Min.X
                && box.Min.Z <= boundingBox.Max.Z && box.Max.Z >= boundingBox.Min.Z;
        }

        /// <summary>
        /// True when the ray passes over the box's X/Z rectangle between 0 and maxDistance.
        /// </summary>
        private static bool RayCrossesXZ(Ray ray, float maxDistance, BoundingBox box)
        {
            float enter = 0.0f;
            float exit = maxDistance;

            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? ray.Position.X : ray.Position.Z;
                float d = axis == 0 ? ray.Direction.X : ray.Direction.Z;
                float min = axis == 0 ? box.Min.X : box.Min.Z;
                float max = axis == 0 ? box.Max.X : box.Max.Z;

                if (Math.Abs(d) < JiggleMath.Epsilon)
                {
                    if (o < min || o > max)
                    {
                        return false;
                    }
                    continue;
                }

                float t0 = (min - o) / d;
                float t1 = (max - o) / d;
                enter = Math.Max(enter, Math.Min(t0, t1));
                exit = Math.Min(exit, Math.Max(t0, t1));
                if (enter > exit)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ray against the front side of a triangle; a ray arriving from behind or along the plane
        /// misses.
        /// </summary>
        private static bool RayTriangle(Ray ray, Triangle triangle, out float distance)
        {
            distance = 0.0f;
            Vector3 edge1 = triangle.P2 - triangle.P1;
            Vector3 edge2 = triangle.P3 - triangle.P1;
            Vector3 p = Vector3.Cross(ray.Direction, edge2);
            float determinant = Vector3.Dot(edge1, p);

            // The determinant is the negative of the direction's component along the unnormalised
            // normal, so only rays heading into the front face have it positive.
            if (determinant < JiggleMath.Epsilon)
            {
                return false;
            }

            Vector3 s = ray.Position - triangle.P1;
            float u = Vector3.Dot(s, p);
            if (u < 0.0f || u > determinant)
            {
                return false;
            }

            Vector3 q = Vector3.Cross(s, edge1);
            float v = Vector3.Dot(ray.Direction, q);
            if (v < 0.0f || u + v > determinant)
            {
                return false;
            }

            distance = Vector3.Dot(edge2, q) / determinant;
            return distance >= 0.0f;
        }
    }
}
