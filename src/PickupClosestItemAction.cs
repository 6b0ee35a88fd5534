/*
 * Bot planner action that claims health, armor, ammo, Coco Flash and enemy-flag effects by
 * collecting the closest item, priced by how far away that item is.
 */
using System;
using Microsoft.Xna.Framework;

namespace Sollevia
{
    public class PickupClosestItemAction : Action
    {
        public PickupClosestItemAction()
        {
            effects[(int)AIStateKey.HealthAtLeast10] = true;
            effects[(int)AIStateKey.HealthAtLeast150] = true;

            effects[(int)AIStateKey.ArmorAtLeast25] = true;
            effects[(int)AIStateKey.ArmorAtLeast100] = true;
            effects[(int)AIStateKey.HasAmmo] = true;
            effects[(int)AIStateKey.CanUseCocoFlash] = true;
            effects[(int)AIStateKey.HasEnemyFlag] = true;
        }

        public override float GetCost(WorldState worldState)
        {
            // The distance value is cast to int before scaling, so a distance of 20 costs 0.3 × 20
            // = 6.
            return 0.3f * (int)worldState[AIStateKey.DistanceToClosestItem];
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            // A new search starts only when the path finder is idle, so repeated activation keeps
            // following the current path.
            if (botComponent.PathFinderIdle)
                botComponent.FindPathToClosestItem();

            botComponent.FollowPath();
        }

        public override string ToString()
        {
            return "Pickup closest item";
        }
    }
}
