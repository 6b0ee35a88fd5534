using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sollevia.Tests
{
    /// <summary>
    /// The one game of the test run. It lives on its own thread, where its GL context is current,
    /// and every test that touches it runs there through Run.
    /// </summary>
    static class TestGame
    {
        static readonly BlockingCollection<System.Action> work = new BlockingCollection<System.Action>();
        static XnaGame game;

        static TestGame()
        {
            Environment.SetEnvironmentVariable("SOLLEVIA_SAVE_DIR", Path.Combine(Path.GetTempPath(), "sollevia-tests-" + Environment.ProcessId));
            Thread thread = new Thread(() =>
            {
                foreach (System.Action action in work.GetConsumingEnumerable())
                    action();
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Runs the action on the game's thread, starting the game at the main menu the first
        /// time, and rethrows what it throws.
        /// </summary>
        public static void Run(Action<Game> action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try
                    {
                        if (game == null)
                        {
                            game = new XnaGame();
                            game.RunOneFrame();
                        }
                        action(game.SolleviaGame);
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Loads a local match the way the match setup starts one, runs the test in it once it
        /// has begun, then goes back to the main menu.
        /// </summary>
        public static void InMatch(GameSettings settings, Action<Game> test)
        {
            Run(game =>
            {
                // An inactive window pauses a local match.
                game.IsActive = true;
                game.StartLoading(settings);
                for (int i = 0; i < 2000 && game.GameState != GameState.InGame; i++)
                    Step(game, 1);
                Assert.Equal(GameState.InGame, game.GameState);
                // The first frame in game begins the match.
                Step(game, 1);
                try
                {
                    test(game);
                }
                finally
                {
                    game.ReturnToMainMenu();
                    Step(game, 2);
                }
            });
        }

        /// <summary>
        /// Advances the game by a number of 1/60 s frames, each updated then drawn.
        /// </summary>
        public static void Step(Game game, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                game.Update(TimeSpan.FromSeconds(1.0 / 60.0));
                game.Draw();
            }
        }

        /// <summary>
        /// Advances the game by a number of frames with the keys held down, as MonoGame's window
        /// sees them, then lets them go.
        /// </summary>
        public static void StepWithKeys(Game game, int frames, params Keys[] held)
        {
            List<Keys> keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            keys.AddRange(held);
            try
            {
                Step(game, frames);
            }
            finally
            {
                keys.Clear();
            }
        }
    }
}
