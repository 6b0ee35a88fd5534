/*
 * Decal record holding a vertex range as start and count, plus position, orientation and creation
 * time.
 */
using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public struct Decal
    {
        public int startVertex;
        public int numVertices;
        public Vector3 position;
        public Quaternion orientation;
        public TimeSpan creationTime;
    }
}
