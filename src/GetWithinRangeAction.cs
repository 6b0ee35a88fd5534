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

            // Crossing more range bands costs more. Going from LongRange to MeleeRange costs 20,
            // which is four times the cost of a single step.
            rangeCosts[(int)TargetRange.LongRange, (int)TargetRange.MeleeRange] = 20;
            rangeCosts[(int)TargetRange.LongRange, (int)TargetRange.CloseRange] = 10;
            rangeCosts[(int)TargetRange.LongRange, (int)TargetRange.MediumRange] = 5;

            rangeCosts[(int)TargetRange.MediumRange, (int)TargetRange.MeleeRange] = 10;
            rangeCosts[(int)TargetRange.MediumRange, (int)TargetRange.CloseRange] = 5;
            rangeCosts[(int)TargetRange.MediumRange, (int)TargetRange.LongRange] = 5;

            rangeCosts[(int)TargetRange.CloseRange, (int)TargetRange.MeleeRange] = 5;
            rangeCosts[(int)TargetRange.CloseRange, (int)TargetRange.MediumRange] = 5;
            rangeCosts[(int)TargetRange.CloseRange, (int)TargetRange.LongRange] = 10;

            rangeCosts[(int)TargetRange.MeleeRange, (int)TargetRange.CloseRange] = 5;
            rangeCosts[(int)TargetRange.MeleeRange, (int)TargetRange.MediumRange] = 10;
            rangeCosts[(int)TargetRange.MeleeRange, (int)TargetRange.LongRange] = 20;
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            botComponent.FindPathToMovingPosition(botComponent.TargetPosition);
            // When the path finder is idle no path was found (target may be above an unreachable
            // platform, etc.), and FollowPath, with no links, steers straight at the target.
            botComponent.FollowPath(botComponent.TargetPosition);
        }

        public override float GetCost(WorldState worldState)
        {
            TargetRange current = (TargetRange)worldState[AIStateKey.TargetRange];
            // With no range on either side, the cost is large enough that the planner will not
            // pick this action.
            if (range == TargetRange.None || current == TargetRange.None)
                return int.MaxValue;

            return rangeCosts[(int)range, (int)current];
        }

        public override string ToString() { return "Get within " + range; }
    }
}
