namespace Sollevia
{
    public class SeeTargetAction : Action
    {
        public SeeTargetAction()
        {
            // Seeing the target lets the planner satisfy TargetVisible, at a cost of 5 against
            // FindTargetAction's 1.
            effects[(int)AIStateKey.TargetVisible] = true;
            cost = 5;
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            // The path is searched before following it, so FollowPath uses the newest path to the
            // moving target.
            botComponent.FindPathToMovingPosition(botComponent.TargetPosition);

            botComponent.FollowPath(botComponent.TargetPosition);
        }

        public override string ToString()
        {
            return "See target action";
        }
    }
}
