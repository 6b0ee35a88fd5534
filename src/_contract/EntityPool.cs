// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class EntityPool<T> where T : Entity, new()
    {
        public EntityPool() { throw new NotImplementedException(); }
        public EntityPool(bool addToWorld) { throw new NotImplementedException(); }
        public void Initialize(int entityArrayIndexBits) { throw new NotImplementedException(); }
        public T GetFreeEntity() { throw new NotImplementedException(); }
        public void ReleaseEntity(T entity) { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
    }
}
