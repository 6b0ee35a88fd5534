// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class RollingAverage
    {
        public RollingAverage(int count) { throw new NotImplementedException(); }
        public void AddValue(TimeSpan value) { throw new NotImplementedException(); }
        public TimeSpan AverageValue { get { throw new NotImplementedException(); } }
    }
}
