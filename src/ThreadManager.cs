using System;
using System.Collections.Generic;
using System.Threading;

namespace Sollevia
{
    /// <summary>
    /// Synchronizes worker threads.
    /// </summary>
    public class SynchronizedThread
    {
        Thread thread;

        /// <summary>
        /// The worker sets ready when it is idle, and the main thread sets go to start one round of
        /// work. Both are auto-reset, so each Set releases exactly one wait.
        /// </summary>
        private EventWaitHandle ready = new AutoResetEvent(false);
        private EventWaitHandle go = new AutoResetEvent(false);
        /// <summary>
        /// Starts true because the worker has not yet reported ready. The first wait consumes the
        /// worker's initial ready signal.
        /// </summary>
        bool busy = true;
        volatile bool terminate;
        private TimeSpan elapsedTime;
        int processor;

        private int order;
        public int Order { get { return order; } }

        public event SynchronizeEventHandler SynchronizeEvent;
        public event DoWorkEventHandler DoWorkEvent;

        public void Initialize(string name, int processor, int order)
        {
            this.processor = processor;
            this.order = order;
            thread = new Thread(ThreadBody);
            thread.Name = name;
            // A background thread does not keep the process alive after a crash, when
            // TerminateThreads is never called.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Ends the thread once its current round is done.
        /// </summary>
        public void TerminateThread()
        {
            // Waits for the current round to finish, so the worker is blocked on go, not in the
            // middle of its work, when it is released to end.
            WaitForThread();
            terminate = true;
            go.Set();
            thread.Join();
        }

        /// <summary>
        /// Synchronizes the thread.
        /// </summary>
        /// <param name="elapsedTime">The engine's game time.</param>
        public void SynchronizeThread(TimeSpan elapsedTime)
        {
            // The Synchronize handler and the elapsedTime write run only while the worker is idle,
            // so they never overlap with DoWork.
            WaitForThread();
            
            if (SynchronizeEvent != null)
            {
                SynchronizeEvent();
            }

            this.elapsedTime = elapsedTime;
        }

        /// <summary>
        /// Checks to see if the thread is done running.
        /// </summary>
        /// <returns>True if the thread is done running otherwise false.</returns>
        public bool CheckReady()
        {
            if (busy)
            {
                // A zero timeout polls without blocking.
                if (ready.WaitOne(0))
                {
                    busy = false;
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Waits for the thread to finish.
        /// </summary>
        public void WaitForThread()
        {
            if (busy)
            {
                ready.WaitOne();
                busy = false;
            }
        }

        /// <summary>
        /// Continues the thread.
        /// </summary>
        public void ContinueThread()
        {
            // The guard sets go at most once per round. A second Set would let the worker run an
            // extra round.
            if (!busy)
            {
                go.Set();
                busy = true;
            }
        }

        /// <summary>
        /// This is the threads main loop.
        /// </summary>
        private void ThreadBody()
        {
            // Pins the worker to the given Xbox 360 hardware thread.
            thread.SetProcessorAffinity(new int[] { processor });

            // The loop exits once TerminateThread has set terminate and released go.
            while (!terminate)
            {
                // Reports idle before blocking, so a signal is already waiting right after Start.
                ready.Set();

                // Wait for the go to continue.
                go.WaitOne();

                // Do the work.
                if (DoWorkEvent != null && !terminate)
                {
                    DoWorkEvent(elapsedTime);
                }
            }
        }
    }

    /// <summary>
    /// The threadmanager handles the various threads.
    /// </summary>
    public class ThreadManager : ComponentBase<ThreadManager>
    {
        private List<SynchronizedThread> threads = new List<SynchronizedThread>();

        /// <summary>
        /// Constructor
        /// </summary>
        public ThreadManager()
        {
            loadingName = "Threads";
        }

        /// <summary>
        /// Slams all of the threads to death!
        /// </summary>
        public void TerminateThreads()
        {
            foreach (SynchronizedThread thread in threads)
            {
                thread.TerminateThread();
            }
        }

        /// <summary>
        /// Creates a new synchronized thread.
        /// </summary>
        /// <param name="name">The thread's name.</param>
        /// <param name="processor">The required thread processor.</param>
        /// <param name="DoWork">The DoWork event's delegate.</param>
        /// <param name="Synchronize">The Synchronize event's delegate.</param>
        /// <param name="order">The thread update order.</param>
        public void CreateNewThread(string name, int processor, DoWorkEventHandler DoWork, SynchronizeEventHandler Synchronize, int order)
        {
            // Create the thread.
            SynchronizedThread thread = new SynchronizedThread();

            // Register the events.
            thread.DoWorkEvent += DoWork;
            thread.SynchronizeEvent += Synchronize;

            // Initialize the thread.
            thread.Initialize(name, processor, order);

            // Inserts before the first thread with a higher order. Equal orders keep creation
            // order, so threads always synchronize in ascending order.
            int i = Util.FindIndex<SynchronizedThread>(threads, x => x.Order > order);
            if (i >= 0)
            {
                threads.Insert(i, thread);
            }
            else
            {
                threads.Add(thread);
            }
        }

        /// <summary>
        /// Updates the thread manager.
        /// </summary>
        /// <param name="elapsedTime">The game time.</param>
        public override void Update(TimeSpan elapsedTime)
        {
            // Synchronize each thread.
            foreach (SynchronizedThread thread in threads)
            {
                // After this loop every worker is idle, so the global synchronization below
                // changes entities while no worker is running.
                thread.SynchronizeThread(elapsedTime);
            }

            // Do Global Synchronization.
            GlobalSynchronization();

            // Run each thread.
            foreach (SynchronizedThread thread in threads)
            {
                // Workers then run alongside the rest of the frame until the next Update or
                // WaitForThreads.
                thread.ContinueThread();
            }
        }

        /// <summary>
        /// Waits for all threads to finish.
        /// </summary>
        public void WaitForThreads()
        {
            foreach (SynchronizedThread thread in threads)
            {
                thread.WaitForThread();
            }
        }

        /// <summary>
        /// Handles global synchronization code.
        /// </summary>
        private void GlobalSynchronization()
        {
            ComponentBase<EntityManager>.Instance.AddRemoveQueuedEntities();
        }
    }
}
