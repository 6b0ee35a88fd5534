/*
 * Snapshot of one player's motion and aim: position, velocity, the point the aim ray hit, the aim
 * distance, state flags, the ground normal and the send time.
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
    public struct PlayerState
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public Vector3 RayHitPosition;
        public float AimDistance;
        public Player.StateFlag StateFlags;
        public Vector3 GroundNormal;
        public TimeSpan SendTime;
    }
}
