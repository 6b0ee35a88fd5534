using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Sollevia
{
    /// <summary>
    /// A point light.  Individual lights in the level are represented by this class.
    /// </summary>
    public class Light
    {
        Vector3 position;
        /// <summary>
        /// Colour is a Vector3 rather than a Color so that components above 1.0 keep their
        /// brightness.
        /// </summary>
        Vector3 color;
        float range;

        /// <summary>
        /// Position in world space.  For the stock levels, this is the center of the cube.
        /// </summary>
        public Vector3 Position
        {
            get
            {
                return position;
            }

            set
            {
                position = value;
            }
        }

        /// <summary>
        /// Usually in the 0.0 - 1.0 range, but could go beyond 1.0 for overly bright lights.
        /// </summary>
        public Vector3 Color
        {
            get
            {
                return color;
            }

            set
            {
                color = value;
            }
        }

        /// <summary>
        /// Range measured in world space.  Distance from the center of the light to a point on
        /// the surface, where light should reach a minimum.
        /// </summary>
        public float Range
        {
            get
            {
                return range;
            }

            set
            {
                range = value;
            }
        }

        bool hidden;

        /// <summary>
        /// Flag determining whether or not the light is rendered on the editor.
        /// </summary>
        public bool Hidden
        {
            get
            {
                return hidden;
            }

            set
            {
                hidden = value;
            }
        }

        /// <summary>
        /// Returns every field to the value a new Light starts with, so an instance can be reused
        /// after a reset.
        /// </summary>
        public void Reset()
        {
            position = Vector3.Zero;
            color = Vector3.Zero;
            range = 0.0f;
            hidden = false;
        }
    }
}
