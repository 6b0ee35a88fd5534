namespace Sollevia
{
    using System;
    using Microsoft.Xna.Framework;
    using System.Diagnostics;

    /// <summary>
    /// The main class.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Gets and sets the command line arguments.
        /// </summary>
        public static string[] CommandLineArgs { get; set; }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            CommandLineArgs = args;

            // With a debugger attached, exceptions are not caught here, so the debugger breaks
            // where they are thrown.
            if (Debugger.IsAttached == true)
            {
                using (XnaGame game = new XnaGame())
                {
                    game.Run();
                }
            }
            else
            {
                // no debugger attached, catch any exceptions and show the error window
                Color[] screenShot = null;
                int screenShotWidth = 0;
                int screenShotHeight = 0;

                // The screenshot variables are declared outside the try so the outer catch can
                // pass them on; with no screenshot they stay null and 0.
                try
                {
                    // A game that throws is not disposed: MonoGame would quit SDL and leave its GL
                    // context for the error window's loop to delete, which crashes.
                    XnaGame game = new XnaGame();
                    {
                        try
                        {
                            game.Run();
                        }
                        catch (Exception)
                        {
                            // try to get a screenshot, but if that throws an exception, then just pass the original
                            // one up
                            try
                            {
                                // The screenshot is taken while the game's device is still alive.
                                screenShot = game.SolleviaGame.GetScreenshot(out screenShotWidth, out screenShotHeight);
                            }
                            catch (Exception)
                            {
                            }

                            // A failed screenshot is swallowed so that the original exception is
                            // the one rethrown.
                            throw;
                        }
                        game.Dispose();
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from constructing or disposing XnaGame also land here, with no
                    // screenshot.
                    using (DisplayError windowHelper = new DisplayError(e, screenShot, screenShotWidth, screenShotHeight))
                    {
                        windowHelper.Run();
                    }
                }
            }
        }
    }
}
