/*
 * Holds text to show at a 3D position with a colour and a time; the text is a mutable
 * StringBuilder.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public struct FloatingText
    {
        public StringBuilder Text;
        public Vector3 Position;
        public Color Color;
        public TimeSpan Time;
    }
}
