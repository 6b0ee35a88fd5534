/*
 * Planner action, usable only while a teammate holds the enemy flag, that yields
 * ProtectedByFriendlyBot by pathing the bot toward the enemy flag's position and then strafing
 * around it.
 */
namespace Sollevia
{
    class ProtectFriendlyFlagCarrierAction : Action
    {
        public ProtectFriendlyFlagCarrierAction()
        {
            effects[(int)AIStateKey.ProtectedByFriendlyBot] = true;
            preconditions[(int)AIStateKey.TeamMateHasEnemyFlag] = true;
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            botComponent.FindPathToMovingPosition(botComponent.EnemyFlagPosition);

            int numLinks;
            // A path of at most one link counts as already beside the flag; if no link count is
            // available, the bot keeps following the path.
            if (botComponent.GetNumLinksToTarget(out numLinks) && numLinks <= 1)
            {
                // If already close to the flag, just go anywhere around it
                botComponent.StrafeRandomly(botComponent.EnemyFlagPosition);
            }
            else
            {
                botComponent.FollowPath(botComponent.EnemyFlagPosition);
            }
        }

        public override string ToString()
        {
            return "Protect Friendly Flag Carrier";
        }
    }
}
