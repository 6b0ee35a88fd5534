using System;
using System.Collections.Generic;

namespace Sollevia
{
    /// <summary>
    /// Queues commands on the main thread and runs them through the processor on a worker thread.
    /// A command enqueued in one frame is handed over in the next Synchronize (called while the
    /// worker is idle) and processed in the worker's following UpdateInThread.
    /// </summary>
    public class CommandBuffer<T>
    {
        Action<T> processor;
        List<T> queuedCommands = new List<T>();
        List<T> threadCommands = new List<T>();

        public CommandBuffer(Action<T> processor)
        {
            this.processor = processor;
        }

        public void Enqueue(T input)
        {
            queuedCommands.Add(input);
        }

        public void UpdateInThread()
        {
            foreach (T command in threadCommands)
            {
                processor(command);
            }
            threadCommands.Clear();
        }

        public void Synchronize()
        {
            List<T> swap = threadCommands;
            threadCommands = queuedCommands;
            queuedCommands = swap;
        }
    }
}
