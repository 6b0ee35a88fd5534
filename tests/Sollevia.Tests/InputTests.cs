/*
 * Starts a one-player deathmatch on the arena map, holds four keys for a single step, and checks
 * that each sets its action on the first local player while an action none of them is bound to
 * stays up.
 */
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
                // Left Control, Left Shift, 3 and Down must give Fire, AltFire, SelectShotgun and
                // NextWeapon in the default bindings, all in the same step.
                TestGame.StepWithKeys(game, 1, Keys.LeftControl, Keys.LeftShift, Keys.D3, Keys.Down);
                Assert.True(player.IsActionDown(InputAction.Fire));
                Assert.True(player.IsActionDown(InputAction.AltFire));
                Assert.True(player.IsActionDown(InputAction.SelectShotgun));
                Assert.True(player.IsActionDown(InputAction.NextWeapon));
                Assert.False(player.IsActionDown(InputAction.Jump));
            });
        }
    }
}
