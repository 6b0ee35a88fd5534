/*
 * Tells the graphics device how each VertexDecal's fields are laid out in the vertex buffer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    // Custom vertex structure for drawing textured decals.
    // Used by DecalManager to display decals with little overhead
    public struct VertexDecal : IVertexType
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Color Color;
        public Vector2 TextureCoordinate;

        /// <summary>
        /// Offsets follow the field order: two 12-byte Vector3s at 0 and 12, a 4-byte packed Color
        /// at 24 and an 8-byte Vector2 at 28, giving the 36-byte stride.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            36,
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(28, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
        );

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }
    }
}
