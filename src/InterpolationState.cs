/*
 * Lists the interpolation states: none, behind, within range and ahead.
 */
namespace Sollevia
{
    public enum InterpolationState
    {
        None,
        Behind,
        WithinRange,
        Ahead,
    }
}
