using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Struct describing a single debug line, which should be rendered using the DebugDraw class.
    /// </summary>
    internal struct DebugLine
    {
        /// <summary>
        /// The line is drawn until time exceeds lifetime, then removed.
        /// </summary>
        public Vector3 start;
        public Vector3 end;
        public Color color;
        public TimeSpan lifetime;
        public TimeSpan time;
    }

    /// <summary>
    /// Struct describing a single debug message, which should be rendered using the DebugDraw class.
    /// </summary>
    internal struct DebugText
    {
        /// <summary>
        /// The message is shown until time exceeds lifetime.
        /// </summary>
        public string message;
        public TimeSpan lifetime;
        public TimeSpan time;
    }
}
