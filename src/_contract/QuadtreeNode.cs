// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    class QuadtreeNode
    {
        public QuadtreeNode(Quadtree quadtree, BoundingBox box, int depth) { throw new NotImplementedException(); }
        public void AddTriangle(int index) { throw new NotImplementedException(); }
        public void GetIntersectingTriangles(Ray ray, float maxDistance) { throw new NotImplementedException(); }
        public void GetIntersectingTriangles(BoundingBox box) { throw new NotImplementedException(); }
        public bool RayCast(Ray ray, float maxDistance, out float hitDistance, out Vector3 normal) { throw new NotImplementedException(); }
        public void DrawDebug(Camera camera) { throw new NotImplementedException(); }
    }
}
