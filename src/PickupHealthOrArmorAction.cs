/*
 * Planner action that promises full health and armor, is priced by the distance to a health or
 * armor item, and is carried out by pathing to that item.
 */
namespace Sollevia
{
    // Using statements
    using System;
    using Microsoft.Xna.Framework;

    public class PickupHealthOrArmorAction : Action
    {
        public PickupHealthOrArmorAction()
        {
            effects[(int)AIStateKey.FullHealthAndArmor] = true;
        }

        public override float GetCost(WorldState worldState)
        {
            // The cost scales with the distance value cast to int, so closer items are cheaper;
            // for example, 30 gives 3.0.
            return 0.1f * (int)worldState[AIStateKey.DistanceToHealthOrArmorItem];
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            // A new path search starts only when the path finder is idle; otherwise the bot just
            // keeps following the current path.
            if (botComponent.PathFinderIdle)
            {
                botComponent.FindPathToHealthOrArmor();
            }

            botComponent.FollowPath();
        }

        public override string ToString() { return "Pickup health or armor"; }
    }
}
