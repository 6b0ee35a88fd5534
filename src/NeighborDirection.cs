/*
 * Lists the eight neighbor directions, with Count after them equal to eight.
 */
namespace Sollevia
{
    public enum NeighborDirection
    {
        Top,
        Bottom,
        Left,
        Right,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Count,
    }
}
