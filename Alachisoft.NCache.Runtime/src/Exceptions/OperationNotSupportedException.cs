using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// The operation is not supported by the cache's topology or configuration.
    /// </summary>
    public class OperationNotSupportedException : CacheException
    {
        public OperationNotSupportedException(string message) : base(message)
        {
        }
    }
}
