// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class Interpolator
    {
        public List<Pair<float, float>> Values { get; set; }
        public void AddValue(float time, float value) { throw new NotImplementedException(); }
        public float GetValue(float time) { throw new NotImplementedException(); }
    }
}
