/*
 * Loads one-player local matches on the bundled maps and checks what loading produced: spawn
 * squares, portal pairs, item spawns, pickups, portal travel and jump pads. It also checks the
 * mapping between weapon and item types without running a match. InMatch wraps TestGame.InMatch
 * with fixed limits and one extra frame. TopSections reads the top block of each occupied grid
 * square, and the tests compare that list with BlockManager's portals and item spawns. The game,
 * Grid and BlockManager are shared by all tests, so the test that loads maps itself unloads the
 * level afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace Sollevia.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Runs the test in a local match with one player, then goes back to the main menu.
        /// </summary>
        static void InMatch(string map, GameModeType mode, Theme theme, Action<Game> test)
        {
            // Only the map, mode and theme vary. The limits and the single local player are the
            // same for every match.
            TestGame.InMatch(new GameSettings
            {
                MapFile = "Data/Maps/" + map + ".map", GameMode = mode, Theme = theme, NumLocalPlayers = 1,
                TimeLimit = 10, FragLimit = 10, TeamFragLimit = 10, CaptureLimit = 3,
            },
            game =>
            {
                // One more frame on top of the one TestGame.InMatch already steps after the match
                // begins.
                TestGame.Step(game, 1);
                test(game);
            });
        }

        /// <summary>
        /// Empty squares are skipped. Duplicate names are kept, so callers can count how many
        /// squares carry each block.
        /// </summary>
        static List<string> TopSections()
        {
            return Grid.Instance.Squares.Cast<GridSquare>().Where(s => s.BlockSections.Count > 0)
                .Select(s => s.TopBlockSection.BlockTypeName).ToList();
        }

        [Theory]
        [InlineData("tutorial", GameModeType.Tutorial, Theme.Desert)]
        [InlineData("arena", GameModeType.DeathMatch, Theme.Jungle)]
        [InlineData("fortress", GameModeType.CaptureTheFlag, Theme.Desert)]
        public void EachMapLoadsIntoAMatchOfItsMode(string map, GameModeType mode, Theme theme)
        {
            InMatch(map, mode, theme, game =>
            {
                List<string> tops = TopSections();
                // The tutorial needs at least 9 deathmatch spawns and every other map at least 2.
                Assert.True(tops.Count(x => x == "Player Spawn Deathmatch") >= (map == "tutorial" ? 9 : 2));
                if (mode == GameModeType.CaptureTheFlag)
                {
                    foreach (string name in new[] { "Player Spawn Red", "Player Spawn Blue", "Flag Spawn Red", "Flag Spawn Blue" })
                        Assert.Contains(name, tops);
                }

                // Every entrance leads to the exit of its colour; the tutorial has all seven.
                List<Portal> portals = BlockManager.Instance.Portals;
                Assert.NotEmpty(portals);
                // Only entrances are checked. Each exit is checked only as the target of an
                // entrance.
                foreach (Portal portal in portals.Where(p => !p.ExitOnly))
                {
                    Assert.True(portal.ExitPortal.ExitOnly);
                    Assert.Equal(portal.Color, portal.ExitPortal.Color);
                }
                // Seven entrances plus their seven exits make 14.
                if (map == "tutorial")
                    Assert.Equal(14, portals.Count);

                // Each square counts once even if its name appears in more than one list, and the
                // total must equal the number of item spawns.
                int itemSquares = tops.Count(x => ItemSpawn.WeaponItems.Contains(x) || ItemSpawn.HealthItems.Contains(x) || ItemSpawn.ArmorItems.Contains(x));
                Assert.Equal(itemSquares, BlockManager.Instance.ItemSpawns.Count);
            });
        }

        [Fact]
        public void PlayableMapsTogetherOfferEveryItemAndJumpPad()
        {
            TestGame.Run(game =>
            {
                // Initialized only when needed, since LoadMap is called here without starting a
                // match.
                if (!BlockManager.Instance.Initialized)
                    BlockManager.Instance.Initialize();
                List<string> tops = new List<string>();
                // Map paths are relative to the working directory, and the tutorial is left out.
                foreach (string file in Directory.GetFiles("Data/Maps", "*.map").Where(f => Path.GetFileNameWithoutExtension(f) != "tutorial"))
                {
                    Grid.Instance.LoadMap(file);
                    tops.AddRange(TopSections());
                }
                // Unloading keeps the last map from lingering in the shared grid.
                Grid.Instance.OnUnloadLevel();

                // The names only need to appear somewhere across all the maps taken together, not
                // in any single map.
                foreach (string name in ItemSpawn.WeaponItems.Concat(ItemSpawn.HealthItems).Concat(ItemSpawn.ArmorItems)
                    .Concat(new[] { "Long Jump Pad", "Medium Jump Pad", "High Jump Pad", "Flag Spawn Red", "Flag Spawn Blue" }))
                {
                    Assert.Contains(name, tops);
                }
            });
        }

        [Fact]
        public void ItemPickupsChangeHealthArmourAndWeaponsAndComeBack()
        {
            InMatch("arena", GameModeType.DeathMatch, Theme.Desert, game =>
            {
                Player player = game.LocalPlayers[0].Target;
                Func<ItemType, ItemSpawn> spawn = type => BlockManager.Instance.ItemSpawns.First(x => x.ItemType == type);
                // A known start: 100 health and no armour.
                player.Health = 100;
                player.Armor = 0;

                // A 0.1 s respawn is shorter than the 20 frames of 1/60 s (about 0.33 s) stepped
                // before it is checked again.
                spawn(ItemType.MegaHealthPack).RespawnTime = TimeSpan.FromSeconds(0.1);
                spawn(ItemType.MegaHealthPack).PlayerPickupItem(player);
                // The mega pack raises health from 100 to 150, and at 150 a medium pack is
                // refused.
                Assert.Equal(150, player.Health);
                Assert.False(spawn(ItemType.MegaHealthPack).ItemAvailable);
                Assert.False(spawn(ItemType.MediumHealthPack).ItemPickup.PlayerCanPickupItem(player));

                spawn(ItemType.ArmorRepair).PlayerPickupItem(player);
                // The repair gives 10 armour and the vest raises it to 100, at which point a
                // further repair is refused.
                Assert.Equal(10, player.Armor);
                spawn(ItemType.ArmoredVest).PlayerPickupItem(player);
                Assert.Equal(100, player.Armor);
                Assert.False(spawn(ItemType.ArmorRepair).ItemPickup.PlayerCanPickupItem(player));

                spawn(ItemType.Helmet).PlayerPickupItem(player);
                Assert.True(player.HasHelmet);

                // The shotgun cannot be selected until its pickup has been taken.
                Assert.False(player.CanSelectWeapon(WeaponType.Shotgun));
                spawn(ItemType.Shotgun).PlayerPickupItem(player);
                Assert.True(player.CanSelectWeapon(WeaponType.Shotgun));

                TestGame.Step(game, 20);
                Assert.True(spawn(ItemType.MegaHealthPack).ItemAvailable);
            });
        }

        [Fact]
        public void PortalMovesThePlayerToItsExit()
        {
            InMatch("arena", GameModeType.DeathMatch, Theme.Desert, game =>
            {
                Player player = game.LocalPlayers[0].Target;
                Portal portal = BlockManager.Instance.Portals.First(x => !x.ExitOnly);
                // Standing in the doorway, inside the portal's trigger.
                player.Position = portal.Block.LocalToGlobalPosition(new Vector3(15, 0, 3.5f));
                PortalComponent portalComponent = player.GetComponent<PortalComponent>();
                // Up to 120 frames (2 s), stopping once the component reports leaving through this
                // portal's own exit.
                for (int i = 0; i < 120 && portalComponent.JustExitedPortal != portal.ExitPortal; i++)
                    TestGame.Step(game, 1);
                Assert.False(portalComponent.InPortal);
                // The player must end up within 20 units of the exit.
                Assert.True(Vector3.Distance(player.Position, portal.ExitPortal.Position) < 20);
            });
        }

        [Fact]
        public void JumpPadThrowsThePlayerUp()
        {
            InMatch("arena", GameModeType.DeathMatch, Theme.Desert, game =>
            {
                Player player = game.LocalPlayers[0].Target;
                GridSquare pad = Grid.Instance.GetMatchingSquares("High Jump Pad")[0];
                // Starts the player on top of the first high jump pad.
                player.Position = pad.GetTopCenterPosition();
                float highest = 0;
                // Up to 60 frames (1 s), recording the peak height and stopping once it passes 20.
                for (int i = 0; i < 60 && highest <= 20; i++)
                {
                    TestGame.Step(game, 1);
                    highest = Math.Max(highest, player.Position.Y);
                }
                Assert.True(highest > 20);
            });
        }

        [Fact]
        public void WeaponItemsMapToTheirWeaponsAndBack()
        {
            // A non-weapon item maps to None.
            Assert.Equal(WeaponType.None, ItemPickup.GetWeaponTypeFromItemType(ItemType.Helmet));
            Assert.Equal(WeaponType.CocoFlash, ItemPickup.GetWeaponTypeFromItemType(ItemType.CocoFlash));
            // Every enum value from MachineGun up to but not including Count must round-trip
            // through its item type, while Katana has no item and throws.
            for (WeaponType type = WeaponType.MachineGun; type < WeaponType.Count; type++)
                Assert.Equal(type, ItemPickup.GetWeaponTypeFromItemType(ItemPickup.GetItemTypeFromWeaponType(type)));
            Assert.Throws<ArgumentOutOfRangeException>(() => ItemPickup.GetItemTypeFromWeaponType(WeaponType.Katana));
        }
    }
}
