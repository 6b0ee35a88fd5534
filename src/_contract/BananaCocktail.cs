// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class BananaCocktail : Weapon
    {
        public enum State { Lighting, Throwing }
        public State BananaState { get { throw new NotImplementedException(); } }
        public static TimeSpan FuseTime = TimeSpan.FromSeconds(3);
        public override void Fire() { throw new NotImplementedException(); }
        public override void ReleaseEntity() { throw new NotImplementedException(); }
    }
}
