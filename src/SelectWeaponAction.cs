/*
 * Describes a bot action that switches to a given weapon. The constructor records that afterwards
 * the selected-weapon state equals this weapon and, except for the katana, requires the matching
 * can-use state to be true beforehand. ActivateAction then presses the matching select input by
 * setting its bit in the BotComponent's ActionsDown mask. Weapon types outside the seven handled
 * throw NotImplementedException in both places.
 */
using Microsoft.Xna.Framework;

namespace Sollevia
{
    using System;

    public class SelectWeaponAction : Action
    {
        /// <summary>
        /// Shared by the constructor, ActivateAction and ToString.
        /// </summary>
        WeaponType weaponType;

        public SelectWeaponAction(WeaponType weaponType)
        {
            this.weaponType = weaponType;

            // What does this action achieve?
            this.effects[(int)AIStateKey.SelectedWeapon] = (StateValue)weaponType;

            // What needs to happen for this action to run correctly?
            switch (weaponType)
            {
                case WeaponType.MachineGun:
                    this.preconditions[(int)AIStateKey.CanUseMachineGun] = true;
                    break;
                case WeaponType.Shotgun:
                    this.preconditions[(int)AIStateKey.CanUseShotgun] = true;
                    break;
                case WeaponType.BananaCocktail:
                    this.preconditions[(int)AIStateKey.CanUseBananaCocktail] = true;
                    break;
                case WeaponType.RocketLauncher:
                    this.preconditions[(int)AIStateKey.CanUseRocketLauncher] = true;
                    break;
                case WeaponType.ShockRifle:
                    this.preconditions[(int)AIStateKey.CanUseShockRifle] = true;
                    break;
                case WeaponType.CocoFlash:
                    this.preconditions[(int)AIStateKey.CanUseCocoFlash] = true;
                    break;
                // The katana needs no can-use precondition, so this action has no preconditions
                // for it.
                case WeaponType.Katana:
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The selection bit is ORed into ActionsDown, which leaves bits already set in the mask in
        /// place. Each InputAction value is used as a bit position, so a value of 3 would set the
        /// bit worth 8.
        /// </summary>
        public override void ActivateAction(BotComponent botComponent)
        {
            switch (weaponType)
            {
                case WeaponType.Katana:
                    botComponent.ActionsDown |= 1 << (int)InputAction.SelectKatana;
                    break;
                case WeaponType.MachineGun:
                    botComponent.ActionsDown |= 1 << (int)InputAction.SelectMachineGun;
                    break;
                case WeaponType.Shotgun:
                    botComponent.ActionsDown |= 1 << (int)InputAction.SelectShotgun;
                    break;
                case WeaponType.BananaCocktail:
                    botComponent.ActionsDown |= 1 << (int)InputAction.SelectBananaCocktail;
                    break;
                case WeaponType.RocketLauncher:
                    botComponent.ActionsDown |= 1 << (int)InputAction.SelectRocketLauncher;
                    break;
                case WeaponType.ShockRifle:
                    botComponent.ActionsDown |= 1 << (int)InputAction.SelectShockRifle;
                    break;
                case WeaponType.CocoFlash:
                    botComponent.ActionsDown |= 1 << (int)InputAction.SelectCocoFlash;
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        public override string ToString()
        {
            return "Select " + weaponType.ToString();
        }
    }
}
