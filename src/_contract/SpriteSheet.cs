// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class SpriteSheet
    {
        public Texture2D Texture { get { throw new NotImplementedException(); } }
        public Rectangle SourceRectangle(string name) { throw new NotImplementedException(); }
    }
}
