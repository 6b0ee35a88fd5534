/*
 * Marks a search entry as none, open or closed.
 */
namespace Sollevia
{
    public enum SearchState
    {
        None,
        Open,
        Closed
    }
}
