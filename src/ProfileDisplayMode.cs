/*
 * Controls what is displayed: everything, everything except children, or nothing.
 */
namespace Sollevia
{
    public enum ProfileDisplayMode
    {
        ShowAll,
        HideChildren,
        HideAll,
    }
}
