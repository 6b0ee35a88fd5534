namespace Sollevia
{
    /// <summary>
    /// Goal requiring locations occupied by the enemy flag.
    /// </summary>
    public class CaptureFlagGoal : Goal
    {
        /// <summary>
        /// Instantiate this goal.
        /// </summary>
        public CaptureFlagGoal() {
            // This single flag is the only state the goal asks for. Bots with this goal head to
            // wherever the enemy flag is held.
            goals[(int)AIStateKey.EnemyFlagCaptured] = true;
        }

        /// <summary>
        /// Issue a static instance of this goal by-default. This is immutable.
        /// </summary>
        public static readonly CaptureFlagGoal Instance = new CaptureFlagGoal();
    }
}
