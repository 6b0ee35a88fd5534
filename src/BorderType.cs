/*
 * Names the side, corner and diagonal textures of one border style and copies them through Clone.
 */
using System;

namespace Sollevia
{
    public class BorderType
    {
        String name;
        public String Name
        {
            get { return name; }
        }

        public String SideTexture;
        public String CornerTexture;
        public String DiagonalTexture;

        public BorderType(String name)
        {
            this.name = name;
        }

        public BorderType Clone()
        {
            // The copy gets the same name and texture names; nothing else is stored.
            return new BorderType(this.name)
            {
                SideTexture = this.SideTexture,
                CornerTexture = this.CornerTexture,
                DiagonalTexture = this.DiagonalTexture,
            };
        }
    }
}
