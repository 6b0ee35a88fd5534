/*
 * Models one cell of the level grid, whose integer indices scaled by Grid.SectionSize give its
 * world position. It holds a bottom-to-top stack of block sections, links to neighbouring cells,
 * and edge and corner heights summed from its sections. The material and footprint queries look
 * down from the top of the stack for the first section with a real material. NeedsBorder walks a
 * neighbour's stack to find what sits at a given height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public class GridSquare
    {
        private int xIndex;
        public int XIndex { get { return xIndex; } }

        private int yIndex;
        public int YIndex { get { return yIndex; } }

        public Vector3 Position { get { return new Vector3(xIndex * Grid.SectionSize, 0.0f, yIndex * Grid.SectionSize); } }
        public Vector3 Center { get { return new Vector3(xIndex * Grid.SectionSize + Grid.SectionSize / 2, 0.0f, yIndex * Grid.SectionSize + Grid.SectionSize / 2); } }

        private List<BlockSection> blockSections = new List<BlockSection>();
        public List<BlockSection> BlockSections { get { return blockSections; } }
        /// <summary>
        /// Reads the last section added, which throws ArgumentOutOfRangeException on an empty
        /// square.
        /// </summary>
        public BlockSection TopBlockSection { get { return blockSections[blockSections.Count - 1]; } }

        private SectionLevels levels = new SectionLevels();
        public SectionLevels Levels { get { return levels; } }

        /// <summary>
        /// One slot per NeighborDirection; slots stay null until SetNeighbor fills them, and
        /// NeedsBorder treats a null slot as needing a border.
        /// </summary>
        private GridSquare[] neighbors = new GridSquare[(int)NeighborDirection.Count];

        public GridSquare(int x, int y)
        {
            xIndex = x;
            yIndex = y;
        }

        public GridSquare GetNeighbor(NeighborDirection direction)
        {
            return neighbors[(int)direction];
        }

        public void SetNeighbor(GridSquare neighbor, NeighborDirection direction)
        {
            neighbors[(int)direction] = neighbor;
        }

        public void AddSection(BlockSection section)
        {
            blockSections.Add(section);
        }

        public Vector3 GetTopCenterPosition()
        {
            return Center + Vector3.UnitY * levels.AverageLevel;
        }

        public void CalculateLevels()
        {
            foreach (BlockSection section in blockSections)
            {
                BlockType blockType = BlockManager.Instance.GetBlockType(section.BlockTypeName);
                // Each section adds the levels its block type defines for that section index.
                levels.AddLevels(blockType.Levels[section.SectionIndex]);
            }

            if (blockSections.Count != 0)
            {
                // The summed levels are turned by the top section's Rotation in quarter steps.
                // Each pass moves the value at Right to Top, Bottom to Right, Left to Bottom and
                // Top to Left, and shifts the corners the same way. A Rotation of 2 swaps opposite
                // sides and 4 restores the original.
                for (int i = 0; i < blockSections.Last().Rotation; i++)
                {
                    float temp = levels[NeighborDirection.Top];
                    levels[NeighborDirection.Top] = levels[NeighborDirection.Right];
                    levels[NeighborDirection.Right] = levels[NeighborDirection.Bottom];
                    levels[NeighborDirection.Bottom] = levels[NeighborDirection.Left];
                    levels[NeighborDirection.Left] = temp;

                    temp = levels[NeighborDirection.TopRight];
                    levels[NeighborDirection.TopRight] = levels[NeighborDirection.BottomRight];
                    levels[NeighborDirection.BottomRight] = levels[NeighborDirection.BottomLeft];
                    levels[NeighborDirection.BottomLeft] = levels[NeighborDirection.TopLeft];
                    levels[NeighborDirection.TopLeft] = temp;
                }
            }
        }

        public bool LeavesFootPrint()
        {
            for (int i = blockSections.Count - 1; i >= 0; i--)
            {
                BlockSection section = blockSections[i];
                BlockType blockType = BlockManager.Instance.GetBlockType(section.BlockTypeName);
                // Sections whose material is "None" are skipped, so the topmost section with a
                // material decides; with none found this returns false, and GetMaterial returns
                // "Dirt".
                if (blockType.Material != "None")
                {
                    return (blockType.Flags & BlockFlag.Footprint) != 0;
                }
            }
            return false;
        }

        public string GetMaterial()
        {
            for (int i = blockSections.Count - 1; i >= 0; i--)
            {
                BlockSection section = blockSections[i];
                BlockType blockType = BlockManager.Instance.GetBlockType(section.BlockTypeName);
                if (blockType.Material != "None")
                {
                    return blockType.Material;
                }
            }
            return "Dirt";
        }

        public bool NeedsBorder(BlockType blockType, float height, NeighborDirection neighborDirection)
        {
            // Blocks without the Texture flag never get a border; otherwise a missing neighbour
            // always needs one.
            if (!blockType.GetFlag(BlockFlag.Texture)) return false;
            if (neighbors[(int)neighborDirection] == null) return true;

            GridSquare neighbor = neighbors[(int)neighborDirection];
            float level = 0.0f;
            // level is the base height of each neighbour section, the sum of the average levels
            // below it: for sections averaging 1 and 0.5 with height 1, section 0 starts at 0 and
            // section 1 matches at 1.
            for (int i = 0; i < neighbor.BlockSections.Count; i++)
            {
                BlockSection section = neighbor.BlockSections[i];
                BlockType neighborBlockType = BlockManager.Instance.GetBlockType(section.BlockTypeName);
                if (Math.Abs(height - level) <= 0.000001f)
                {
                    if (i + 1 < neighbor.BlockSections.Count)
                    {
                        BlockSection sectionAbove = neighbor.BlockSections[i + 1];
                        BlockType blockTypeAbove = BlockManager.Instance.GetBlockType(sectionAbove.BlockTypeName);
                        // A fully covered, non-triangle section right above the matching one
                        // forces a border whatever the border types.
                        if (blockTypeAbove.GetFlag(BlockFlag.FullyCovered) && !blockTypeAbove.GetFlag(BlockFlag.Triangle))
                        {
                            return true;
                        }
                    }

                    return blockType.BorderType != neighborBlockType.BorderType;
                }
                level += neighborBlockType.Levels[section.SectionIndex].AverageLevel;
            }
            // No neighbour section starts at this height, for example when height lies above the
            // whole stack, so a border is needed.
            return true;
        }
    }
}
