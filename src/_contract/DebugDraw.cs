// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class DebugDraw : ComponentBase<DebugDraw>
    {
        public void Begin2D(PrimitiveType primitiveType) { throw new NotImplementedException(); }
        public void Begin3D(PrimitiveType primitiveType, Camera camera) { throw new NotImplementedException(); }
        public void End() { throw new NotImplementedException(); }
        public void AddVertex(Vector3 position, Color color) { throw new NotImplementedException(); }
        public void DrawLine(Vector3 start, Vector3 end, Color color) { throw new NotImplementedException(); }
        public void DrawLine(Vector2 start, Vector2 end, Color color) { throw new NotImplementedException(); }
        public void DrawTriangle(Vector3 p1, Vector3 p2, Vector3 p3, Color color) { throw new NotImplementedException(); }
        public void DrawBox(Vector3 position, Vector3 sides, Quaternion orientation, Color color) { throw new NotImplementedException(); }
        public void DrawSphere(Vector3 position, float radius, Color color) { throw new NotImplementedException(); }
        public void DrawCapsule(Vector3 start, Vector3 end, float radius, Color color) { throw new NotImplementedException(); }
        public void DrawRectangle(Vector2 topLeft, Vector2 bottomRight, Color color) { throw new NotImplementedException(); }
    }
}
