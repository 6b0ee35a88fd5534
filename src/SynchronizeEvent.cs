/*
 * Parameterless delegate for handlers of a synchronize event.
 */
namespace Sollevia
{
    public delegate void SynchronizeEventHandler();
}
