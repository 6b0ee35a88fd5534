// Stand-in for Thread.SetProcessorAffinity, which only the Xbox 360's .NET Compact Framework
// has: the desktop runtime places threads itself, so this does nothing. Compiled into the game,
// not into Sollevia.Stubs.
using System.Threading;

namespace Sollevia
{
    static class ThreadExtensions
    {
        public static void SetProcessorAffinity(this Thread thread, int[] processors)
        {
        }
    }
}
