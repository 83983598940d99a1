using System;

namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>
    /// The bucket holding the key has moved to another node during state transfer.
    /// </summary>
    public class BucketTransferredException : CacheException
    {
        public BucketTransferredException(string message) : base(message)
        {
        }
    }
}
