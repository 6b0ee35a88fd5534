/*
 * Places each decal as a flat quad of two triangles, six vertices, centred on the decal origin and
 * oriented by the given rotation, and evicts the oldest decal once maxElements are live.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Sollevia
{
    public class SimpleDecalGroup : DecalGroup
    {
        public override void Initialize(string textureName, int maxElements, Vector2 decalSize)
        {
            // maxVertices must be known before the base allocates its buffer, and being a multiple
            // of 6 lets each quad fit before the array end.
            maxVertices = maxElements * 6;
            vertices = new VertexDecal[maxVertices];

            base.Initialize(textureName, maxElements, decalSize);
        }

        public override void AddDecal(Vector3 position, Quaternion orientation)
        {
            // At capacity the oldest decal is evicted first, freeing exactly the six vertices this
            // one takes.
            if (decals.Count >= maxElements) RemoveDecal();

            // Start and count are always multiples of 6 here, so decalEnd + 5 never passes
            // maxVertices - 1.
            int decalEnd = (startVertex + numVertices) % maxVertices;

            vertices[decalEnd + 0].TextureCoordinate = new Vector2(0, 0);
            vertices[decalEnd + 1].TextureCoordinate = new Vector2(1, 0);
            vertices[decalEnd + 2].TextureCoordinate = new Vector2(1, 1);
            vertices[decalEnd + 3].TextureCoordinate = new Vector2(0, 0);
            vertices[decalEnd + 4].TextureCoordinate = new Vector2(1, 1);
            vertices[decalEnd + 5].TextureCoordinate = new Vector2(0, 1);

            Vector3 normal = Vector3.Transform(Vector3.UnitZ, orientation);

            Vector3 localPos = new Vector3();
            for (int i = 0; i < 6; i++)
            {
                Vector2 texCoord = vertices[decalEnd + i].TextureCoordinate;
                // Coordinates are offset by the origin, (0.5, 0.5) by default, and scaled: with
                // decalSize (2, 2), texture coordinate (1, 1) maps to local (1, 1) and (0, 0) to
                // (-1, -1).
                localPos.X = (texCoord.X - decalOrigin.X) * decalSize.X;
                localPos.Y = (texCoord.Y - decalOrigin.Y) * decalSize.Y;

                vertices[decalEnd + i].Position = position + Vector3.Transform(localPos, orientation);
                vertices[decalEnd + i].Normal = normal;
                vertices[decalEnd + i].Color = Color.White;
            }

            numVertices += 6;

            Decal decal;
            decal.position = position;
            decal.orientation = orientation;
            decal.creationTime = Game.Instance.LocalLevelTime;
            decal.startVertex = decalEnd;
            decal.numVertices = 6;

            decals.Enqueue(decal);
        }
    }
}
