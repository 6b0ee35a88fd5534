/*
 * Planner action that needs the friendly flag to be dropped and yields the flag back at home;
 * activating it paths the bot to the flag's position.
 */
namespace Sollevia
{
    class ReturnFriendlyFlagAction : Action
    {
        public ReturnFriendlyFlagAction()
        {
            effects[(int)AIStateKey.FriendlyFlagAtHome] = true;
            preconditions[(int)AIStateKey.FriendlyFlagDropped] = true;
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            botComponent.FindPathToMovingPosition(botComponent.FriendlyFlagPosition);
            botComponent.FollowPath(botComponent.FriendlyFlagPosition);
        }

        public override string ToString() { return "Return Friendly Flag"; }
    }
}
