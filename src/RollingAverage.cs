using System;

namespace Sollevia
{
    /// <summary>
    /// The average of the last few values added, for example clock differences.
    /// </summary>
    public class RollingAverage
    {
        private TimeSpan[] values;
        private int count;
        private int next;
        private TimeSpan sum;

        public RollingAverage(int count)
        {
            values = new TimeSpan[count];
        }

        /// <summary>
        /// Adds a value; once the window is full the oldest one drops out.
        /// </summary>
        public void AddValue(TimeSpan value)
        {
            // The slot holds zero until the window has filled once.
            sum -= values[next];
            values[next] = value;
            sum += value;
            next = (next + 1) % values.Length;
            if (count < values.Length)
            {
                count++;
            }
        }

        /// <summary>
        /// Zero until a value has been added.
        /// </summary>
        public TimeSpan AverageValue
        {
            get { return count == 0 ? TimeSpan.Zero : TimeSpan.FromTicks(sum.Ticks / count); }
        }
    }
}
