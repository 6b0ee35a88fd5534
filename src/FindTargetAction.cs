/*
 * Lets the planner reach HasTarget at cost 1 by sending the bot along paths to random places.
 */
namespace Sollevia
{
    class FindTargetAction : Action
    {
        public FindTargetAction()
        {
            effects[(int)AIStateKey.HasTarget] = true;
            cost = 1;
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            // A new random destination is picked only when idle, so a path in progress is
            // followed, not replaced.
            if (botComponent.PathFinderIdle)
            {
                botComponent.FindPathToRandomPlace();
            }

            botComponent.FollowPath();
        }

        public override string ToString()
        {
            return "Find target";
        }
    }
}
