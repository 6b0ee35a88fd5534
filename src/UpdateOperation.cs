/*
 * Byte-sized operation code, where Add is zero and Remove is one.
 */
namespace Sollevia
{
    public enum UpdateOperation : byte
    {
        Add,
        Remove,
    }
}
