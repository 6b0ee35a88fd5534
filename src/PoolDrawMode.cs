/*
 * Chooses how a pool draws: one object at a time, batched with transforms, or batched.
 */
namespace Sollevia
{
    public enum PoolDrawMode
    {
        Individual,
        BatchedTransform,
        Batched,
    }
}
