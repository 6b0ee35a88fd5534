// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class Pool<T> where T : BaseEffect, new()
    {
        public Pool(PoolDrawMode drawMode) { throw new NotImplementedException(); }
        public void Initialize(int size) { throw new NotImplementedException(); }
        public T GetFreeObject() { throw new NotImplementedException(); }
        public void ReleaseAllObjects() { throw new NotImplementedException(); }
        public void Update(TimeSpan elapsedTime) { throw new NotImplementedException(); }
        public void UpdateInThread(TimeSpan elapsedTime) { throw new NotImplementedException(); }
        public void Synchronize() { throw new NotImplementedException(); }
        public void Draw(Camera camera) { throw new NotImplementedException(); }
        public void DrawShadowOccluder(Camera camera, Matrix lightViewProj) { throw new NotImplementedException(); }
    }
}
