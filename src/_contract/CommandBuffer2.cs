// DEV-ONLY CONTRACT PLACEHOLDER: deleted once the real class exists; never lands.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Sollevia
{
    public class CommandBuffer<TIn, TOut> where TOut : ICommandBufferOutput<TOut>
    {
        public CommandBuffer(Func<TIn, TOut> processor) { throw new NotImplementedException(); }
        public void Enqueue(TIn input) { throw new NotImplementedException(); }
        public void Clear() { throw new NotImplementedException(); }
        public void UpdateInThread() { throw new NotImplementedException(); }
        public void Synchronize() { throw new NotImplementedException(); }
    }
}
