/*
 * Defines a goal that marks the TargetDead state as wanted; Instance is one shared object.
 */
namespace Sollevia
{
    public class KillEnemyGoal : Goal
    {
        public static readonly KillEnemyGoal Instance = new KillEnemyGoal();

        public KillEnemyGoal()
        {
            goals[(int)AIStateKey.TargetDead] = true;
        }
    }
}
