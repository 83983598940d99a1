using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// A cluster member is suspected to have left while an operation was directed at it.
    /// </summary>
    public class SuspectedException : CacheException
    {
        public SuspectedException()
        {
        }

        public SuspectedException(string message) : base(message)
        {
        }

        public SuspectedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
