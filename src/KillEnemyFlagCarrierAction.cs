/*
 * Bot planner action whose effect is that the friendly flag is dropped; activating it paths toward
 * the friendly flag's possibly moving position and follows that path.
 */
using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    class KillEnemyFlagCarrierAction : Action
    {
        public KillEnemyFlagCarrierAction()
        {
            effects[(int)AIStateKey.FriendlyFlagDropped] = true;
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            botComponent.FindPathToMovingPosition(botComponent.FriendlyFlagPosition);
            botComponent.FollowPath(botComponent.FriendlyFlagPosition);
        }

        public override string ToString()
        {
            return "Kill Enemy Flag Carrier";
        }
    }
}
