using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Sollevia
{
    /// <summary>
    /// A single key frame of an animation clip.
    /// </summary>
    public struct Keyframe
    {
        /// <summary>
        /// Gets the time position of this keyframe in the animation clip.
        /// </summary>
        public TimeSpan Time;

        /// <summary>
        /// Gets the transformation of this keyframe.
        /// </summary>
        public Matrix Transform;

        /// <summary>
        /// Reads the time and then the matrix, which must match the order in which the content was
        /// written.
        /// </summary>
        internal Keyframe(ContentReader input)
        {
            Time = input.ReadObject<TimeSpan>();
            Transform = input.ReadObject<Matrix>();            
        }
    }
}
