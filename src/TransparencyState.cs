/*
 * Lists transparency levels: fully opaque, translucent or fully transparent.
 */
namespace Sollevia
{
    public enum TransparencyState
    {
        FullyOpaque,
        Translucent,
        FullyTransparent,
    }
}
