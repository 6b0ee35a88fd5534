/*
 * Describes one bot action that fetches a given weapon. The constructor records which can-use
 * state becomes true, GetCost prices the action from the bot's distance to that weapon in a
 * WorldState, and ActivateAction moves the BotComponent along a path to the matching item. The
 * constructor and GetCost accept the same six weapon types and throw NotImplementedException for
 * any other.
 */
namespace Sollevia
{
    using System;

    public class PickupWeaponAction : Action
    {
        /// <summary>
        /// Fixed at construction; it picks the effect flag, the distance key used for the cost and
        /// the item the path leads to.
        /// </summary>
        WeaponType weaponType;

        /// <summary>
        /// Only effects are written here; this constructor adds no preconditions.
        /// </summary>
        public PickupWeaponAction(WeaponType weaponType)
        {
            this.weaponType = weaponType;

            // What does this action achieve?
            switch (weaponType)
            {
                case WeaponType.MachineGun:
                    // Only the matching CanUse flag is set; the katana is missing here, so it throws
                    // like any other unlisted type.
                    this.effects[(int)AIStateKey.CanUseMachineGun] = true;
                    break;
                case WeaponType.Shotgun:
                    this.effects[(int)AIStateKey.CanUseShotgun] = true;
                    break;
                case WeaponType.BananaCocktail:
                    this.effects[(int)AIStateKey.CanUseBananaCocktail] = true;
                    break;
                case WeaponType.RocketLauncher:
                    this.effects[(int)AIStateKey.CanUseRocketLauncher] = true;
                    break;
                case WeaponType.ShockRifle:
                    this.effects[(int)AIStateKey.CanUseShockRifle] = true;
                    break;
                case WeaponType.CocoFlash:
                    this.effects[(int)AIStateKey.CanUseCocoFlash] = true;
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Cost grows with distance. The distance state for the weapon is converted to int and
        /// scaled by 0.1, so a distance of 25 gives 2.5 and a distance of 0 makes the pickup free.
        /// </summary>
        public override float GetCost(WorldState worldState)
        {
            switch (this.weaponType)
            {
                case WeaponType.MachineGun:
                    return 0.1f * (int)worldState[AIStateKey.DistanceToMachineGun];
                case WeaponType.Shotgun:
                    return 0.1f * (int)worldState[AIStateKey.DistanceToShotgun];
                case WeaponType.BananaCocktail:
                    return 0.1f * (int)worldState[AIStateKey.DistanceToBananaCocktail];
                case WeaponType.RocketLauncher:
                    return 0.1f * (int)worldState[AIStateKey.DistanceToRocketLauncher];
                case WeaponType.ShockRifle:
                    return 0.1f * (int)worldState[AIStateKey.DistanceToShockRifle];
                case WeaponType.CocoFlash:
                    return 0.1f * (int)worldState[AIStateKey.DistanceToCocoFlash];
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// A path is requested only while the path finder is idle, so later calls keep following
        /// the path already found. FollowPath runs on every call, including the one that requested
        /// the path.
        /// </summary>
        public override void ActivateAction(BotComponent botComponent)
        {
            if (botComponent.PathFinderIdle)
            {
                // The weapon type is mapped to the item type of its pickup before the search.
                ItemType itemType = ItemPickup.GetItemTypeFromWeaponType(this.weaponType);
                botComponent.FindPathToItem(itemType);
            }

            botComponent.FollowPath();
        }

        public override string ToString()
        {
            return "Pickup " + weaponType.ToString();
        }
    }
}
