using Microsoft.Xna.Framework;

namespace Sollevia
{
    public class GetWithinRangeAction : Action
    {
        TargetRange range;

        /// <summary>
        /// Cost table indexed by [wanted range, current range], read in GetCost.
        /// </summary>
        float[,] rangeCosts = new float[(int)TargetRange.Count, (int)TargetRange.Count];

        public GetWithinRangeAction(TargetRange range)
        {
            this.range = range;

            this.effects[(int)AIStateKey.TargetRange] = range;

            for (int i = 0; i < (int)TargetRange.Count; i++)
                for (int j = 0; j < (int)TargetRange.Count; j++)
                    rangeCosts[i, j] = 1;

            // Crossing more range bands costs more. Going from Far to Close costs 20, which is
            // four times the cost of a single step.
            rangeCosts[(int)TargetRange.Far, (int)TargetRange.Close] = 20;
            rangeCosts[(int)TargetRange.Far, (int)TargetRange.SomeDistance] = 10;
            rangeCosts[(int)TargetRange.Far, (int)TargetRange.Near] = 5;

            rangeCosts[(int)TargetRange.Near, (int)TargetRange.Close] = 10;
            rangeCosts[(int)TargetRange.Near, (int)TargetRange.SomeDistance] = 5;
            rangeCosts[(int)TargetRange.Near, (int)TargetRange.Far] = 5;

            rangeCosts[(int)TargetRange.SomeDistance, (int)TargetRange.Close] = 5;
            rangeCosts[(int)TargetRange.SomeDistance, (int)TargetRange.Near] = 5;
            rangeCosts[(int)TargetRange.SomeDistance, (int)TargetRange.Far] = 10;

            rangeCosts[(int)TargetRange.Close, (int)TargetRange.SomeDistance] = 5;
            rangeCosts[(int)TargetRange.Close, (int)TargetRange.Near] = 10;
            rangeCosts[(int)TargetRange.Close, (int)TargetRange.Far] = 20;
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            botComponent.FindPathToMovingPosition(botComponent.TargetPosition);
            // When the path finder is idle no path was found, so the bot falls back to steering
            // straight at the visible target.
            if (!botComponent.PathFinderIdle)
            {
                botComponent.FollowPath(botComponent.TargetPosition);
                return;
            }

            // Target may be above an unreachable platform, etc.
            // Just get closer anyway since the target is visible.
            Vector3 goal = botComponent.TargetPosition - botComponent.Position;
            // Inside 2 units on an axis no move is added along that axis, which stops jitter
            // around the target.
            const float GoalRadius = 2;
            if (goal.X < -GoalRadius)
                botComponent.ActionsDown |= ActionType.MoveLeft;
            else if (goal.X > GoalRadius)
                botComponent.ActionsDown |= ActionType.MoveRight;

            if (goal.Z < -GoalRadius)
                botComponent.ActionsDown |= ActionType.MoveBackwards;
            else if (goal.Z > GoalRadius)
                botComponent.ActionsDown |= ActionType.MoveForwards;
        }

        public override float GetCost(WorldState worldState)
        {
            TargetRange current = (TargetRange)worldState[AIStateKey.TargetRange];
            // With no range on either side, the cost is large enough that the planner will not
            // pick this action.
            if (range == TargetRange.None || current == TargetRange.None)
                return int.MaxValue;

            float cost = rangeCosts[(int)range, (int)current];
            return cost;
        }

        public override string ToString() { return "Get within " + range; }
    }
}
