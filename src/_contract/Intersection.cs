// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public static class Intersection
    {
        public static bool SegmentCapsuleIntersection(out float t, Segment segment, CollisionCapsule capsule) { throw new NotImplementedException(); }
        public static bool TriangleCapsuleIntesection(Triangle triangle, CollisionCapsule capsule, out float depth, out Vector3 normal, out Vector3 contactPos) { throw new NotImplementedException(); }
        public static bool TriangleSphereIntesection(Triangle triangle, CollisionSphere sphere, out float depth, out Vector3 normal, out Vector3 contactPos) { throw new NotImplementedException(); }
    }
}
