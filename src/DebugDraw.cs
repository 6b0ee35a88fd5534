using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Draws coloured debug lines and triangles. Shapes are added between a Begin2D or Begin3D and
    /// End, which draws them all at once as the primitive type given to Begin; the Draw helpers
    /// add line pairs, except DrawTriangle and DrawRectangle, which add triangles. 2D positions are
    /// in pixels from the top left of the viewport.
    /// </summary>
    public class DebugDraw : ComponentBase<DebugDraw>
    {
        const int CircleSegments = 16;

        BasicEffect effect;
        PrimitiveType primitiveType;
        VertexPositionColor[] vertices = new VertexPositionColor[1024];
        int vertexCount;
        Vector3[] boxCorners = new Vector3[8];

        public override void Initialize()
        {
            base.Initialize();

            effect = new BasicEffect(Game.Instance.GraphicsDevice);
            effect.VertexColorEnabled = true;
        }

        public void Begin2D(PrimitiveType primitiveType)
        {
            Viewport viewport = Game.Instance.GraphicsDevice.Viewport;
            effect.View = Matrix.Identity;
            effect.Projection = Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0, 0, 1);
            Begin(primitiveType);
        }

        public void Begin3D(PrimitiveType primitiveType, Camera camera)
        {
            effect.View = camera.ViewMatrix;
            effect.Projection = camera.ProjectionMatrix;
            Begin(primitiveType);
        }

        public void End()
        {
            int primitiveCount = 0;
            switch (primitiveType)
            {
                case PrimitiveType.LineList:
                    primitiveCount = vertexCount / 2;
                    break;
                case PrimitiveType.LineStrip:
                    primitiveCount = vertexCount - 1;
                    break;
                case PrimitiveType.TriangleList:
                    primitiveCount = vertexCount / 3;
                    break;
                case PrimitiveType.TriangleStrip:
                    primitiveCount = vertexCount - 2;
                    break;
            }

            if (primitiveCount > 0)
            {
                effect.CurrentTechnique.Passes[0].Apply();
                Game.Instance.GraphicsDevice.DrawUserPrimitives(primitiveType, vertices, 0, primitiveCount);
            }
            vertexCount = 0;
        }

        public void AddVertex(Vector3 position, Color color)
        {
            if (vertexCount == vertices.Length)
            {
                Array.Resize(ref vertices, vertices.Length * 2);
            }
            vertices[vertexCount].Position = position;
            vertices[vertexCount].Color = color;
            vertexCount++;
        }

        public void DrawLine(Vector3 start, Vector3 end, Color color)
        {
            AddVertex(start, color);
            AddVertex(end, color);
        }

        public void DrawLine(Vector2 start, Vector2 end, Color color)
        {
            AddVertex(new Vector3(start, 0), color);
            AddVertex(new Vector3(end, 0), color);
        }

        public void DrawTriangle(Vector3 p1, Vector3 p2, Vector3 p3, Color color)
        {
            AddVertex(p1, color);
            AddVertex(p2, color);
            AddVertex(p3, color);
        }

        /// <summary>
        /// The edges of a box given as a CollisionBox is: its corner at position, turned about
        /// that corner.
        /// </summary>
        public void DrawBox(Vector3 position, Vector3 sides, Quaternion orientation, Color color)
        {
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) != 0 ? sides.X : 0, (i & 2) != 0 ? sides.Y : 0, (i & 4) != 0 ? sides.Z : 0);
                boxCorners[i] = position + Vector3.Transform(corner, orientation);
            }

            // Each edge joins two corners that differ in one axis bit.
            for (int i = 0; i < 8; i++)
            {
                for (int bit = 1; bit < 8; bit <<= 1)
                {
                    if ((i & bit) == 0)
                    {
                        DrawLine(boxCorners[i], boxCorners[i | bit], color);
                    }
                }
            }
        }

        /// <summary>
        /// A sphere as its three circles about the X, Y and Z axes.
        /// </summary>
        public void DrawSphere(Vector3 position, float radius, Color color)
        {
            DrawCircle(position, radius * Vector3.UnitX, radius * Vector3.UnitY, color);
            DrawCircle(position, radius * Vector3.UnitY, radius * Vector3.UnitZ, color);
            DrawCircle(position, radius * Vector3.UnitZ, radius * Vector3.UnitX, color);
        }

        /// <summary>
        /// A capsule as the spheres at its ends and four lines along its side.
        /// </summary>
        public void DrawCapsule(Vector3 start, Vector3 end, float radius, Color color)
        {
            DrawSphere(start, radius, color);
            DrawSphere(end, radius, color);

            Vector3 axis = end - start;
            Vector3 side = Vector3.Cross(axis, Vector3.UnitX);
            if (!Util.SafeNormalize(ref side))
            {
                side = Vector3.UnitZ;
            }
            Vector3 otherSide = Vector3.Cross(axis, side);
            Util.SafeNormalize(ref otherSide);

            DrawLine(start + radius * side, end + radius * side, color);
            DrawLine(start - radius * side, end - radius * side, color);
            DrawLine(start + radius * otherSide, end + radius * otherSide, color);
            DrawLine(start - radius * otherSide, end - radius * otherSide, color);
        }

        /// <summary>
        /// A filled rectangle as two triangles, wound to face a 2D view.
        /// </summary>
        public void DrawRectangle(Vector2 topLeft, Vector2 bottomRight, Color color)
        {
            Vector3 a = new Vector3(topLeft, 0);
            Vector3 b = new Vector3(bottomRight.X, topLeft.Y, 0);
            Vector3 c = new Vector3(bottomRight, 0);
            Vector3 d = new Vector3(topLeft.X, bottomRight.Y, 0);
            DrawTriangle(a, b, c, color);
            DrawTriangle(a, c, d, color);
        }

        void Begin(PrimitiveType primitiveType)
        {
            this.primitiveType = primitiveType;
            vertexCount = 0;
        }

        void DrawCircle(Vector3 centre, Vector3 axis1, Vector3 axis2, Color color)
        {
            Vector3 previous = centre + axis1;
            for (int i = 1; i <= CircleSegments; i++)
            {
                float angle = MathHelper.TwoPi * i / CircleSegments;
                Vector3 next = centre + (float)Math.Cos(angle) * axis1 + (float)Math.Sin(angle) * axis2;
                DrawLine(previous, next, color);
                previous = next;
            }
        }
    }

    /// <summary>
    /// Struct describing a single debug line, which should be rendered using the DebugDraw class.
    /// </summary>
    internal struct DebugLine
    {
        /// <summary>
        /// The line is drawn until time exceeds lifetime, then removed.
        /// </summary>
        public Vector3 start;
        public Vector3 end;
        public Color color;
        public TimeSpan lifetime;
        public TimeSpan time;
    }

    /// <summary>
    /// Struct describing a single debug message, which should be rendered using the DebugDraw class.
    /// </summary>
    internal struct DebugText
    {
        /// <summary>
        /// The message is shown until time exceeds lifetime.
        /// </summary>
        public string message;
        public TimeSpan lifetime;
        public TimeSpan time;
    }
}
