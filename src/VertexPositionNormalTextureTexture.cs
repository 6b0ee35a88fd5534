using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// The element offsets follow the field order: 12 bytes for Position, 12 for Normal, then two
    /// 8-byte Vector2 fields, for a 40-byte stride. The second coordinate set is texture
    /// coordinate 1.
    /// </summary>
    struct VertexPositionNormalTextureTexture : IVertexType
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate1;
        public Vector2 TextureCoordinate2;

        public VertexPositionNormalTextureTexture(Vector3 position, Vector3 normal, Vector2 textureCoordinate1, Vector2 textureCoordinate2)
        {
            Position = position;
            Normal = normal;
            TextureCoordinate1 = textureCoordinate1;
            TextureCoordinate2 = textureCoordinate2;
        }

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }

        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(32, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1)
        );
    }
}
