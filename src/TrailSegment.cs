/*
 * One trail segment between points P1 and P2 with its remaining time, visible only inside this
 * assembly.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Sollevia
{
    internal struct TrailSegment
    {
        public Vector3 P1, P2;
        public TimeSpan timeLeft;
    }
}
