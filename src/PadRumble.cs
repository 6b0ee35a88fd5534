/*
 * Bundles a GameTimer with the low-frequency and high-frequency rumble strengths for one gamepad
 * rumble.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Sollevia
{
    public struct PadRumble
    {
        public GameTimer RumbleTime;
        public float LowFrequencyRumble;
        public float HighFrequencyRumble;
    }
}
