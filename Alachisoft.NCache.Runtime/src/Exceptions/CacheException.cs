using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// Base of the cache's own exceptions; ErrorCode carries the numeric code of the failure, or 0
    /// when none was given.
    /// </summary>
    public class CacheException : Exception
    {
        public int ErrorCode { get; }

        public CacheException()
        {
        }

        public CacheException(string message) : base(message)
        {
        }

        public CacheException(string message, Exception inner) : base(message, inner)
        {
        }

        public CacheException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public CacheException(int errorCode, string message, Exception inner) : base(message, inner)
        {
            ErrorCode = errorCode;
        }
    }
}
