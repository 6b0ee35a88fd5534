/*
 * Delegate for handlers told that a window has closed, passing that window.
 */
namespace Sollevia
{
    public delegate void WindowClosedEventHandler(Window sender);
}
