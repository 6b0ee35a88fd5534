/*
 * Records one death: victim and aggressor names and colours, the damage type and a time.
 */
using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public struct DeathMessage
    {
        public String VictimName;
        public String AggressorName;
        public Color VictimColor;
        public Color AggressorColor;
        public DamageType DamageType;
        public TimeSpan Time;
    }
}
