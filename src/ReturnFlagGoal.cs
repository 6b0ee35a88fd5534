/*
 * Goal whose desired state is the friendly flag being at home; one shared instance is exposed.
 */
namespace Sollevia
{
    // Using statements

    public class ReturnFlagGoal : Goal
    {
        public static readonly ReturnFlagGoal Instance = new ReturnFlagGoal();

        public ReturnFlagGoal()
        {
            goals[(int)AIStateKey.FriendlyFlagAtHome] = true;
        }
    }
}
