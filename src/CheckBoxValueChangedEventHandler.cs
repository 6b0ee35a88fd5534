/*
 * Delegate type for a handler that is given the CheckBox whose value changed.
 */
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public delegate void CheckBoxValueChangedEventHandler(CheckBox sender);
}
