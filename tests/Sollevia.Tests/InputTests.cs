using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Sollevia.Tests
{
    public class InputTests
    {
        [Fact]
        public void DefaultKeysSetTheirActionsForPlayerOne()
        {
            GameSettings settings = new GameSettings();
            settings.MapFile = "Data/Maps/arena.map";
            settings.GameMode = GameModeType.DeathMatch;
            settings.TimeLimit = 10;
            settings.FragLimit = 10;
            settings.NumLocalPlayers = 1;
            TestGame.InMatch(settings, game =>
            {
                Player player = game.LocalPlayers[0].Target;
                // The keys MonoGame's window has seen held down.
                List<Keys> keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                keys.AddRange(new[] { Keys.LeftControl, Keys.LeftShift, Keys.D3, Keys.Down });
                try
                {
                    TestGame.Step(game, 1);
                }
                finally
                {
                    keys.Clear();
                }
                Assert.True(player.IsActionDown(InputAction.Fire));
                Assert.True(player.IsActionDown(InputAction.AltFire));
                Assert.True(player.IsActionDown(InputAction.SelectShotgun));
                Assert.True(player.IsActionDown(InputAction.NextWeapon));
                Assert.False(player.IsActionDown(InputAction.Jump));
            });
        }
    }
}
