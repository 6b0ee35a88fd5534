// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class LightPool<T> where T : Light, new()
    {
        public void Initialize(int size) { throw new NotImplementedException(); }
        public T GetFreeLight() { throw new NotImplementedException(); }
        public void ReleaseLight(T light) { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
        public List<T> ActiveLights { get { throw new NotImplementedException(); } }
    }
}
