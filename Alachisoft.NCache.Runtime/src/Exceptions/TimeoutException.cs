using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// An operation did not complete in the allowed time.
    /// </summary>
    public class TimeoutException : CacheException
    {
        public TimeoutException()
        {
        }

        public TimeoutException(string message) : base(message)
        {
        }

        public TimeoutException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
