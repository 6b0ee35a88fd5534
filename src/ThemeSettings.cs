/*
 * Holds a theme's block and border types by name, and Clone copies each entry under the same key,
 * so editing the copy leaves the original's types untouched.
 */
using System;
using System.Collections.Generic;

namespace Sollevia
{
    public class ThemeSettings
    {
        public Dictionary<String, BlockType> blockTypes = new Dictionary<string, BlockType>();
        public Dictionary<String, BorderType> borderTypes = new Dictionary<string, BorderType>();

        public ThemeSettings Clone()
        {
            ThemeSettings clone = new ThemeSettings();

            foreach (KeyValuePair<String, BlockType> blockType in blockTypes)
            {
                // Each value is cloned rather than shared.
                clone.blockTypes.Add(blockType.Key, blockType.Value.Clone());
            }

            foreach (KeyValuePair<String, BorderType> borderType in borderTypes)
            {
                clone.borderTypes.Add(borderType.Key, borderType.Value.Clone());
            }

            return clone;
        }
    }
}
