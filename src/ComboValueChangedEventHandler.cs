/*
 * Delegate type for a handler that is given the ComboBox whose value changed.
 */
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public delegate void ComboValueChangedEventHandler(ComboBox sender);
}
