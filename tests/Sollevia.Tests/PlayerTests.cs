/*
 * Exercises player rules inside real matches driven by TestGame: press detection, damage to armour
 * and health, death and respawn, weapon pickups and automatic selection, infinite ammo through a
 * reload, and walking out of a portal with the chase camera. Most tests go through InDeathMatch,
 * which starts a two-player local deathmatch on the arena map and hands the test the game and both
 * players. TestGame.Step advances the match by frames, with counts long enough for respawn timers
 * and reloads to run out.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Sollevia.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void ButtonsHeldWhenAMenuClosesAreNoPress()
        {
            Player player = new Player(PlayerType.Menu);

            // ActionsDown is a bit mask indexed by InputAction: the first assignment is a press
            // because Jump was up before, the second, with the same mask, is not, since Jump was
            // already down.
            player.ActionsDown = 1 << (int)InputAction.Jump;
            Assert.True(player.IsActionPressed(InputAction.Jump));
            player.ActionsDown = 1 << (int)InputAction.Jump;
            Assert.False(player.IsActionPressed(InputAction.Jump));

            // OverrideActionsDown marks Fire as held without counting a press, as for a button
            // still down when a menu closes.
            player.OverrideActionsDown(1 << (int)InputAction.Fire);
            Assert.True(player.IsActionDown(InputAction.Fire));
            Assert.False(player.IsActionPressed(InputAction.Fire));
        }

        [Fact]
        public void HitsTakeArmourThenHealthAndTheKillIsScored()
        {
            InDeathMatch((game, player, other) =>
            {
                // The 20 armour takes the first 20 of the 50 damage; the other 30 comes off 100
                // health, leaving 70.
                player.Armor = 20;
                GameMode.Instance.OnDamage(player, other, 50, DamageType.MachineGun, Vector3.UnitX);
                Assert.Equal(0, player.Armor);
                Assert.Equal(70, player.Health);

                // 70 more brings health to exactly zero: the death is counted for the player, the
                // kill for the attacker, and the dead player's weapons are cleared.
                GameMode.Instance.OnDamage(player, other, 70, DamageType.MachineGun, Vector3.UnitX);
                Assert.False(player.Alive);
                Assert.Equal(1, player.Deaths);
                Assert.Equal(1, other.Kills);
                Assert.Empty(player.Weapons);
            });
        }

        [Fact]
        public void TheDeadRespawnWhenTheTimerRunsOut()
        {
            InDeathMatch((game, player, other) =>
            {
                // 1000 damage kills at once; still dead after 170 steps and alive again by 190, so
                // the respawn timer ends between the two.
                GameMode.Instance.OnDamage(player, other, 1000, DamageType.Katana, Vector3.UnitX);
                TestGame.Step(game, 170);
                Assert.False(player.Alive);
                TestGame.Step(game, 20);
                Assert.True(player.Alive);
                Assert.Equal(100, player.Health);
                // A respawn restores full health and the starting weapons, Katana then MachineGun,
                // with the machine gun selected.
                Assert.Equal(new[] { WeaponType.Katana, WeaponType.MachineGun }, player.Weapons.Select(w => w.WeaponType));
                Assert.Equal(WeaponType.MachineGun, player.SelectedWeapon.WeaponType);
            });
        }

        [Fact]
        public void PickupsAddOrTopUpAndSelectionFollowsTheRules()
        {
            InDeathMatch((game, player, other) =>
            {
                // With MorePowerful auto-switch, set in the settings and applied by
                // LoadPlayerSettings, a pickup is selected only if it beats the current weapon;
                // the shotgun beats the starting machine gun.
                SettingsManager.Instance.GetSettings(PlayerIndex.One).AutoSwitchType = AutoSwitchType.MorePowerful;
                player.LoadPlayerSettings();

                player.PickupWeapon(EntityManager.Instance.GetShotgun());
                Assert.Equal(WeaponType.Shotgun, player.SelectedWeapon.WeaponType);

                // A second machine gun goes into the other hand; it is less powerful than the shotgun
                player.PickupWeapon(EntityManager.Instance.GetMachineGun());
                MachineGun machineGun = player.GetWeapon<MachineGun>();
                // Three weapons: the second machine gun joins the first as dual wield instead of
                // adding an entry, and the test expects 90 spare rounds.
                Assert.Equal(3, player.Weapons.Count);
                Assert.True(machineGun.DualWield);
                Assert.Equal(90, machineGun.SpareAmmo);
                Assert.Equal(WeaponType.Shotgun, player.SelectedWeapon.WeaponType);

                // The rocket launcher is not held, an empty clip makes the shotgun unselectable,
                // and the katana stays selectable.
                Assert.False(player.CanSelectWeapon(WeaponType.RocketLauncher));
                player.SelectedWeapon.AmmoInClip = 0;
                Assert.False(player.CanSelectWeapon(WeaponType.Shotgun));
                Assert.True(player.CanSelectWeapon(WeaponType.Katana));

                // An empty weapon is put away for the most powerful one left
                TestGame.Step(game, 1);
                // One step lets the player's update put away the empty shotgun; the machine gun is
                // chosen over the katana.
                Assert.Same(machineGun, player.SelectedWeapon);
            });
        }

        [Fact]
        public void InfiniteAmmoKeepsTheSpareAmmoFullThroughAReload()
        {
            InDeathMatch((game, player, other) =>
            {
                Weapon machineGun = player.SelectedWeapon;
                // The cheat is on only for these 180 steps, long enough for the reload: the clip
                // refills and spare ammo stays at its maximum.
                CheatsManager.Instance.InfiniteAmmo = true;
                machineGun.AmmoInClip = 0;
                TestGame.Step(game, 180);
                CheatsManager.Instance.InfiniteAmmo = false;
                Assert.Equal(machineGun.MaxAmmoInClip, machineGun.AmmoInClip);
                Assert.Equal(machineGun.MaxSpareAmmo, machineGun.SpareAmmo);

                // With the cheat off the same reload takes a full clip out of spare ammo, which
                // started full, so spare ends at MaxSpareAmmo minus MaxAmmoInClip.
                machineGun.AmmoInClip = 0;
                TestGame.Step(game, 180);
                Assert.Equal(machineGun.MaxAmmoInClip, machineGun.AmmoInClip);
                Assert.Equal(machineGun.MaxSpareAmmo - machineGun.MaxAmmoInClip, machineGun.SpareAmmo);
            });
        }

        [Fact]
        public void TheChaseCameraWalksThePlayerOutOfTheGreenExitWithTheMachineGun()
        {
            GameSettings settings = new GameSettings();
            settings.MapFile = "Data/Maps/tutorial.map";
            settings.GameMode = GameModeType.DeathMatch;
            settings.TimeLimit = 10;
            settings.FragLimit = 25;
            settings.NumLocalPlayers = 1;
            TestGame.InMatch(settings, game =>
            {
                Player player = game.LocalPlayers[0].Target;
                // The control style is applied to the player through LoadPlayerSettings.
                SettingsManager.Instance.GetSettings(PlayerIndex.One).ControlStyle = ControlStyle.Chasecam;
                player.LoadPlayerSettings();
                // The first green portal that is an entrance rather than exit-only; the player
                // must come out of its ExitPortal.
                Portal portal = BlockManager.Instance.Portals.First(p => p.Color == Portal.PortalColor.Green && !p.ExitOnly);
                // Walked into the doorway facing the portal, the way the game turns him through it.
                player.Position = portal.Block.LocalToGlobalPosition(new Vector3(15, 0, 3.5f));
                Vector3 facing = portal.Position - player.Position;
                // A crosshair offset of length 0.2 pointing toward the portal along X and Z.
                player.CrosshairNormalisedPosition = 0.2f * Vector2.Normalize(new Vector2(facing.X, facing.Z));
                PortalComponent portalComponent = player.GetComponent<PortalComponent>();
                // Up to 120 steps, stopping early once the portal component reports leaving
                // through the exit; five more steps follow before the weapon check.
                for (int i = 0; i < 120 && portalComponent.JustExitedPortal != portal.ExitPortal; i++)
                    TestGame.Step(game, 1);
                TestGame.Step(game, 5);
                Assert.Equal(WeaponType.MachineGun, player.SelectedWeapon.WeaponType);
                Vector3 start = player.Position;

                // Holding W for 60 steps must carry the player more than 10 units further from the
                // exit than where the walk began.
                TestGame.StepWithKeys(game, 60, Keys.W);
                // Further into the Shotgun room, away from the exit and the wall behind it
                Assert.True(Vector3.Distance(player.Position, portal.ExitPortal.Position) > Vector3.Distance(start, portal.ExitPortal.Position) + 10);
            });
        }

        /// <summary>
        /// A local deathmatch with two local players. The second never joins, so nothing but the
        /// test touches the first.
        /// </summary>
        static void InDeathMatch(Action<Game, Player, Player> test)
        {
            GameSettings settings = new GameSettings();
            settings.MapFile = "Data/Maps/arena.map";
            settings.GameMode = GameModeType.DeathMatch;
            settings.TimeLimit = 10;
            settings.FragLimit = 25;
            settings.NumLocalPlayers = 2;
            // The Target of LocalPlayers[0] is the player under test and that of LocalPlayers[1]
            // the other party in damage calls.
            TestGame.InMatch(settings, game => test(game, game.LocalPlayers[0].Target, game.LocalPlayers[1].Target));
        }
    }
}
