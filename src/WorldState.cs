using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Grid coordinates.
    /// </summary>
    public struct GridCoordinates
    {
        /// <summary>
        /// X.
        /// </summary>
        public ushort X;

        /// <summary>
        /// Y.
        /// </summary>
        public ushort Y;

        /// <summary>
        /// Values are truncated to 16 bits, so negative numbers or numbers above 65535 wrap around.
        /// </summary>
        public GridCoordinates(int x, int y)
        {
            X = (ushort)x;
            Y = (ushort)y;
        }
    }

    /// <summary>
    /// Represents the state of the world.
    /// </summary>
    public class WorldState
    {
        /// <summary>
        /// Gets or sets the states.
        /// </summary>
        /// <param name="key"><see cref="AIStateKey"/>.</param>
        public StateValue this[AIStateKey key]
        {
            // One slot per AIStateKey below Count; an index outside that range throws.
            get { return states[(int)key]; }
            set { states[(int)key] = value; }
        }

        /// <summary>
        /// Gets or sets the states.
        /// </summary>
        /// <param name="key">State index.</param>
        public StateValue this[int key]
        {
            get { return states[key]; }
            set { states[key] = value; }
        }

        /// <summary>
        /// The states.
        /// </summary>
        private StateValue[] states = new StateValue[(int)AIStateKey.Count];
    }
}
