// Stand-in for the CLR Profiler's control API (CLRProfilerControl.LogWriteLine), which can't be
// had here: it writes the line to the game's own Log. Compiled into the game, not into
// Sollevia.Stubs.
namespace Sollevia
{
    static class CLRProfilerControl
    {
        public static void LogWriteLine(string message)
        {
            Log.Trace(message);
        }
    }
}
