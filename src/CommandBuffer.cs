using System;
using System.Collections.Generic;

namespace Sollevia
{
    /// <summary>
    /// Queues inputs on the main thread, runs them through the processor on a worker thread and
    /// hands each result to its callback on the main thread. Enqueue and Synchronize are called on
    /// the main thread, UpdateInThread on the worker, and Synchronize only while the worker is
    /// idle. An input enqueued in one frame is processed in the worker's next round and its result
    /// is delivered by the Synchronize after that.
    /// </summary>
    public class CommandBuffer<TIn, TOut> where TOut : ICommandBufferOutput<TOut>
    {
        Func<TIn, TOut> processor;

        /// <summary>
        /// Filled by Enqueue while the worker may be running.
        /// </summary>
        List<TIn> queuedInputs = new List<TIn>();
        /// <summary>
        /// Handed to the worker in Synchronize and emptied by it.
        /// </summary>
        List<TIn> threadInputs = new List<TIn>();
        /// <summary>
        /// Written by the worker and delivered in the next Synchronize.
        /// </summary>
        List<TOut> outputs = new List<TOut>();

        public CommandBuffer(Func<TIn, TOut> processor)
        {
            this.processor = processor;
        }

        public void Enqueue(TIn input)
        {
            queuedInputs.Add(input);
        }

        /// <summary>
        /// Drops every pending input and undelivered result, so no callback fires for them.
        /// </summary>
        public void Clear()
        {
            queuedInputs.Clear();
            threadInputs.Clear();
            outputs.Clear();
        }

        public void UpdateInThread()
        {
            foreach (TIn input in threadInputs)
            {
                outputs.Add(processor(input));
            }
            threadInputs.Clear();
        }

        public void Synchronize()
        {
            // Results are delivered in the order their inputs were queued. A callback may queue
            // new inputs; they wait for the worker's next round like any other.
            foreach (TOut output in outputs)
            {
                OutputCallback<TOut> callback = output.Callback;
                if (callback != null)
                {
                    callback(output);
                }
            }
            outputs.Clear();

            List<TIn> swap = threadInputs;
            threadInputs = queuedInputs;
            queuedInputs = swap;
        }
    }
}
