/*
 * Builds a SpriteSheet from compiled content by reading its three parts in stream order and
 * handing them to the SpriteSheet constructor.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Sollevia
{
    /// <summary>
    /// Content pipeline reader that builds a SpriteSheet from the stream.
    /// </summary>
    class SpriteSheetReader : ContentTypeReader<SpriteSheet>
    {
        /// <summary>
        /// existingInstance is not used; every read builds a new sheet.
        /// </summary>
        protected override SpriteSheet Read(ContentReader input, SpriteSheet existingInstance)
        {
            Texture2D texture = input.ReadObject<Texture2D>();
            List<Rectangle> spriteRectangles = input.ReadObject<List<Rectangle>>();
            // Each value is an index into the rectangle list above, which is how SourceRectangle
            // maps a name to its rectangle.
            Dictionary<string, int> spriteNames = input.ReadObject<Dictionary<string, int>>();
            return new SpriteSheet(texture, spriteRectangles, spriteNames);
        }
    }
}
