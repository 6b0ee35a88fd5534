/*
 * Both tests run on the shared test game through TestGame.Run. The first checks that the game
 * reaches the main menu after ten frames; the second opens yes/no message boxes and answers each
 * by holding Escape or Enter for two frames.
 */
using Microsoft.Xna.Framework.Input;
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
                TestGame.Step(game, 10);
                Assert.Equal(GameState.MainMenu, game.GameState);
            });
        }

        [Fact]
        public void AYesNoBoxClosesWithTheAnswerGiven()
        {
            TestGame.Run(game =>
            {
                MessageBox no = new MessageBox("Continue?", MessageBoxButtons.YesNo);
                GuiManager.Instance.AddWindow(no);
                // The box gets one frame with no keys held before the key frames, so the key press
                // arrives in a later frame than the one that added the box.
                TestGame.Step(game, 1);
                TestGame.StepWithKeys(game, 2, Keys.Escape);
                // After the key press the box must be closed, leaving the GUI without focus;
                // Escape counts as no.
                Assert.False(GuiManager.Instance.HasFocus);
                Assert.False(no.AnsweredYes);

                MessageBox yes = new MessageBox("Continue?", MessageBoxButtons.YesNo);
                GuiManager.Instance.AddWindow(yes);
                TestGame.Step(game, 1);
                TestGame.StepWithKeys(game, 2, Keys.Enter);
                Assert.False(GuiManager.Instance.HasFocus);
                Assert.True(yes.AnsweredYes);
            });
        }
    }
}
