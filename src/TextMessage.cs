/*
 * Pairs a message string with a TimeSpan time.
 */
using System;

namespace Sollevia
{
    public struct TextMessage
    {
        public string Message;
        public TimeSpan Time;
    }
}
