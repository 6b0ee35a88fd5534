using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Represents a goal as a set of desired states.
    /// </summary>
    public class Goal
    {
        /// <summary>
        /// Gets the goals.
        /// </summary>
        public Dictionary<int, StateValue> Goals
        {
            // Returns the live dictionary, so callers can add or change the desired states
            // directly.
            get { return goals; }
        }

        /// <summary>
        /// The goals.
        /// </summary>
        protected Dictionary<int, StateValue> goals = new Dictionary<int, StateValue>();
    }
}
