/*
 * Byte-sized bit flags that can be combined for link kinds: portal, jump, katana jump and jump
 * pad.
 */
using System;

namespace Sollevia
{
    [Flags]
    public enum LinkFlags : byte
    {
        PortalLink = 1,
        Jump = 2,
        KatanaJump = 4,
        JumpPad = 8,
    }
}
