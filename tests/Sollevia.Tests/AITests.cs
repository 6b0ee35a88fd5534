/*
 * Tests for the bot AI in two layers. The first tests build a WorldState by hand, ask
 * ActionPlanner for a plan toward one goal and compare the action names in order. The later tests
 * write a small map file, start a one-player, one-bot deathmatch through TestGame and step frames
 * until the bot shows the expected behaviour or a step limit runs out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Xunit;

namespace Sollevia.Tests
{
    public class AITests
    {
        /// <summary>
        /// A bot holding only the katana, with a live enemy in sight at medium range and no item
        /// available (UpdateWorldState's int.MaxValue distances).
        /// </summary>
        static WorldState State()
        {
            WorldState state = new WorldState();
            // Relies on the enum order: every key whose value lies from DistanceToMachineGun to
            // DistanceToHealthOrArmorItem is set, so a test that wants an item in reach overwrites
            // just that one distance.
            for (AIStateKey key = AIStateKey.DistanceToMachineGun; key <= AIStateKey.DistanceToHealthOrArmorItem; key++)
                state[key] = int.MaxValue;
            state[AIStateKey.HasTarget] = true;
            state[AIStateKey.TargetRange] = TargetRange.MediumRange;
            state[AIStateKey.TargetVisible] = true;
            state[AIStateKey.SelectedWeapon] = WeaponType.Katana;
            return state;
        }

        static string[] Plan(Goal goal, WorldState state)
        {
            Queue<Action> plan = new Queue<Action>();
            // Fails the test if the planner finds no plan; the queue enumerates from its head, so
            // the names come out in the order the actions would run.
            Assert.True(new ActionPlanner().CreateActionPlan(goal, state, plan));
            return plan.Select(action => action.ToString()).ToArray();
        }

        [Fact]
        public void WithOnlyTheKatanaABotPicksUpANearWeaponToKill()
        {
            WorldState state = State();
            // Only the shotgun gets a finite distance (20 against int.MaxValue for the rest), so
            // the expected plan goes through that pickup.
            state[AIStateKey.DistanceToShotgun] = 20;
            Assert.Equal(new[] { "Pickup Shotgun", "Select Shotgun", "Attack with Shotgun" }, Plan(KillEnemyGoal.Instance, state));
        }

        [Fact]
        public void WithNoWeaponNearABotClosesInWithTheKatana()
        {
            WorldState state = State();
            // Every weapon distance stays at int.MaxValue, so only the katana is expected to be
            // used, after closing in.
            state[AIStateKey.TargetRange] = TargetRange.CloseRange;
            Assert.Equal(new[] { "Get within MeleeRange", "Attack with Katana" }, Plan(KillEnemyGoal.Instance, state));
        }

        [Fact]
        public void ABotSeesAHiddenTargetBeforeShooting()
        {
            WorldState state = State();
            state[AIStateKey.TargetVisible] = false;
            // With the machine gun both selected and usable, the plan expects only the visibility
            // step before the attack.
            state[AIStateKey.SelectedWeapon] = WeaponType.MachineGun;
            state[AIStateKey.CanUseMachineGun] = true;
            Assert.Equal(new[] { "See target action", "Attack with MachineGun" }, Plan(KillEnemyGoal.Instance, state));
        }

        [Fact]
        public void AnAttackerTakesTheEnemyFlagThenCarriesItHome()
        {
            WorldState state = State();
            Assert.Equal(new[] { "Get Enemy Flag", "Capture Enemy Flag" }, Plan(CaptureFlagGoal.Instance, state));
            // Once the flag is held, the expected plan drops the step of getting it.
            state[AIStateKey.HasEnemyFlag] = true;
            Assert.Equal(new[] { "Capture Enemy Flag" }, Plan(CaptureFlagGoal.Instance, state));
        }

        [Fact]
        public void ADefenderReturnsADroppedFlagAndKillsTheCarrierOfATakenOne()
        {
            WorldState state = State();
            state[AIStateKey.FriendlyFlagDropped] = true;
            Assert.Equal(new[] { "Return Friendly Flag" }, Plan(ReturnFlagGoal.Instance, state));
            // Clearing the dropped flag is the taken case, where the expected plan adds killing
            // the carrier.
            state[AIStateKey.FriendlyFlagDropped] = false;
            Assert.Equal(new[] { "Kill Enemy Flag Carrier", "Return Friendly Flag" }, Plan(ReturnFlagGoal.Instance, state));
        }

        [Fact]
        public void ABotWithoutATargetCollectsItemsOrLooksForOne()
        {
            WorldState state = State();
            // Without a target, each of these three goals is expected to plan a single action.
            state[AIStateKey.HasTarget] = false;
            Assert.Equal(new[] { "Pickup closest item" }, Plan(PickupItemsGoal.Instance, state));
            Assert.Equal(new[] { "Pickup health or armor" }, Plan(PickupHealthOrArmorGoal.Instance, state));
            Assert.Equal(new[] { "Find target" }, Plan(FindTargetGoal.Instance, state));
        }

        /// <summary>
        /// Writes a map of width x height squares, each topped by the block type typeAt names (or
        /// empty for null), and runs the test in a deathmatch with one player and one Hard bot.
        /// </summary>
        static void InMatch(int width, int height, Func<int, int, string> typeAt, Action<Game, Player> test)
        {
            // Squares are written with z in the outer loop and x inner, so x runs fastest: on a
            // 16-wide map square (8,0) is the ninth element.
            StringBuilder map = new StringBuilder("<Map Author=\"tests\" Version=\"1\"><Squares Width=\"" + width + "\" Height=\"" + height + "\">");
            for (int z = 0; z < height; z++)
            {
                for (int x = 0; x < width; x++)
                {
                    string typeName = typeAt(x, z);
                    // A null type gives an empty square; any other gets one layer at index 0 with
                    // no rotation.
                    map.Append(typeName == null ? "<Square/>" : "<Square><Layer Index=\"0\" Rotation=\"0\" TypeName=\"" + typeName + "\"/></Square>");
                }
            }
            // The same temporary path is used by every call, so each test overwrites the file of
            // the one before.
            string mapFile = Path.Combine(Path.GetTempPath(), "sollevia-ai-test.map");
            File.WriteAllText(mapFile, map.Append("</Squares></Map>").ToString());

            TestGame.InMatch(new GameSettings
            {
                MapFile = mapFile,
                GameMode = GameModeType.DeathMatch,
                Theme = Theme.Desert,
                BotSkill = BotSkill.Hard,
                TimeLimit = 10,
                FragLimit = 10,
                NumLocalPlayers = 1,
                NumBots = 1,
            },
            game =>
            {
                // Single throws unless the match holds exactly one bot.
                TestGame.Step(game, 1);
                test(game, EntityManager.Instance.PlayerEntities.Single(player => player.PlayerType == PlayerType.Bot));
            });
        }

        /// <summary>
        /// Deathmatch on a 16 x 5 map: a spawn at each end of the bottom row, a shotgun between
        /// them, and an invisible wall on each side of the shotgun that leaves only the top row
        /// open, so the bot must follow the path graph round it.
        /// </summary>
        [Fact]
        public void ABotWalksThePathGraphToAnItem()
        {
            // Spawns sit at (0,0) and (15,0) and the shotgun at (8,0); walls fill x = 4 and x = 11
            // for z 0 to 3, so only the row z = 4 is open.
            InMatch(16, 5, (x, z) => (x == 0 || x == 15) && z == 0 ? "Player Spawn Deathmatch" :
                                     x == 8 && z == 0 ? "Shotgun" :
                                     (x == 4 || x == 11) && z < 4 ? "Invisible Wall" : null, (game, bot) =>
            {
                // The human spawns at the other end, over 50 units away, so the bot has no target
                // and goes for the items.
                for (int i = 0; i < 30 * 60 && !bot.CanSelectWeapon(WeaponType.Shotgun); i++)
                    TestGame.Step(game, 1);
                // The loop above gives up after 30 * 60 single steps, so this fails if the shotgun
                // was not reached by then.
                Assert.True(bot.CanSelectWeapon(WeaponType.Shotgun));
            });
        }

        [Fact]
        public void ABotLeftWithTheKatanaSwingsItAtATargetInMeleeRange()
        {
            // An 8 x 3 map with only two spawns, at (0,1) and (7,1), and no items.
            InMatch(8, 3, (x, z) => (x == 0 || x == 7) && z == 1 ? "Player Spawn Deathmatch" : null, (game, bot) =>
            {
                int swings = 0;
                bot.WeaponFired += player => swings++;
                // Removing every weapon and adding back only the katana leaves no other weapon to
                // select.
                bot.RemoveWeapons();
                bot.AddWeapon(EntityManager.Instance.GetKatana());
                bot.SelectWeapon(WeaponType.Katana);
                // The bot is put 6 units along x from the position of the local player's Target.
                bot.Position = game.LocalPlayers[0].Target.Position + new Vector3(6, 0, 0);
                // Steps at most 5 * 60 times, stopping at the first WeaponFired event.
                for (int i = 0; i < 5 * 60 && swings == 0; i++)
                    TestGame.Step(game, 1);
                Assert.True(swings > 0);
            });
        }
    }
}
