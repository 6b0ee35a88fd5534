/*
 * An exception type with no message or data of its own.
 */
using System;

namespace Sollevia
{
    public class DisconnectWhileLoadingException : Exception
    {
        public DisconnectWhileLoadingException()
        {
        }
    }
}
