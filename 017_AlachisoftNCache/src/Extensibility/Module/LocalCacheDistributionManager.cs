using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Extensibility.Module
{
    /// <summary>
    /// The distribution of a local cache: one node holds the only bucket, so every key lands on
    /// this node and nothing is ever transferred.
    /// </summary>
    internal class LocalCacheDistributionManager : IDistributionManager
    {
        private readonly CacheContext _context;

        public LocalCacheDistributionManager(CacheContext context)
        {
            _context = context;
        }

        public Address LocalAddress { get; set; }

        public int GetBucketId(string key)
        {
            return 0;
        }

        public Address SelectNode(string key, string group)
        {
            return LocalAddress ?? _context.LocalAddress;
        }

        public bool IsBucketFunctional(Address owner, object key)
        {
            return true;
        }

        public bool IsBucketUnderStateTransfer(Address owner, int bucketId)
        {
            return false;
        }

        public int[] GetCountsOfBucketsRequiringStateTransfer()
        {
            return new int[2];
        }
    }
}
