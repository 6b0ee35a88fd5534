/*
 * Delegate type for a handler that is given the ColorSlider whose value changed.
 */
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public delegate void ColorSliderValueChangedEventHandler(ColorSlider sender);
}
