/*
 * Runs whole matches end to end through TestGame against the shipped maps. InMatch configures one
 * local player, easy bots and very low limits (frag limit 2, capture limit 1), so a couple of
 * forced kills end a match, then hands the test the game, the local player and the bots. Kills
 * skip gameplay and go straight through GameMode.OnDamage. Each match test finishes in
 * EndsAndReturnsToTheLobby, which checks the end screen, the 15 s return delay and that all
 * players are cleared. All state lives in singletons such as GameMode.Instance and
 * EntityManager.Instance, so each test must leave the game back at the main menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace Sollevia.Tests
{
    public class FlowTests
    {
        /// <summary>
        /// Loads a shipped map as the match setup's Start does, with one local player and bots,
        /// and runs the test once the match has begun.
        /// </summary>
        static void InMatch(string map, GameModeType mode, int bots, Action<Game, Player, List<Player>> test)
        {
            // The bot list is taken once when the match begins, filtered to PlayerType.Bot.
            TestGame.InMatch(new GameSettings
            {
                MapFile = "Data/Maps/" + map + ".map", GameMode = mode, Theme = Theme.Desert, BotSkill = BotSkill.Easy,
                NumLocalPlayers = 1, NumBots = bots, TimeLimit = 10, FragLimit = 2, TeamFragLimit = 2, CaptureLimit = 1,
            },
            game => test(game, game.LocalPlayers[0].Target, EntityManager.Instance.PlayerEntities.Where(p => p.PlayerType == PlayerType.Bot).ToList()));
        }

        /// <summary>
        /// The match has ended with the scoreboard up, and goes back to the match setup 15 s later.
        /// </summary>
        static void EndsAndReturnsToTheLobby(Game game)
        {
            // A single step lets the game act on the limit reached by the test's last kill.
            TestGame.Step(game, 1);
            Assert.True(GameMode.Instance.GameHasEnded);
            Assert.True(GuiManager.Instance.HasFocus);
            // 14.9 s still leaves the game in the match; another 0.2 s (15.1 s in total) passes
            // the 15 s mark and returns to the menu.
            GameMode.Instance.Update(TimeSpan.FromSeconds(14.9));
            Assert.Equal(GameState.InGame, game.GameState);
            GameMode.Instance.Update(TimeSpan.FromSeconds(0.2));
            Assert.Equal(GameState.MainMenu, game.GameState);
            // Two more steps let the menu take focus and let the player list empty.
            TestGame.Step(game, 2);
            Assert.True(GuiManager.Instance.HasFocus);
            Assert.Empty(EntityManager.Instance.PlayerEntities);
        }

        static void Kill(Player victim, Player aggressor)
        {
            // The 1000 damage is meant to be lethal whenever damage applies at all.
            GameMode.Instance.OnDamage(victim, aggressor, 1000, DamageType.MachineGun, Vector3.UnitX);
        }

        [Fact]
        public void DeathmatchEndsAtTheFragLimitWithTheTopFragger()
        {
            InMatch("arena", GameModeType.DeathMatch, 2, (game, player, bots) =>
            {
                // With frag limit 2, the first kill must not end the match even after a step.
                Kill(bots[0], player);
                TestGame.Step(game, 1);
                Assert.False(GameMode.Instance.GameHasEnded);
                Kill(bots[1], player);
                List<Player> ranked = EntityManager.Instance.PlayerEntities.ToList();
                // Ranked before the end, the player with 2 frags must come first.
                ranked.Sort(DeathMatchSorter.Instance);
                Assert.Same(player, ranked[0]);
                EndsAndReturnsToTheLobby(game);
            });
        }

        [Fact]
        public void TeamDeathmatchSparesTeammatesAndChargesSuicides()
        {
            // Five bots plus the player split 3 against 3, so red is the player and two bots.
            InMatch("arena", GameModeType.TeamDeathMatch, 5, (game, player, bots) =>
            {
                TeamDeathMatch mode = (TeamDeathMatch)GameMode.Instance;
                Player mate = bots.First(b => b.Team == Team.Red);
                List<Player> enemies = bots.Where(b => b.Team == Team.Blue).ToList();
                Assert.Equal(Team.Red, player.Team);
                Assert.Equal(3, enemies.Count);

                Kill(mate, player);
                // Full health shows that a teammate's kill did no damage.
                Assert.Equal(100, mate.Health);
                Kill(enemies[0], enemies[0]);
                // A blue suicide costs blue one point, taking it from 0 to -1.
                Assert.Equal(-1, mode.BlueTeamScore);

                Kill(enemies[1], player);
                Kill(enemies[2], mate);
                // Two kills by red players reach the team frag limit of 2.
                Assert.Equal(2, mode.RedTeamScore);
                EndsAndReturnsToTheLobby(game);
            });
        }

        [Fact]
        public void CaptureTheFlagTakesDropsReturnsAndCaptures()
        {
            InMatch("fortress", GameModeType.CaptureTheFlag, 3, (game, player, bots) =>
            {
                CaptureTheFlag mode = (CaptureTheFlag)GameMode.Instance;
                Player mate = bots.Single(b => b.Team == Team.Red);
                List<Player> enemies = bots.Where(b => b.Team == Team.Blue).ToList();

                // Walking onto the enemy flag takes it.
                for (int i = 0; i < 60 && mode.BlueFlag.Carrier != player; i++)
                {
                    player.Position = mode.BlueFlag.Position;
                    TestGame.Step(game, 1);
                }
                Assert.Same(player, mode.BlueFlag.Carrier);

                // On a client, the host's drop packet drops the carried flag where it says.
                PacketWriter writer = new PacketWriter();
                // The packet is the team byte followed by the position, the order ReceivePacket
                // reads them in.
                writer.Write((byte)Team.Blue);
                writer.WritePosition(mode.BlueFlag.Position);
                PacketReader reader = new PacketReader();
                ((MemoryStream)writer.BaseStream).WriteTo(reader.BaseStream);
                // The reader's stream is rewound so ReceivePacket reads from the first byte.
                reader.BaseStream.Position = 0;
                mode.ReceivePacket(PacketType.CtfFlagDropped, reader);
                Assert.True(mode.BlueFlag.IsDropped);
                // Touching the dropped flag takes it again.
                mode.OnFlagContact(player, mode.BlueFlag);
                Assert.Same(player, mode.BlueFlag.Carrier);

                // A carrier's death drops the flag; a teammate returns it.
                mode.OnFlagContact(enemies[0], mode.RedFlag);
                Kill(enemies[0], player);
                Assert.True(mode.RedFlag.IsDropped);
                mode.OnFlagContact(mate, mode.RedFlag);
                Assert.True(mode.RedFlag.IsAtHome);

                // Left on the ground, it goes home by itself after 30 s.
                mode.OnFlagContact(enemies[1], mode.RedFlag);
                Kill(enemies[1], player);
                // 29.9 s and 0.2 s bracket the 30 s return timer.
                mode.RedFlag.Update(TimeSpan.FromSeconds(29.9));
                Assert.True(mode.RedFlag.IsDropped);
                mode.RedFlag.Update(TimeSpan.FromSeconds(0.2));
                Assert.True(mode.RedFlag.IsAtHome);

                // Bringing the enemy flag to the flag at home scores and reaches the limit.
                mode.OnFlagContact(player, mode.RedFlag);
                Assert.Equal(1, mode.RedTeamScore);
                Assert.Equal(0, mode.BlueTeamScore);
                Assert.True(mode.BlueFlag.IsAtHome);
                EndsAndReturnsToTheLobby(game);
            });
        }

        [Fact]
        public void TheTutorialOpensTheFirstPortalOnceThePlayerHasTurned()
        {
            TestGame.Run(game =>
            {
                game.IsActive = true;
                game.StartTutorial();
                // Loading takes several steps; the loop waits up to 600 for the match to start.
                for (int i = 0; i < 600 && game.GameState != GameState.InGame; i++)
                    TestGame.Step(game, 1);
                // The finally block returns to the main menu even when an assertion fails, so
                // later tests do not inherit a running tutorial.
                try
                {
                    Player player = game.LocalPlayers[0].Target;
                    Portal portal = BlockManager.Instance.Portals.First(p => p.Color == Portal.PortalColor.Blue && !p.ExitOnly);
                    TestGame.Step(game, 10);
                    // The welcome box is closed.
                    GuiManager.Instance.RemoveWindow();
                    TestGame.Step(game, 5);
                    // Before the player turns, the first blue portal refuses entry.
                    Assert.False(GameMode.Instance.EntityEnterPortal(portal, player));

                    // Moving the crosshair off centre is how the test has the player turn.
                    player.CrosshairNormalisedPosition = new Vector2(0.2f, 0);
                    TestGame.Step(game, 5);
                    Assert.True(GameMode.Instance.EntityEnterPortal(portal, player));

                    // Through the portal the katana section starts with its bot.
                    PortalComponent portalComponent = player.GetComponent<PortalComponent>();
                    // The player is placed at local (15, 0, 3.5) in the portal's block, and the
                    // test waits up to 120 steps for it to come out of the exit portal.
                    player.Position = portal.Block.LocalToGlobalPosition(new Vector3(15, 0, 3.5f));
                    for (int i = 0; i < 120 && portalComponent.JustExitedPortal != portal.ExitPortal; i++)
                        TestGame.Step(game, 1);
                    Assert.Same(portal.ExitPortal, portalComponent.JustExitedPortal);
                    Assert.Contains(EntityManager.Instance.PlayerEntities, p => p.PlayerType == PlayerType.Bot && p.Alive);
                }
                finally
                {
                    game.ReturnToMainMenu();
                }
            });
        }
    }
}
