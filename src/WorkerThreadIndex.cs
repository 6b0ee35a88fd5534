namespace Sollevia
{
    /// <summary>
    /// The hardware threads that the physics and bot workers are pinned to; the other workers
    /// pass their processor numbers directly.
    /// </summary>
    public enum WorkerThreadIndex
    {
        Bot = 1,
        Physics = 3,
    }
}
