/*
 * Outcomes of a path search: no path, a path found, or a search still in progress.
 */
namespace Sollevia
{
    public enum FindPathResult
    {
        NoPath,
        FoundPath,
        NotFinished,
    }
}
