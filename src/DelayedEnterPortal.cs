/*
 * Pairs a Portal with the SendTime at which its deferred entry applies.
 */
using System;

namespace Sollevia
{
    public struct DelayedEnterPortal
    {
        public TimeSpan SendTime;
        public Portal Portal;
    }
}
