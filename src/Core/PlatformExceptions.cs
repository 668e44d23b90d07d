/*
 * Declares three exceptions for platform setup: a general init failure that may wrap a cause, a
 * demand that the process quit because the store relaunches the game, and a possible piracy signal
 * whose constructor takes an inner exception.
 */
using System;

namespace SolmeNex.Platform.Core
{
    public class PlatformInitFailedException : Exception
    {
        public PlatformInitFailedException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    /// <summary>
    /// The store relaunches the game, so this process must quit.
    /// </summary>
    public class PlatformRequiresAppRestartException : Exception
    {
        public PlatformRequiresAppRestartException(string message) : base(message) { }
    }

    public class PlatformPotentialPiracyException : Exception
    {
        public PlatformPotentialPiracyException(string message, Exception innerException) : base(message, innerException) { }
    }
}
