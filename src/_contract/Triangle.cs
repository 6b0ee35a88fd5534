// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public struct Triangle
    {
        public Triangle(Vector3 p1, Vector3 p2, Vector3 p3) { throw new NotImplementedException(); }
        public Vector3 P1, P2, P3;
        public Vector3 Normal { get { throw new NotImplementedException(); } }
        public Vector3 Centre { get { throw new NotImplementedException(); } }
        public BoundingBox GetTriangleBoundingBox() { throw new NotImplementedException(); }
    }
}
