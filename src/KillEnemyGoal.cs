namespace Sollevia
{
    public class KillEnemyGoal : Goal
    {
        public static readonly KillEnemyGoal Instance = new KillEnemyGoal();

        public KillEnemyGoal()
        {
            // This sets only flag 1 of the inherited goals array.
            goals[1] = true;
        }
    }
}
