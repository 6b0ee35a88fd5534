using System;

namespace Sollevia
{
    /// <summary>
    /// Counts elapsed time against an interval and fires a fixed or endless number of times; a new
    /// timer has zero repeats and stays disabled until PlayOnce, Play or InfiniteLoop.
    /// </summary>
    public struct GameTimer
    {
        #region Fields
        private TimeSpan time;
        private TimeSpan timerInterval;
        private int numRepeatsLeft;
        private bool keepExtraTime;
        #endregion

        #region Properties
        public TimeSpan Time
        {
            get { return time; }
            set { time = value; }
        }

        public TimeSpan TimeLeft
        {
            get { return timerInterval - time; }
            set { time = timerInterval - value; }
        }

        public TimeSpan TimerInterval
        {
            get { return timerInterval; }
            set { timerInterval = value; }
        }

        public float TimeFraction
        {
            get
            {
                // A zero interval makes this divide by zero and yields infinity or NaN.
                return ((float)(time.TotalSeconds / timerInterval.TotalSeconds));
            }
            set
            {
                time = TimeSpan.FromSeconds(timerInterval.TotalSeconds * value);
            }
        }

        public float TimeLeftFraction
        {
            get
            {
                return ((float)(TimeLeft.TotalSeconds / timerInterval.TotalSeconds));
            }
            set
            {
                TimeLeft = TimeSpan.FromSeconds(timerInterval.TotalSeconds * value);
            }
        }

        public bool KeepExtraTime
        {
            get { return (keepExtraTime); }
            set { keepExtraTime = value; }
        }

        /// <summary>
        /// True while the timer still has repeats left to run.
        /// </summary>
        public bool Enabled
        {
            // Negative repeat counts mean loop forever and also count as enabled.
            get { return (numRepeatsLeft != 0); }
        }

        public int NumRepeatsLeft
        {
            get { return numRepeatsLeft; }
            set { numRepeatsLeft = value; }
        }
        #endregion

        #region Construction/Initialization
        public GameTimer(TimeSpan timerInterval)
            : this()
        {
            this.timerInterval = timerInterval;
        }
        #endregion

        #region Updating
        /// <returns>Returns true if the timer has just finished cycling, false if it will return false next,
        /// and true again after the specified interval has elapsed for numRepeatsLeft number of times.</returns>
        public bool AddTime(TimeSpan elapsedTime)
        {
            // Check for disabled timer.
            if (numRepeatsLeft == 0)
            {
                return (false);
            }

            time += elapsedTime;

            // Strictly greater: a timer landing exactly on the interval fires on the next
            // addition.
            if (time > timerInterval)
            {
                if (keepExtraTime)
                {
                    // Carries the overshoot into the next cycle; e.g. a 1 s interval at 1.3 s
                    // leaves 0.3 s, which keeps repeats on schedule.
                    time -= timerInterval;
                }
                else
                {
                    time = TimeSpan.Zero;
                }
                
                // Subtract repeats unless looping forever
                if (numRepeatsLeft > 0)
                    numRepeatsLeft--;
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Plays the timer forward once and only once, then disables it.
        /// </summary>
        public void PlayOnce()
        {
            time = TimeSpan.Zero;
            numRepeatsLeft = 1;
        }

        /// <summary>
        /// Plays the timer forward the specified number of times, then disables it.
        /// </summary>
        public void Play(int numTimes)
        {
            time = TimeSpan.Zero;
            numRepeatsLeft = numTimes;
        }

        /// <summary>
        /// Begins to loop the timer forever until it is disabled.
        /// </summary>
        public void InfiniteLoop()
        {
            time = TimeSpan.Zero;
            numRepeatsLeft = -1;
        }

        /// <summary>
        /// Stops the loop and sets the timer back to zero.
        /// </summary>
        public void Stop()
        {
            time = TimeSpan.Zero;
            numRepeatsLeft = 0;
        }
        #endregion
    }
}
