/*
 * Lists the themes, desert and jungle, with Count equal to two.
 */
namespace Sollevia
{
    public enum Theme
    {
        Desert,
        Jungle,
        Count
    }
}
