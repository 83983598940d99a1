using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// The caller is not authenticated or not allowed to perform the operation.
    /// </summary>
    public class SecurityException : CacheException
    {
        public SecurityException()
        {
        }

        public SecurityException(string message) : base(message)
        {
        }

        public SecurityException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
