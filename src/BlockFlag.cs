/*
 * Block properties as one bit each, from 0x01 to 0x400, so any of the eleven flags combine with
 * bitwise OR.
 */
using System;

namespace Sollevia
{
    [Flags]
    public enum BlockFlag
    {
        Support = 0x01,
        Stackable = 0x02,
        Walkable = 0x04,
        Texture = 0x08,
        Transparent = 0x10,
        Footprint = 0x20,
        Unique = 0x40,
        UniqueRotatable = 0x80,
        FullyCovered = 0x100,
        Triangle = 0x200,
        Walkthrough = 0x400,
    }
}
