using Microsoft.Xna.Framework;

namespace Sollevia
{
    using System;

    public class SelectWeaponAction : Action
    {
        WeaponType weaponType;

        public SelectWeaponAction(WeaponType weaponType)
        {
            this.weaponType = weaponType;

            // What does this action achieve?
            this.effects[(int)AIStateKey.CurrentWeapon] = (StateValue)weaponType;

            // What needs to happen for this action to run correctly?
            switch (weaponType)
            {
                case WeaponType.MachineGun:
                    this.preconditions[(int)AIStateKey.HaveMachineGun] = true;
                    break;
                case WeaponType.Shotgun:
                    this.preconditions[(int)AIStateKey.HaveShotgun] = true;
                    break;
                case WeaponType.BananaCocktail:
                    this.preconditions[(int)AIStateKey.HaveBanana] = true;
                    break;
                case WeaponType.RocketLauncher:
                    this.preconditions[(int)AIStateKey.HaveRocketLauncher] = true;
                    break;
                case WeaponType.ShockRifle:
                    this.preconditions[(int)AIStateKey.HaveShockRifle] = true;
                    break;
                case WeaponType.CocoFlash:
                    this.preconditions[(int)AIStateKey.HaveFlash] = true;
                    break;
                // The katana has no precondition, so it can always be selected.
                case WeaponType.Katana:
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        public override void ActivateAction(BotComponent botComponent)
        {
            switch (weaponType)
            {
                case WeaponType.Katana:
                    // Select buttons are combined with OR so other held buttons stay set.
                    botComponent.ActionsDown |= HeldButtons.SelectKatana;
                    break;
                case WeaponType.MachineGun:
                    botComponent.ActionsDown |= HeldButtons.SelectMachineGun;
                    break;
                case WeaponType.Shotgun:
                    botComponent.ActionsDown |= HeldButtons.SelectShotgun;
                    break;
                case WeaponType.BananaCocktail:
                    botComponent.ActionsDown |= HeldButtons.SelectBananaCocktail;
                    break;
                case WeaponType.RocketLauncher:
                    botComponent.ActionsDown |= HeldButtons.SelectRocketLauncher;
                    break;
                case WeaponType.ShockRifle:
                    botComponent.ActionsDown |= HeldButtons.SelectShockRifle;
                    break;
                case WeaponType.CocoFlash:
                    botComponent.ActionsDown |= HeldButtons.SelectCocoFlash;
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
