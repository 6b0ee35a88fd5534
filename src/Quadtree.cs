using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// A quadtree of triangles for intersection queries.
    /// </summary>
    public class Quadtree
    {
        /// <summary>
        /// Gets the maximum depthr of the tree.
        /// </summary>
        public int MaxDepth
        {
            get { return maxDepth; }
        }

        /// <summary>
        /// Gets the maximum number of triangles per node.
        /// </summary>
        public int MaxTrianglesPerNode
        {
            get { return maxTrianglesPerNode; }
        }

        /// <summary>
        /// Gets a list of all triangles.
        /// </summary>
        public List<Triangle> Triangles
        {
            get { return triangles; }
        }

        /// <summary>
        /// Gets the list of indices intersecting the last query.
        /// </summary>
        public List<int> IntersectingTriangles
        {
            get { return intersectingTriangles; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="boundingBox">The bounding box.</param>
        /// <param name="maxDepth">The maximum depth.</param>
        /// <param name="maxTrianglesPerNode">The maximum number of triangles per node.</param>
        public Quadtree(BoundingBox boundingBox, int maxDepth, int maxTrianglesPerNode)
        {
            this.maxDepth = maxDepth;
            this.maxTrianglesPerNode = maxTrianglesPerNode;
            // The root starts at depth zero; the depth and per-node limits must be set before it
            // is built.
            rootNode = new QuadtreeNode(this, boundingBox, 0);
        }

        /// <summary>
        /// Adds a triangle to the hierarchy.
        /// </summary>
        /// <param name="triangle">The triangle to add.</param>
        public void AddTriangle(Triangle triangle)
        {
            // Triangles, their visit counters and the indices stored in nodes must stay in step;
            // the new triangle's index is its position in both lists.
            triangles.Add(triangle);
            // A new triangle starts at zero, which never equals the active counter once a query
            // has incremented it.
            intersectingTriangleCounters.Add(0);
            rootNode.AddTriangle(triangles.Count - 1);
        }

        /// <summary>
        /// Draws the tree for debugging.
        /// </summary>
        /// <param name="camera">The camera to use.</param>
        [System.Diagnostics.Conditional("DEBUG")]
        public void DrawDebug(Camera camera)
        {
            DebugDraw.Instance.Begin3D(Microsoft.Xna.Framework.Graphics.PrimitiveType.LineList, camera);
            rootNode.DrawDebug(camera);
            DebugDraw.Instance.End();
        }

        /// <summary>
        /// Increases the counter and does the necessary operations to prevent overflows.
        /// </summary>
        private void IncrementCounter()
        {
            // The counter identifies the current query; a triangle whose stored counter equals it
            // has already been reported, so queries never need to clear per-triangle state.
            intersectingCounter++;

            // overflow
            if (intersectingCounter == 0)
            {
                // After wrapping to zero, stored counters from old queries could match new values
                // again, so every triangle counter is reset before reuse.
                for (int j = 0; j < intersectingTriangleCounters.Count; j++)
                {
                    intersectingTriangleCounters[j] = 0;
                }

                // Zero is skipped because reset and freshly added triangles hold zero, which would
                // make them look already visited in this query.
                intersectingCounter++;
            }
        }

        /// <summary>
        /// Finds all triangles intersecting a ray.
        /// </summary>
        /// <param name="ray">The ray to cast.</param>
        /// <param name="maxDist">The maximum distance.</param>
        public void GetIntersectingTriangles(Ray ray, float maxDist)
        {
            // Incrementing first gives this query a fresh counter, so triangles stored in several
            // nodes are reported once through VisitTriangle.
            IncrementCounter();
            intersectingTriangles.Clear();
            rootNode.GetIntersectingTriangles(ray, maxDist);
        }

        /// <summary>
        /// Finds all triangles intersecting a bounding box.
        /// </summary>
        /// <param name="box">The bounding box.</param>
        public void GetIntersectingTriangles(BoundingBox box)
        {
            IncrementCounter();
            intersectingTriangles.Clear();
            rootNode.GetIntersectingTriangles(box);
        }

        /// <summary>
        /// Checks if a triangle has already been intersected in the current query.
        /// </summary>
        /// <param name="index">The triangle's index.</param>
        /// <returns>True for the first intersection of this triangle index and false 
        /// otherwise.</returns>
        public bool VisitTriangle(int index)
        {
            // Returns true only once per triangle per query; a node that finds the triangle again
            // gets false and skips it.
            if (intersectingTriangleCounters[index] != intersectingCounter)
            {
                intersectingTriangleCounters[index] = intersectingCounter;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Performs a ray cast and finds the closest triangle hit from its front side.
        /// </summary>
        /// <param name="ray">The ray.</param>
        /// <param name="maxDist">The max. distance.</param>
        /// <param name="hitDist">The output distance to the intersection.</param>
        /// <param name="normal">The output normal to the intersecting triangle.</param>
        /// <returns>True if something is intersected and false otherwise.</returns>
        public bool RayCast(Ray ray, float maxDist, 
            out float hitDist, out Vector3 normal)
        {
            // Resets visited state and the stored closest hit, so results from an earlier cast do
            // not leak into this one.
            IncrementCounter();
            ClosestIntersection = null;
            return rootNode.RayCast(ray, maxDist, out hitDist, out normal);
        }

        private QuadtreeNode rootNode;
        private List<Triangle> triangles = new List<Triangle>();
        private List<int> intersectingTriangles = new List<int>();
        private List <int> intersectingTriangleCounters = new List<int>();
        private int intersectingCounter;
        private int maxDepth = 5;
        private int maxTrianglesPerNode = 100;
        public RayIntersection? ClosestIntersection = null;
    }
}
