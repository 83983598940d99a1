using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// A failure with no more specific kind, usually wrapping the exception that caused it.
    /// </summary>
    public class GeneralFailureException : CacheException
    {
        public GeneralFailureException(string message) : base(message)
        {
        }

        public GeneralFailureException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
