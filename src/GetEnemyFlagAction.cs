/*
 * Planner action for taking the enemy flag. It is usable only while the bot lacks the flag and
 * promises that the bot will hold it; on activation it plans and follows a path to the flag's
 * current position.
 */
namespace Sollevia
{
    // Using statements
    using System;
    using Microsoft.Xna.Framework;

    class GetEnemyFlagAction : Action
    {
        public GetEnemyFlagAction()
        {
            effects[(int)AIStateKey.HasEnemyFlag] = true;
            preconditions[(int)AIStateKey.HasEnemyFlag] = false;
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            botComponent.FindPathToMovingPosition(botComponent.EnemyFlagPosition);
            botComponent.FollowPath(botComponent.EnemyFlagPosition);
        }

        public override string ToString() { return "Get Enemy Flag"; }
    }
}
