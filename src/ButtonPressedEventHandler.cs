/*
 * Delegate type for a handler that is given the Button that was pressed.
 */
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public delegate void ButtonPressedEventHandler(Button sender);
}
