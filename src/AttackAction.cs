/*
 * Builds one attack step per weapon type. Each promises that the target ends up dead and requires
 * that weapon to be selected, plus conditions specific to the weapon. It prices itself from a
 * table of weapon against the current target range, and activating it only makes the bot strafe
 * around its target.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Sollevia
{
    public class AttackAction : Action
    {
        WeaponType weaponType;
        /// <summary>
        /// Costs indexed by weapon type value and target range value.
        /// </summary>
        float[,] attackCosts = new float[(int)WeaponType.Count, (int)TargetRange.Count];

        public AttackAction(WeaponType weaponType)
        {
            this.weaponType = weaponType;
            // Every attack shares this effect, so any of them can reach a dead target; only the
            // katana requires melee range instead of a visible target.
            effects[(int)AIStateKey.TargetDead] = true;
            preconditions[(int)AIStateKey.SelectedWeapon] = weaponType;
            switch (weaponType)
            {
                case WeaponType.Katana:
                    preconditions[(int)AIStateKey.TargetRange] = TargetRange.MeleeRange;
                    break;
                case WeaponType.MachineGun:
                    preconditions[(int)AIStateKey.TargetVisible] = true;
                    break;
                case WeaponType.Shotgun:
                    preconditions[(int)AIStateKey.TargetVisible] = true;
                    preconditions[(int)AIStateKey.CanUseShotgun] = true;
                    break;
                case WeaponType.BananaCocktail:
                    preconditions[(int)AIStateKey.TargetVisible] = true;
                    preconditions[(int)AIStateKey.CanUseBananaCocktail] = true;
                    break;
                case WeaponType.RocketLauncher:
                    preconditions[(int)AIStateKey.TargetVisible] = true;
                    preconditions[(int)AIStateKey.CanUseRocketLauncher] = true;
                    break;
                case WeaponType.ShockRifle:
                    preconditions[(int)AIStateKey.TargetVisible] = true;
                    preconditions[(int)AIStateKey.CanUseShockRifle] = true;
                    break;
                // Any weapon type outside these cases, including Count, is rejected here.
                default:
                    throw new ArgumentOutOfRangeException("weaponType");
            }

            // The whole table is filled with 1.0 first, so any cell not overridden below, such as
            // all of row 0, keeps a neutral cost.
            for (int i = 0; i < (int)WeaponType.Count; ++i)
            {
                for (int j = 0; j < (int)TargetRange.Count; ++j)
                {
                    attackCosts[i, j] = 1.0f;
                }
            }

            // Rows are numeric weapon type values and columns numeric target range values; these
            // writes need at least six weapon types and four ranges, or they throw
            // IndexOutOfRangeException.
            attackCosts[1, 0] = 10.0f;
            attackCosts[1, 1] = 5.0f;
            attackCosts[1, 2] = 2.0f;
            attackCosts[1, 3] = 5.0f;

            attackCosts[2, 0] = 1.0f;
            attackCosts[2, 1] = 2.0f;
            attackCosts[2, 2] = 5.0f;
            attackCosts[2, 3] = 10.0f;

            attackCosts[3, 0] = 20.0f;
            attackCosts[3, 1] = 10.0f;
            attackCosts[3, 2] = 5.0f;
            attackCosts[3, 3] = 1.0f;

            attackCosts[4, 0] = 20.0f;
            attackCosts[4, 1] = 5.0f;
            attackCosts[4, 2] = 1.0f;
            attackCosts[4, 3] = 1.0f;

            attackCosts[5, 0] = 10.0f;
            attackCosts[5, 1] = 5.0f;
            attackCosts[5, 2] = 1.0f;
            attackCosts[5, 3] = 1.0f;

        }

        public override float GetCost(WorldState worldState)
        {
            TargetRange targetRange = (TargetRange)worldState[AIStateKey.TargetRange];
            // With no known range the cost is int.MaxValue, about 2.1e9 as a float, far above the
            // table values of 1 to 20.
            if (targetRange == TargetRange.None) return int.MaxValue;
            // For example, a weapon whose value is 3 against a range whose value is 0 reads
            // attackCosts[3, 0] = 20.0.
            float cost = attackCosts[(sbyte)weaponType, (sbyte)targetRange];
            return cost;
        }

        public override void ActivateAction(BotComponent botComponent)
        {

            botComponent.StrafeRandomly(botComponent.TargetPosition);
        }

        public override string ToString()
        {
            return "Attack with " + weaponType;
        }
    }
}
