using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// API logging of a cache failed on the server; logging has to be started again.
    /// </summary>
    public class APILoggingException : CacheException
    {
        public APILoggingException(string message) : base(message)
        {
        }

        public APILoggingException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
