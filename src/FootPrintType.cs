/*
 * Footprint kinds with fixed values: None 0, Left 1, Right 2 and Land 3.
 */
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public enum FootPrintType
    {
        None=0,
        Left=1,
        Right=2,
        Land=3
    }
}
