// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class Setting
    {
        public Setting(string name, string value, bool isArray) { throw new NotImplementedException(); }
        public string Name { get { throw new NotImplementedException(); } }
    }
}
