using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// One texture holding many named sprites; each name maps to its rectangle in the texture.
    /// </summary>
    public class SpriteSheet
    {
        Texture2D texture;
        List<Rectangle> spriteRectangles;
        Dictionary<string, int> spriteNames;

        public Texture2D Texture { get { return texture; } }

        /// <summary>
        /// Read in the order the content builder wrote them: texture, rectangles, then names.
        /// </summary>
        internal SpriteSheet(Texture2D texture, List<Rectangle> spriteRectangles, Dictionary<string, int> spriteNames)
        {
            this.texture = texture;
            this.spriteRectangles = spriteRectangles;
            this.spriteNames = spriteNames;
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException.
        /// </summary>
        public Rectangle SourceRectangle(string spriteName)
        {
            return spriteRectangles[spriteNames[spriteName]];
        }
    }
}
