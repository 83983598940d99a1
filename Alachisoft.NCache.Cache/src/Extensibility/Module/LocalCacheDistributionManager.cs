using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Extensibility.Module
{
    /// <summary>
    /// The distribution of a local cache: one node holds the only bucket, so every key lands on
    /// this node and nothing is ever transferred. The map calls of a clustered module are the
    /// distribution manager's, over a map that is never installed.
    /// </summary>
    internal class LocalCacheDistributionManager : DistributionManager, IDistributionManager
    {
        private readonly CacheContext _context;

        public LocalCacheDistributionManager(CacheContext context) : base(0, 0, 1)
        {
            _context = context;
        }

        public new int GetBucketId(string key)
        {
            return 0;
        }

        public new Address SelectNode(string key, string group)
        {
            return LocalAddress ?? _context.LocalAddress;
        }

        public new bool IsBucketFunctional(Address owner, object key)
        {
            return true;
        }

        public new bool IsBucketUnderStateTransfer(Address owner, int bucketId)
        {
            return false;
        }

        public new int[] GetCountsOfBucketsRequiringStateTransfer()
        {
            return new int[2];
        }
    }
}
