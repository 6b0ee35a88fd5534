/*
 * Records one section of a block type standing on a grid square, and works out how high that
 * section starts by stacking the sections listed before it on the same square. Block type data is
 * looked up by name through the block manager on each access rather than held here.
 */
namespace Sollevia
{
    //using statements
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// A section of a block placed on a grid square.
    /// </summary>
    public class BlockSection
    {
        //private fields
        private Block block;
        private GridSquare square;
        private string blockTypeName;
        private int sectionIndex;
        private int rotation;

        //public properties
        public GridSquare Square { get { return square; } }
        public string BlockTypeName { get { return blockTypeName; } }
        public int SectionIndex { get { return sectionIndex; } }
        public int Rotation { get { return rotation; } }
        public Block Block { set { block = value; } get { return block; } }

        public BlockSection(GridSquare square, string blockTypeName, int sectionIndex, int rotation)
        {
            this.square = square;
            this.blockTypeName = blockTypeName;
            this.sectionIndex = sectionIndex;
            this.rotation = rotation;
        }

        public BlockType BlockType
        {
            get
            {
                return ComponentBase<BlockManager>.Instance.GetBlockType(blockTypeName);
            }
        }

        /// <summary>
        /// Walks the square's section list from the start and adds each earlier section's MaxLevel
        /// for its section index, stopping on reaching this one. For example, earlier sections
        /// topping at 1.0 and 0.5 give 1.5. If this section is not in the list, the heights of all
        /// sections are summed.
        /// </summary>
        public float GetBaseHeight()
        {
            float baseHeight = 0f;

            foreach (BlockSection blockSection in square.BlockSections)
            {
                if (blockSection == this)
                {
                    break;
                }

                BlockType blockType = ComponentBase<BlockManager>.Instance.GetBlockType(blockSection.BlockTypeName);
                baseHeight += blockType.Levels[blockSection.SectionIndex].MaxLevel;
            }

            return baseHeight;
        }

    }
}
