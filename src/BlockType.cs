/*
 * Describes one block of a theme by its mesh, border, group and material names, its footprint
 * size, its per-section levels and its bit flags, and can deep-copy itself with Clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sollevia
{
    public class BlockType
    {
        String name;
        public String Name
        {
            get { return name; }
        }

        public String MeshName;
        public String BorderType;
        public String Group;

        public int Width = 1;
        public int Height = 1;
        public String Material;
        public List<SectionLevels> Levels = new List<SectionLevels>();

        public BlockFlag Flags;

        public BlockType(String name)
        {
            this.name = name;
        }

        public void InitialiseLevels()
        {
            // Pads Levels to one entry per Width × Height section, e.g. a 2 × 3 block gets six;
            // existing or extra entries are kept.
            while (Levels.Count < Width * Height)
            {
                Levels.Add(new SectionLevels());
            }
        }

        public void SetFlag(BlockFlag flag, bool value)
        {
            if (value)
            {
                Flags = Flags | flag;
            }
            else
            {
                Flags = Flags & ~flag;
            }
        }

        public bool GetFlag(BlockFlag flag)
        {
            // True when any bit of the given flag value is set.
            return (Flags & flag) != 0;
        }
        
        public BlockType Clone()
        {
            BlockType clone = new BlockType(this.name);
            clone.MeshName = this.MeshName;
            clone.BorderType = this.BorderType;
            clone.Group = this.Group;
            clone.Width = this.Width;
            clone.Height = this.Height;
            clone.Material = this.Material;
            clone.Flags = this.Flags;
            // Levels are cloned one by one so the copy's levels change independently; the string
            // fields are shared.
            foreach (SectionLevels level in this.Levels)
            {
                clone.Levels.Add(level.Clone());
            }

            return clone;
        }
    }
}
