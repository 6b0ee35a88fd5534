/*
 * Lists message box button sets: none, a single OK, or yes and no.
 */
namespace Sollevia
{
    public enum MessageBoxButtons
    {
        None,
        OK,
        YesNo,
    }
}
