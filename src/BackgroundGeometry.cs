/*
 * Builds one static mesh around the play area: a floor, four walls and a flat border ring. All of
 * it is sized from the grid's width and height times Grid.SectionSize. CreateGeometry runs once
 * from the constructor and appends quads from AddQuad into shared vertex and index lists. It then
 * copies them into GPU buffers on a single model part that uses a theme-dependent texture. Draw
 * switches the sampler to wrapping only while this entity renders.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Procedurally generated level geometry outside the main gameplay area.
    /// </summary>
    public class BackgroundGeometry : Entity
    {
        public BackgroundGeometry()
        {
            // The geometry is built here rather than loaded by name, so the model exists before
            // the entity is ever drawn.
            CreateGeometry();
        }

        private const float WallHeight = 30.0f;
        private const float BorderSize = 100.0f;

        public override void Draw(Camera camera)
        {
            GraphicsDevice graphics = Game.Instance.GraphicsDevice;

            // Texture coordinates run past 1 across large quads, so the texture has to tile; the
            // default sampler is restored afterwards so entities drawn later are not affected.
            graphics.SamplerStates[0] = SamplerState.LinearWrap;
            base.Draw(camera);
            graphics.SamplerStates[0] = Util.DefaultSamplerState;
        }

        private void CreateGeometry()
        {
            string tex;
            if (Game.Instance.Theme == Theme.Desert)
                tex = "Blocks/Desert/wall_white";
            else
                tex = "Blocks/Jungle/clay_jungle";

            // Every AddQuad call appends to these two lists, and the indices are offset so they
            // point into the shared vertex list.
            List<VertexPositionNormalTexture> vertices = new List<VertexPositionNormalTexture>();
            List<ushort> indices = new List<ushort>();

            // add floor
            AddQuad(vertices, indices, Vector3.Zero,
                Grid.Instance.Width * Grid.SectionSize, Grid.Instance.Height * Grid.SectionSize,
                10.0f, Quaternion.Identity);

            // add side walls
            AddQuad(vertices, indices, new Vector3(0.0f, WallHeight, 0.0f),
                Grid.Instance.Width * Grid.SectionSize, WallHeight, 10.0f,
                Util.GetRotationTo(Vector3.UnitY, Vector3.UnitZ));
            // Each wall quad has WallHeight as one side and is turned by a rotation from
            // Util.GetRotationTo; the same rotation also turns the quad's normal.
            AddQuad(vertices, indices, new Vector3(0.0f, 0.0f, Grid.Instance.Height * Grid.SectionSize),
                Grid.Instance.Width * Grid.SectionSize, WallHeight, 10.0f,
                Util.GetRotationTo(Vector3.UnitY, -Vector3.UnitZ));
            AddQuad(vertices, indices, new Vector3(0.0f, WallHeight, 0.0f),
                WallHeight, Grid.Instance.Height * Grid.SectionSize, 10.0f, 
                Util.GetRotationTo(Vector3.UnitY, Vector3.UnitX));
            AddQuad(vertices, indices, new Vector3(Grid.Instance.Width * Grid.SectionSize, 0.0f, 0.0f),
                WallHeight, Grid.Instance.Height * Grid.SectionSize, 10.0f,
                Util.GetRotationTo(Vector3.UnitY, -Vector3.UnitX));

            // add border
            AddQuad(vertices, indices, new Vector3(-BorderSize, WallHeight, -BorderSize),
                Grid.Instance.Width * Grid.SectionSize + 2 * BorderSize, BorderSize, 10.0f,
                Quaternion.Identity);
            // The two strips along X span the grid width plus 2 * BorderSize from -BorderSize, so
            // they cover the corners, while the strips along Z span only the grid height between
            // them.
            AddQuad(vertices, indices, new Vector3(-BorderSize, WallHeight, Grid.Instance.Height * Grid.SectionSize),
                Grid.Instance.Width * Grid.SectionSize + 2 * BorderSize, BorderSize, 10.0f,
                Quaternion.Identity);
            AddQuad(vertices, indices, new Vector3(-BorderSize, WallHeight, 0),
                BorderSize, Grid.Instance.Height * Grid.SectionSize, 10.0f, 
                Quaternion.Identity);
            AddQuad(vertices, indices, new Vector3(Grid.Instance.Width * Grid.SectionSize, WallHeight, 0),
                BorderSize, Grid.Instance.Height * Grid.SectionSize, 10.0f, 
                Quaternion.Identity);

            model = new SolleviaModel();
            SolleviaModel.ModelPart mesh = new SolleviaModel.ModelPart();
            mesh.VertexBuffer = new VertexBuffer(Game.Instance.GraphicsDevice, VertexPositionNormalTexture.VertexDeclaration,
                vertices.Count, BufferUsage.None);
            mesh.IndexBuffer = new IndexBuffer(Game.Instance.GraphicsDevice, IndexElementSize.SixteenBits, indices.Count, BufferUsage.None);
            // The effect is cloned because ContentManager hands out a shared cached instance, and
            // setting the texture parameter on that would change every user of the shader.
            mesh.Effect = Game.Instance.Content.Load<Effect>("Shaders/ModelShader").Clone();
            mesh.Effect.Parameters[ModelShaderParams.Texture].SetValue(Game.Instance.Content.Load<Texture2D>(tex));
            mesh.Effect.CurrentTechnique = mesh.Effect.Techniques["DrawWithShadowMap"];
            mesh.VertexBuffer.SetData(vertices.ToArray());
            mesh.IndexBuffer.SetData(indices.ToArray());
            model.ModelParts.Add(mesh);
            model.CalculateBoundingBox();
            modelName = null;
        }

        /// <summary>
        /// Builds a width by height rectangle in the local XZ plane with its corner at the local
        /// origin, rotates it, then moves it to origin. The normal is UnitY under the same
        /// rotation. Texture coordinates use the unrotated local X and Z divided by textureScale.
        /// For example, width 20 and scale 10 puts vertex 1 at UV (2, 0), so the texture repeats
        /// twice along that edge.
        /// </summary>
        private void AddQuad(List<VertexPositionNormalTexture> vertices, List<ushort> indices,
            Vector3 origin, float width, float height, float textureScale, Quaternion rotation)
        {
            VertexPositionNormalTexture[] quadVertices = new VertexPositionNormalTexture[4];
            quadVertices[0].Position = Vector3.Zero;
            quadVertices[1].Position = new Vector3(width, 0, 0);
            quadVertices[2].Position = new Vector3(width, 0, height);
            quadVertices[3].Position = new Vector3(0, 0, height);

            // Two triangles (0,1,2) and (0,2,3) share the diagonal from corner 0 to corner 2;
            // adding vertices.Count turns the local indices into positions in the combined list.
            ushort[] quadIndices = { 0, 1, 2, 0, 2, 3 };
            for (int i = 0; i < quadIndices.Length; i++)
                quadIndices[i] += (ushort)vertices.Count;

            for (int i = 0; i < 4; i++)
            {
                // UVs are taken before the position is rotated and offset, so every quad tiles
                // from its own corner no matter how it is oriented.
                quadVertices[i].TextureCoordinate = new Vector2(quadVertices[i].Position.X / textureScale,
                    quadVertices[i].Position.Z / textureScale);
                quadVertices[i].Normal = Vector3.Transform(Vector3.UnitY, rotation);
                quadVertices[i].Position = origin + Vector3.Transform(quadVertices[i].Position, rotation);
            }
            vertices.AddRange(quadVertices);
            indices.AddRange(quadIndices);
        }
    }
}
