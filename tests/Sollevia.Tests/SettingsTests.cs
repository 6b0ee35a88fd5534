/*
 * Checks that player settings survive a save and load, that a load with no save file falls back to
 * the signed-in profile's defaults, and that starting a match on a locked map keeps the game at
 * the main menu and opens the purchase window. Each test runs on the game's thread through
 * TestGame.Run, so all of them share one game and the SettingsManager and GuiManager singletons.
 * For that reason the first test writes the player's original values back before it ends.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Sollevia.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Path.Combine throws if SOLLEVIA_SAVE_DIR is unset, so this only works after TestGame's
        /// static constructor has set it, which any call to Run guarantees.
        /// </summary>
        static string SaveFile
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("SOLLEVIA_SAVE_DIR"), "Sollevia360", "Player1", "player_settings.xml"); }
        }

        /// <summary>
        /// Writes all four saved fields together, so a test can switch between two distinct sets of
        /// values and tell which set a load produced.
        /// </summary>
        static void Set(PlayerSettings settings, Color color, ControlStyle controlStyle, float sensitivity, bool minimalHud)
        {
            settings.Color = color;
            settings.ControlStyle = controlStyle;
            settings.Sensitivity = sensitivity;
            settings.MinimalHud = minimalHud;
        }

        [Fact]
        public void SavedSettingsAreLoadedBack()
        {
            TestGame.Run(game =>
            {
                // The current values are kept so they can be restored and saved again at the end.
                PlayerSettings settings = SettingsManager.Instance.GetSettings(PlayerIndex.One);
                Color color = settings.Color;
                ControlStyle controlStyle = settings.ControlStyle;
                float sensitivity = settings.Sensitivity;
                bool minimalHud = settings.MinimalHud;

                Set(settings, Color.Orange, ControlStyle.Classic, 1.4f, true);
                SettingsManager.Instance.SavePlayerSettings(PlayerIndex.One, true);
                Assert.True(File.Exists(SaveFile));
                // Changing the values in memory after saving means the assertions below can only
                // pass if the load really read the file.
                Set(settings, Color.Blue, ControlStyle.Chasecam, 0.2f, false);

                SettingsManager.Instance.LoadPlayerSettings(PlayerIndex.One);
                // The settings are fetched again rather than reusing the earlier reference, so the
                // check holds even if loading replaces the object.
                PlayerSettings loaded = SettingsManager.Instance.GetSettings(PlayerIndex.One);
                Assert.Equal(Color.Orange, loaded.Color);
                Assert.Equal(ControlStyle.Classic, loaded.ControlStyle);
                Assert.Equal(1.4f, loaded.Sensitivity);
                Assert.True(loaded.MinimalHud);

                // Restoring and re-saving leaves the shared save file and singleton as they were
                // for the other tests.
                Set(loaded, color, controlStyle, sensitivity, minimalHud);
                SettingsManager.Instance.SavePlayerSettings(PlayerIndex.One, true);
            });
        }

        [Fact]
        public void WithoutASavedFileTheProfileDefaultsAreTaken()
        {
            TestGame.Run(game =>
            {
                PlayerSettings settings = SettingsManager.Instance.GetSettings(PlayerIndex.One);
                // File.Delete does not throw when the file is absent, so this works whether or not
                // an earlier test saved.
                File.Delete(SaveFile);
                // Non-default values on the same object show whether the load resets it in place:
                // the name is expected to become the gamertag and the sensitivity 1.
                settings.Name = "Someone";
                settings.Sensitivity = 2f;

                SettingsManager.Instance.LoadPlayerSettings(PlayerIndex.One);
                Assert.Equal(Gamer.SignedInGamers[PlayerIndex.One].Gamertag, settings.Name);
                Assert.Equal(1f, settings.Sensitivity);
            });
        }

        [Fact]
        public void ALockedMapOpensThePurchaseWindowAndDoesNotLoad()
        {
            TestGame.Run(game =>
            {
                GameSettingsWindow window = GuiManager.Instance.GameSettingsWindow;
                GameSettings settings = window.GameSettings;
                // The test relies on this map being locked, so starting it should open the
                // purchase window instead of loading.
                settings.MapFile = "Data/Maps/tutorial.map";
                GuiManager.Instance.AddWindow(window);
                window.GameSettings = settings;

                // Start is non-public, so reflection calls it directly with no arguments.
                typeof(GameSettingsWindow).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
                // After three frames the state is still MainMenu, which shows that no loading
                // began.
                TestGame.Step(game, 3);
                Assert.Equal(GameState.MainMenu, game.GameState);

                bool purchaseWindowClosed = false;
                // RemoveWindow is expected to close the purchase window, which the handler
                // records. The handler is detached right afterwards so the shared window keeps no
                // reference to this test.
                WindowClosedEventHandler closed = sender => purchaseWindowClosed = true;
                GuiManager.Instance.PurchaseWindow.Closed += closed;
                GuiManager.Instance.RemoveWindow();
                GuiManager.Instance.PurchaseWindow.Closed -= closed;
                Assert.True(purchaseWindowClosed);
                Assert.False(GuiManager.Instance.HasFocus);
            });
        }
    }
}
