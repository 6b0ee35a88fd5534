using Xunit;

namespace Sollevia.Tests
{
    public class StartTests
    {
        [Fact]
        public void GameStartsAtTheMainMenu()
        {
            TestGame.Run(game =>
            {
                // After ten steps with no input the game is still at the main menu.
                TestGame.Step(game, 10);
                Assert.Equal(GameState.MainMenu, game.GameState);
            });
        }
    }
}
