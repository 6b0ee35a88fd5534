using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SolleviaContent
{
    /// <summary>
    /// Writes the block, border and background meshes and their flat-coloured textures: the
    /// meshes named by src/Data/Themes for each theme under Blocks/&lt;Theme&gt;/, and the ones all
    /// themes share under Blocks/Misc/. A block's local space spans one square, (0, 0, 0) to
    /// (10, y, 10), with its Top side at z = 0.
    /// </summary>
    static class Blocks
    {
        class ThemeColors
        {
            public string Name;
            public string BackgroundTexture;
            public Color Ground, Path, Border, Block, Wall, Background;
        }

        static readonly ThemeColors[] themes =
        {
            new ThemeColors
            {
                Name = "Desert", BackgroundTexture = "wall_white",
                Ground = new Color(216, 192, 138), Path = new Color(176, 150, 110), Border = new Color(140, 116, 72),
                Block = new Color(201, 162, 107), Wall = new Color(168, 131, 79), Background = new Color(237, 230, 214),
            },
            new ThemeColors
            {
                Name = "Jungle", BackgroundTexture = "clay_jungle",
                Ground = new Color(78, 138, 58), Path = new Color(122, 90, 58), Border = new Color(47, 79, 34),
                Block = new Color(107, 122, 94), Wall = new Color(85, 99, 74), Background = new Color(156, 91, 60),
            },
        };

        public static void Build(string contentDir, string dataDir)
        {
            foreach (ThemeColors theme in themes)
            {
                string dir = "Blocks/" + theme.Name + "/";
                TextureWriter.WriteSolid(contentDir, dir + "ground_color", theme.Ground, 4, 4);
                TextureWriter.WriteSolid(contentDir, dir + "path_color", theme.Path, 4, 4);
                TextureWriter.WriteSolid(contentDir, dir + "border_color", theme.Border, 4, 4);
                TextureWriter.WriteSolid(contentDir, dir + "block_color", theme.Block, 4, 4);
                TextureWriter.WriteSolid(contentDir, dir + "wall_color", theme.Wall, 4, 4);
                TextureWriter.WriteSolid(contentDir, dir + theme.BackgroundTexture, theme.Background, 4, 4);

                // Texture blocks and borders lie flat on what is below them.
                WriteFlat(contentDir, dir + "ground", dir + "ground_color", 10, 10);
                WriteFlat(contentDir, dir + "path", dir + "path_color", 10, 10);
                WriteFlat(contentDir, dir + "border_side", dir + "border_color", 10, 1);
                WriteFlat(contentDir, dir + "border_corner", dir + "border_color", 1, 1);

                WriteSolidBox(contentDir, dir + "block", dir + "block_color", 10);
                WriteSolidBox(contentDir, dir + "half_block", dir + "block_color", 5);
                WriteSolidBox(contentDir, dir + "wall", dir + "wall_color", 20);
                WriteRamp(contentDir, dir + "ramp", dir + "block_color");
            }

            WriteJumpPad(contentDir, "long_jump_pad", new Color(51, 153, 255));
            WriteJumpPad(contentDir, "medium_jump_pad", new Color(51, 204, 102));
            WriteJumpPad(contentDir, "high_jump_pad", new Color(255, 102, 51));

            // Item and portal blocks are tinted by ColoredBlock, so they use the model shader and a
            // white texture.
            ModelData itemSpawn = new ModelData();
            MeshPart plate = TintedPart(itemSpawn);
            ModelWriter.AddBox(plate, new Vector3(2, 0, 2), new Vector3(8, 0.3f, 8));
            ModelWriter.Write(contentDir, "Blocks/Misc/item_spawn", itemSpawn);

            // A portal spans three squares along X; it is entered through the middle one (the
            // trigger of Portal.cs) from its +Z side. Only the frame collides.
            ModelData portal = new ModelData();
            MeshPart frame = TintedPart(portal);
            ModelWriter.AddBox(frame, new Vector3(8, 0, 2), new Vector3(10, 17, 5));
            ModelWriter.AddBox(frame, new Vector3(20, 0, 2), new Vector3(22, 17, 5));
            ModelWriter.AddBox(frame, new Vector3(10, 15, 2), new Vector3(20, 17, 5));
            AddCollision(portal, frame);
            MeshPart surface = TintedPart(portal);
            ModelWriter.AddBox(surface, new Vector3(10, 0, 3.4f), new Vector3(20, 15, 3.6f));
            ModelWriter.Write(contentDir, "Blocks/Misc/portal", portal);
        }

        static MeshPart TexturedPart(ModelData model, string texture)
        {
            // Merged blocks need BasicEffect parts (BlockGroup swaps them for the model shader).
            MeshPart part = new MeshPart();
            part.Material.Texture = texture;
            model.Parts.Add(part);
            return part;
        }

        static MeshPart TintedPart(ModelData model)
        {
            MeshPart part = new MeshPart();
            part.Material.Effect = "Shaders/ModelShader";
            model.Parts.Add(part);
            return part;
        }

        static void WriteFlat(string contentDir, string assetName, string texture, float width, float depth)
        {
            ModelData model = new ModelData();
            // A little above what is below, besides the depth bias of texture blocks.
            const float y = 0.02f;
            AddFace(TexturedPart(model, texture), Vector3.Up,
                new Vector3(0, y, 0), new Vector3(width, y, 0), new Vector3(width, y, depth), new Vector3(0, y, depth));
            ModelWriter.Write(contentDir, assetName, model);
        }

        static void WriteSolidBox(string contentDir, string assetName, string texture, float height)
        {
            ModelData model = new ModelData();
            MeshPart part = TexturedPart(model, texture);
            ModelWriter.AddBox(part, Vector3.Zero, new Vector3(10, height, 10));
            AddCollision(model, part);
            ModelWriter.Write(contentDir, assetName, model);
        }

        /// <summary>
        /// A wedge 10 high at its Top side (z = 0) going down to 0 at its Bottom side, matching the
        /// Ramp block type's levels.
        /// </summary>
        static void WriteRamp(string contentDir, string assetName, string texture)
        {
            Vector3 highLeft = new Vector3(0, 10, 0), highRight = new Vector3(10, 10, 0);
            Vector3 backLeft = new Vector3(0, 0, 0), backRight = new Vector3(10, 0, 0);
            Vector3 lowLeft = new Vector3(0, 0, 10), lowRight = new Vector3(10, 0, 10);

            ModelData model = new ModelData();
            MeshPart part = TexturedPart(model, texture);
            AddFace(part, new Vector3(0, 1, 1), highLeft, highRight, lowRight, lowLeft);
            AddFace(part, Vector3.Down, backLeft, backRight, lowRight, lowLeft);
            AddFace(part, Vector3.Forward, backLeft, backRight, highRight, highLeft);
            AddFace(part, Vector3.Left, backLeft, highLeft, lowLeft);
            AddFace(part, Vector3.Right, backRight, highRight, lowRight);
            AddCollision(model, part);
            ModelWriter.Write(contentDir, assetName, model);
        }

        /// <summary>
        /// A plate with a bar on its launch side (-Z). Jump pads have no collision: players walk
        /// onto them into the trigger.
        /// </summary>
        static void WriteJumpPad(string contentDir, string name, Color color)
        {
            TextureWriter.WriteSolid(contentDir, "Blocks/Misc/" + name + "_color", color, 4, 4);
            ModelData model = new ModelData();
            MeshPart part = TexturedPart(model, "Blocks/Misc/" + name + "_color");
            ModelWriter.AddBox(part, new Vector3(1, 0, 1), new Vector3(9, 0.5f, 9));
            ModelWriter.AddBox(part, new Vector3(2, 0.5f, 1.5f), new Vector3(8, 1, 2.5f));
            ModelWriter.Write(contentDir, "Blocks/Misc/" + name, model);
        }

        /// <summary>
        /// Adds a flat convex face, turning its points so the face looks toward outward (front
        /// faces wind clockwise, as AddBox's do).
        /// </summary>
        static void AddFace(MeshPart part, Vector3 outward, params Vector3[] points)
        {
            Vector3 normal = Vector3.Normalize(Vector3.Cross(points[2] - points[0], points[1] - points[0]));
            if (Vector3.Dot(normal, outward) < 0)
            {
                Array.Reverse(points);
                normal = -normal;
            }

            Vector2[] uvs = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            ushort first = (ushort)part.Vertices.Count;
            for (int i = 0; i < points.Length; i++)
                part.Vertices.Add(new VertexPositionNormalTexture(points[i], normal, uvs[i]));
            for (int i = 1; i + 1 < points.Length; i++)
                part.Indices.AddRange(new ushort[] { first, (ushort)(first + i), (ushort)(first + i + 1) });
        }

        /// <summary>
        /// Collision triangles wind the other way round from drawn ones, as
        /// CollisionMesh.ExtractTriangles makes them.
        /// </summary>
        static void AddCollision(ModelData model, MeshPart part)
        {
            for (int i = 0; i < part.Indices.Count; i += 3)
            {
                model.CollisionTriangles.Add(part.Vertices[part.Indices[i + 2]].Position);
                model.CollisionTriangles.Add(part.Vertices[part.Indices[i + 1]].Position);
                model.CollisionTriangles.Add(part.Vertices[part.Indices[i]].Position);
            }
        }
    }
}
