// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public static class Distance
    {
        public static float PointSegmentDistanceSq(out float t, Vector3 point, Segment segment) { throw new NotImplementedException(); }
        public static float SegmentSegmentDistanceSq(out float t0, out float t1, Segment s0, Segment s1) { throw new NotImplementedException(); }
        public static float PointBoxDistanceSq(Vector3 point, CollisionBox box, out float x, out float y, out float z) { throw new NotImplementedException(); }
        public static float SegmentBoxDistanceSq(out float segT, out float u, out float v, out float w, Segment segment, CollisionBox box) { throw new NotImplementedException(); }
    }
}
