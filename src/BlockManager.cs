using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    /// <summary>
    /// Serves the block and border types of each theme (Data/Themes/&lt;Theme&gt;.xml) and, on
    /// level load, builds the level from the grid: merged block geometry with its collision, the
    /// borders of texture blocks, the background, invisible walls, portals, jump pads and item
    /// spawns.
    /// </summary>
    public class BlockManager : ComponentBase<BlockManager>
    {
        /// <summary>
        /// Invisible walls reach this far above their base, well past any jump.
        /// </summary>
        private const float InvisibleWallHeight = 100.0f;

        private ThemeSettings[] themes = new ThemeSettings[(int)Theme.Count];

        private List<Portal> portals = new List<Portal>();
        private List<ItemSpawn> itemSpawns = new List<ItemSpawn>();
        private List<JumpPad> jumpPads = new List<JumpPad>();
        // Portal and item blocks are drawn one by one, since each has its own tint.
        private List<ColoredBlock> coloredBlocks = new List<ColoredBlock>();
        private BlockGroup solidBlocks;
        private BlockGroup textureBlocks;
        private BlockGroup borders;
        private BackgroundGeometry background;

        public List<Portal> Portals { get { return portals; } }
        public List<ItemSpawn> ItemSpawns { get { return itemSpawns; } }

        public BlockManager()
        {
            loadingName = "Blocks";
        }

        public override void Initialize()
        {
            base.Initialize();

            for (int i = 0; i < (int)Theme.Count; i++)
            {
                themes[i] = LoadTheme("Data/Themes/" + (Theme)i + ".xml");
            }
        }

        /// <summary>
        /// Reads a theme file: BorderType elements with Name, SideTexture, CornerTexture and
        /// DiagonalTexture attributes, and BlockType elements with Name, MeshName, BorderType,
        /// Group, Width, Height, Material and Flags (BlockFlag names joined by commas) attributes
        /// and one Levels element per section holding its eight levels.
        /// </summary>
        private static ThemeSettings LoadTheme(string fileName)
        {
            XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            XDocument doc;
            using (XmlReader reader = XmlReader.Create(fileName, readerSettings))
            {
                doc = XDocument.Load(reader);
            }

            ThemeSettings theme = new ThemeSettings();
            foreach (XElement elemBorder in doc.Root.Elements("BorderType"))
            {
                BorderType borderType = new BorderType((string)elemBorder.Attribute("Name"));
                borderType.SideTexture = (string)elemBorder.Attribute("SideTexture");
                borderType.CornerTexture = (string)elemBorder.Attribute("CornerTexture");
                borderType.DiagonalTexture = (string)elemBorder.Attribute("DiagonalTexture");
                theme.borderTypes.Add(borderType.Name, borderType);
            }

            foreach (XElement elemBlock in doc.Root.Elements("BlockType"))
            {
                BlockType blockType = new BlockType((string)elemBlock.Attribute("Name"));
                blockType.MeshName = (string)elemBlock.Attribute("MeshName");
                blockType.BorderType = (string)elemBlock.Attribute("BorderType");
                blockType.Group = (string)elemBlock.Attribute("Group");
                blockType.Width = (int?)elemBlock.Attribute("Width") ?? 1;
                blockType.Height = (int?)elemBlock.Attribute("Height") ?? 1;
                blockType.Material = (string)elemBlock.Attribute("Material") ?? "Dirt";
                string flags = (string)elemBlock.Attribute("Flags");
                if (flags != null)
                    blockType.Flags = (BlockFlag)Enum.Parse(typeof(BlockFlag), flags);

                foreach (XElement elemLevels in elemBlock.Elements("Levels"))
                {
                    SectionLevels levels = new SectionLevels();
                    string[] values = elemLevels.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < (int)NeighborDirection.Count; i++)
                        levels[(NeighborDirection)i] = float.Parse(values[i], CultureInfo.InvariantCulture);
                    blockType.Levels.Add(levels);
                }
                blockType.InitialiseLevels();

                theme.blockTypes.Add(blockType.Name, blockType);
            }

            return theme;
        }

        /// <summary>
        /// Looks the name up in the current game theme; an unknown name throws.
        /// </summary>
        public BlockType GetBlockType(string name)
        {
            return themes[(int)Game.Instance.Theme].blockTypes[name];
        }

        public override IEnumerable<float> OnLoadLevel(ProgressReport progressReport)
        {
            yield return 0f;

            solidBlocks = new BlockGroup();
            textureBlocks = new BlockGroup { TextureOnly = true };
            borders = new BlockGroup { TextureOnly = true };

            foreach (GridSquare square in Grid.Instance.Squares)
            {
                foreach (BlockSection section in square.BlockSections)
                {
                    AddSection(section);
                }
            }

            yield return 0.5f;

            // Portals look for their exits among all portals, so all are listed before any is
            // initialized.
            foreach (Portal portal in portals)
                portal.Initialize();
            foreach (JumpPad jumpPad in jumpPads)
                jumpPad.Initialize();
            foreach (ItemSpawn itemSpawn in itemSpawns)
                itemSpawn.Initialize();

            solidBlocks.Initialize();
            textureBlocks.Initialize();
            borders.Initialize();

            background = new BackgroundGeometry();
            background.Initialize();

            // The merged model already holds its collision triangles in world space; the tinted
            // blocks' own are moved there, and the background is taken as drawn.
            List<Triangle> triangles = new List<Triangle>(solidBlocks.Model.WorldSimpleGeometry);
            foreach (ColoredBlock block in coloredBlocks)
            {
                Matrix world = block.WorldMatrix;
                foreach (Triangle t in block.Model.WorldSimpleGeometry)
                {
                    triangles.Add(new Triangle(Vector3.Transform(t.P1, world), Vector3.Transform(t.P2, world),
                        Vector3.Transform(t.P3, world)));
                }
            }
            triangles.AddRange(CollisionMesh.ExtractTriangles(background.Model));

            // Each layer gets its own mesh, as a mesh's quadtree keeps the state of its last
            // query.
            PhysicsManager.Instance.AddWorldDetailCollisionShape(CollisionMesh.CreateFromTriangles(triangles));
            PhysicsManager.Instance.AddWorldSimpleCollisionShape(CollisionMesh.CreateFromTriangles(triangles));

            yield return 1f;
        }

        /// <summary>
        /// Builds what one section stands for. A block is made from the section with index 0 of
        /// its block type; the other sections of a wider block only carry levels.
        /// </summary>
        private void AddSection(BlockSection section)
        {
            BlockType blockType = section.BlockType;
            GridSquare square = section.Square;
            float baseHeight = section.GetBaseHeight();

            if (section.BlockTypeName == "Invisible Wall")
            {
                Vector3 min = square.Position + Vector3.UnitY * baseHeight;
                Vector3 max = min + new Vector3(Grid.SectionSize, InvisibleWallHeight, Grid.SectionSize);
                PhysicsManager.Instance.AddInvisibleWallsCollisionShape(new CollisionBox(new BoundingBox(min, max)));
                return;
            }

            if (section.SectionIndex != 0 || string.IsNullOrEmpty(blockType.MeshName))
                return;

            bool isPortal = blockType.Group == "Portals";
            bool isItem = ItemSpawn.WeaponItems.Contains(blockType.Name) || ItemSpawn.HealthItems.Contains(blockType.Name) ||
                ItemSpawn.ArmorItems.Contains(blockType.Name);

            Block block;
            if (isPortal || isItem)
                block = new ColoredBlock(blockType.Name, section.Rotation);
            else
                block = new Block(blockType.Name, section.Rotation);
            PlaceOnSquare(block, square, baseHeight, section.Rotation);
            block.AddSection(section);
            section.Block = block;
            block.Initialize();

            if (isPortal)
            {
                coloredBlocks.Add((ColoredBlock)block);
                portals.Add(new Portal((ColoredBlock)block));
            }
            else if (isItem)
            {
                coloredBlocks.Add((ColoredBlock)block);
                itemSpawns.Add(new ItemSpawn((ColoredBlock)block));
            }
            else if (blockType.GetFlag(BlockFlag.Texture))
            {
                textureBlocks.AddEntity(block);
                AddBorders(square, blockType, baseHeight);
            }
            else
            {
                if (blockType.Name == "Long Jump Pad" || blockType.Name == "Medium Jump Pad" || blockType.Name == "High Jump Pad")
                    jumpPads.Add(new JumpPad(block));
                solidBlocks.AddEntity(block);
            }
        }

        /// <summary>
        /// Puts the entity's local origin on the square's corner at the given height, turned by
        /// quarter turns about the square's centre. Rotation 1 turns local -Z (Top) to -X (Left),
        /// as GridSquare turns its levels.
        /// </summary>
        private static void PlaceOnSquare(Entity entity, GridSquare square, float height, int rotation)
        {
            Vector3 pivot = new Vector3(Grid.SectionSize / 2, 0, Grid.SectionSize / 2);
            Quaternion turn = Quaternion.CreateFromAxisAngle(Vector3.Up, rotation * MathHelper.PiOver2);
            entity.Rotation = turn;
            entity.Position = square.Position + pivot + Vector3.UnitY * height - Vector3.Transform(pivot, turn);
        }

        /// <summary>
        /// Edges of a texture block that meet no matching texture get a side border; a corner gets
        /// a corner border when only the diagonal neighbour needs one. Border meshes are made for
        /// the Top edge and the TopLeft corner and turned from there.
        /// </summary>
        private void AddBorders(GridSquare square, BlockType blockType, float height)
        {
            BorderType borderType = themes[(int)Game.Instance.Theme].borderTypes[blockType.BorderType];
            NeighborDirection[] sides = { NeighborDirection.Top, NeighborDirection.Left, NeighborDirection.Bottom, NeighborDirection.Right };
            NeighborDirection[] corners = { NeighborDirection.TopLeft, NeighborDirection.BottomLeft, NeighborDirection.BottomRight, NeighborDirection.TopRight };

            for (int i = 0; i < 4; i++)
            {
                if (square.NeedsBorder(blockType, height, sides[i]))
                    AddBorder(borderType.SideTexture, square, height, i);

                // The corner between side i and the side after it.
                if (!square.NeedsBorder(blockType, height, sides[i]) && !square.NeedsBorder(blockType, height, sides[(i + 1) % 4]) &&
                    square.NeedsBorder(blockType, height, corners[i]))
                {
                    AddBorder(borderType.CornerTexture, square, height, i);
                }
            }
        }

        private void AddBorder(string meshName, GridSquare square, float height, int rotation)
        {
            BlockBorder border = new BlockBorder(meshName);
            PlaceOnSquare(border, square, height, rotation);
            border.Initialize();
            borders.AddEntity(border);
        }

        public override void OnUnloadLevel()
        {
            portals.Clear();
            itemSpawns.Clear();
            jumpPads.Clear();
            coloredBlocks.Clear();
            solidBlocks = null;
            textureBlocks = null;
            borders = null;
            background = null;
        }

        public override void Update(TimeSpan elapsedTime)
        {
            foreach (Portal portal in portals)
                portal.Update(elapsedTime);
            foreach (ItemSpawn itemSpawn in itemSpawns)
                itemSpawn.Update(elapsedTime);
        }

        /// <summary>
        /// Texture blocks are drawn over the solid ones, and their borders over them.
        /// </summary>
        public void DrawBlocks(Camera camera)
        {
            background.Draw(camera);
            solidBlocks.Draw(camera);
            textureBlocks.Draw(camera);
            borders.Draw(camera);
            foreach (ColoredBlock block in coloredBlocks)
            {
                // Small items hide their blocks.
                if (block.Visible)
                    block.Draw(camera);
            }
        }

        /// <summary>
        /// The height map needs only the floor and the solid blocks.
        /// </summary>
        public void DrawMinimap(Camera camera, float maxLevel)
        {
            background.DrawMinimap(camera, maxLevel);
            solidBlocks.DrawMinimap(camera, maxLevel);
        }

        public void DrawShadowOccluders(Camera camera, Matrix lightViewProj)
        {
            background.DrawShadowOccluder(camera, lightViewProj);
            solidBlocks.DrawShadowOccluder(camera, lightViewProj);
            foreach (ColoredBlock block in coloredBlocks)
            {
                if (block.Visible)
                    block.DrawShadowOccluder(camera, lightViewProj);
            }
        }

        public void DrawNormalDepth(Camera camera)
        {
            background.DrawNormalDepth(camera);
            solidBlocks.DrawNormalDepth(camera);
            foreach (ColoredBlock block in coloredBlocks)
            {
                if (block.Visible)
                    block.DrawNormalDepth(camera);
            }
        }
    }
}
