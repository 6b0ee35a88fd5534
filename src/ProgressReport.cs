using System;

namespace Sollevia
{
    /// <summary>
    /// Used to report progress in an operation that is partly broken down
    /// into sub-operations, each of whose progress is calculated and reported by a child.
    /// This class calculates the progress of the operation based on the
    /// progress reported by its children.
    /// </summary>
    public class ProgressReport
    {
        /// <summary>
        /// A textual description of the status of the current operation.
        /// </summary>
        public string StatusText
        {
            get { return statusText; }
            set { statusText = value; }
        }

        private string statusText = string.Empty;

        /// <summary>
        /// Progress reported by child ProgressReports will determine what percentage
        /// of the progress bar this ProgressReport fills.
        /// </summary>
        private float parentProgressStart = 0.0f;

        /// <summary>
        /// The weight of the current sub-operation. The weights of all sub-operations must total 1.
        /// </summary>
        private float subProgressWeight = 0.0f;

        /// <summary>
        /// The progress reported by the sub-operation.
        /// </summary>
        private float subProgress = 0.0f;

        /// <summary>
        /// Returns the progress of the current operation as calculated from the
        /// progress reported by this report's children. Will be between 0 and 1.
        /// </summary>
        public float ParentProgressResolved
        {
            get 
            { 
                // Worked example: with a start of 0.3, a weight of 0.5 and sub-progress of 0.4,
                // the result is 0.3 + 0.2 = 0.5.
                return parentProgressStart + subProgressWeight * subProgress; 
            }
        }

        public ProgressReport() { }

        /// <summary>
        /// Updates the progress of the current operation as a whole. Progress must be
        /// a number between 0 and 1
        /// </summary>
        /// <param name="progress">Current progress expressed as a value between 0 and 1.</param>
        /// <returns>Returns whether the part of the overall progress that should be
        /// updated as a result of this update has changed.</returns>
        public bool UpdateSubProgress(float progress)
        {
            // Reports a change only when the whole-percent share of the total moves, so a caller
            // can skip redraws for tiny steps.
            bool updated = GetProgressPercentage(subProgress) != GetProgressPercentage(progress);
            subProgress = progress;
            return updated;
        }

        /// <summary>
        /// Upon loaded to the next stage of the operation, progress is reset to offset this
        /// ProgressReport against tasks that complete ahead of it, and the weight
        /// redefined to contain this ProgressReport's finite measure of progress.
        /// </summary>
        /// <param name="subProgressWeight">Progress assigned to this ProgressReport.</param>
        public void UpdateParentProgress(float subProgressWeight)
        {
            // The top level knows how much this ProgressReport has completed thus far.
            parentProgressStart += this.subProgressWeight;

            // Before going any further, this completed ProgressReport
            // asserts its weight in the overall progress.
            this.subProgressWeight = subProgressWeight;
            // The next stage starts from zero within its new weight; parentProgressStart already
            // includes the finished stage's weight.
            this.subProgress = 0.0f;
        }

        /// <summary>
        /// Convert a number between 0 and 1 into a percentage.
        /// </summary>
        private int GetProgressPercentage(float progress)
        {
            // The percentage is scaled by the stage weight: progress 0.5 with weight 0.4 gives 20.
            return (int)(100.0f * progress * subProgressWeight);
        }
    }
}
