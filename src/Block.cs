using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Represents a single block.
    /// </summary>
    /// <remarks>As entities, the center of a block is at Position = Vector3.Zero</remarks>
    public class Block : Entity
    {
        /// <summary>
        /// Creates a new Block.
        /// </summary>
        public Block(string blockTypeName, int blockRotation)
        {
            this.blockTypeName = blockTypeName;
            this.blockRotation = blockRotation;

            // A block's section grid is sized from its type's Width and Height, and only cell [0,
            // 0] is ever filled.
            BlockType blockType = ComponentBase<BlockManager>.Instance.GetBlockType(blockTypeName);

            string theme = Game.Instance.Theme.ToString();
            // The model path is "Blocks/<theme>/<mesh>", and "Blocks/Misc/<mesh>" is used when the
            // themed asset is absent.
            modelName = "Blocks/" + theme + "/" + blockType.MeshName;

            // Use the misc theme if the model for the current theme doesn't exist
            if (!Util.AssetExists(modelName))
                modelName = "Blocks/Misc/" + blockType.MeshName;

            sections = new BlockSection[blockType.Width, blockType.Height];
        }

        /// <summary>
        /// Trims a block's texture coordinates so that it is applied to a 10 units wide and 10 units deep
        /// right triangle. This is used to give triangle blocks the illusion that the texture continues across
        /// the hypontenuse.
        /// </summary>
        /// <remarks>This method assumes that a single texture is mapped over all vertices.</remarks>
        public void TrimTextureToTriangle(int supportBlockRotation)
        {
            // The UV bounds come from the first model part only. The old model is then replaced,
            // so this must run after the model has loaded and should be called only once per
            // block.
            SolleviaModel.ModelPart modelPart = model.ModelParts[0];
            Effect modelEffect = modelPart.Effect;

            // Starting at the infinities lets any vertex's coordinate replace the first value. The
            // loop assumes the buffer holds at least one vertex.
            float textureMinX = float.PositiveInfinity;
            float textureMinY = float.PositiveInfinity;
            float textureMaxX = float.NegativeInfinity;
            float textureMaxY = float.NegativeInfinity;

            VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[modelPart.VertexBuffer.VertexCount];
            modelPart.VertexBuffer.GetData<VertexPositionNormalTexture>(vertices);
            foreach (VertexPositionNormalTexture v in vertices)
            {
                if (v.TextureCoordinate.X < textureMinX)
                    textureMinX = v.TextureCoordinate.X;

                if (v.TextureCoordinate.X > textureMaxX)
                    textureMaxX = v.TextureCoordinate.X;

                if (v.TextureCoordinate.Y < textureMinY)
                    textureMinY = v.TextureCoordinate.Y;

                if (v.TextureCoordinate.Y > textureMaxY)
                    textureMaxY = v.TextureCoordinate.Y;
            }

            // Create a model for a new triangle
            model = new SolleviaModel();

            SolleviaModel.ModelPart part = new SolleviaModel.ModelPart();
            part.VertexBuffer = new VertexBuffer(Game.Instance.GraphicsDevice, VertexPositionNormalTexture.VertexDeclaration,
                    3, BufferUsage.None);
            part.IndexBuffer = new IndexBuffer(Game.Instance.GraphicsDevice, IndexElementSize.SixteenBits, 3, BufferUsage.None);
            part.Effect = modelEffect;

            VertexPositionNormalTexture[] triangleVertices = new VertexPositionNormalTexture[3];
            ushort[] triangleIndices = new ushort[] { 0, 1, 2 };

            triangleVertices[0].Position = new Vector3(0, 0, 0);
            triangleVertices[1].Position = new Vector3(10, 0, 0);
            triangleVertices[2].Position = new Vector3(0, 0, 10);

            // Apply the rotation of this block and the supporting block
            int rotation = (blockRotation - supportBlockRotation + 4) % 4;
            // The difference is kept in the range 0 to 3; for example, a block rotation of 1 on a
            // support of 3 gives (1 - 3 + 4) % 4 = 2. The rotation pivots on the centre (5, 0, 5)
            // of the 10 by 10 cell, so the triangle stays inside it.
            Matrix rotationMatrix = Matrix.CreateTranslation(-5, 0, -5) * Matrix.CreateRotationY(-rotation * (float)Math.PI / 2) * Matrix.CreateTranslation(5, 0, 5);
            for (int i = 0; i < 3; ++i)
            {
                triangleVertices[i].Normal = Vector3.UnitY;
                triangleVertices[i].Position = Vector3.Transform(triangleVertices[i].Position, rotationMatrix);

                // The current world-space position lies between (0, 0, 0) and (10, 0, 10), normalize it so that it lies
                // between (0, 0) and (1, 1), which represent the uv coordinates
                Vector2 uv = new Vector2(triangleVertices[i].Position.X / 10, triangleVertices[i].Position.Z / 10);

                // Map (0, 0) to (textureMinX, textureMinY) and (1, 1) to (textureMaxX, textureMaxY)
                uv.X = textureMinX + uv.X * (textureMaxX - textureMinX);
                // Because the UV comes from the rotated position, the texture stays fixed in the
                // cell while the triangle turns, which lines it up with the neighbouring support
                // block.
                uv.Y = textureMinY + uv.Y * (textureMaxY - textureMinY);

                triangleVertices[i].TextureCoordinate = uv;
            }

            part.VertexBuffer.SetData<VertexPositionNormalTexture>(triangleVertices);
            part.IndexBuffer.SetData<ushort>(triangleIndices);

            model.ModelParts.Add(part);

            // Calculate bounding data
            model.CalculateBoundingBox();

            // We don't want this anymore
            modelName = null;
        }

        /// <summary>
        /// Adds a BlockSection to the top of the block.
        /// </summary>
        /// <param name="section">The section to add.</param>
        public void AddSection(BlockSection section)
        {
            // Every section is written to the same cell, so each new section replaces the last
            // one.
            sections[0, 0] = section;
        }

        /// <summary>Gets the rotation of this block. Between 0 and 3.</summary>
        public int BlockRotation
        {
            get { return blockRotation; }
        }

        /// <summary>Gets the block type of this block.</summary>
        public string BlockTypeName
        {
            get { return blockTypeName; }
        }

        BlockSection[,] sections;       // Array of sections on top of this block
        private string blockTypeName;   // The name of the block type
        private int blockRotation;      // The rotation of the block (0 to 3)
    }
}
