/*
 * Gives each physics layer its own bit, so that several layers can be combined into one mask.
 */
using System;

namespace Sollevia
{
    [Flags]
    public enum PhysicsLayerFlags
    {
        /// <summary>
        /// Each bit is one shifted left by the layer's number; for example, Projectile is layer 4,
        /// so its flag is 1 &lt;&lt; 4 = 16.
        /// </summary>
        WorldDetail = (1 << (int)PhysicsLayer.WorldDetail),
        WorldSimple = (1 << (int)PhysicsLayer.WorldSimple),
        InvisibleWalls = (1 << (int)PhysicsLayer.InvisibleWalls),
        Dynamic = (1 << (int)PhysicsLayer.Dynamic),
        Projectile = (1 << (int)PhysicsLayer.Projectile),
        CharacterAlive = (1 << (int)PhysicsLayer.CharacterAlive),
        CharacterDead = (1 << (int)PhysicsLayer.CharacterDead)
    }
}
