using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// A management call on a cache or server failed.
    /// </summary>
    public class ManagementException : CacheException
    {
        public ManagementException(string message) : base(message)
        {
        }

        public ManagementException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
