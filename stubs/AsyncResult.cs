// Part of the stand-ins for XNA's GamerServices, Net and Storage: the IAsyncResult that their
// Begin/End pairs hand out.
using System;
using System.Threading;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// An asynchronous operation whose result is set once; its wait handle is the same object on
    /// every read and may be closed by the caller.
    /// </summary>
    class StubAsyncResult : IAsyncResult
    {
        readonly ManualResetEvent waitHandle = new ManualResetEvent(false);
        readonly AsyncCallback callback;

        public StubAsyncResult(AsyncCallback callback, object state)
        {
            this.callback = callback;
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return waitHandle; } }
        public bool CompletedSynchronously { get; private set; }
        public bool IsCompleted { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Sets the result, signals the handle and calls the callback on this thread.
        /// </summary>
        public void Complete(object result, bool synchronously)
        {
            Result = result;
            CompletedSynchronously = synchronously;
            IsCompleted = true;
            try
            {
                waitHandle.Set();
            }
            catch (ObjectDisposedException)
            {
            }
            if (callback != null)
            {
                callback(this);
            }
        }

        /// <summary>
        /// Blocks until the result is set, then returns it.
        /// </summary>
        public object WaitForResult()
        {
            while (!IsCompleted)
            {
                Thread.Sleep(1);
            }
            return Result;
        }
    }
}
