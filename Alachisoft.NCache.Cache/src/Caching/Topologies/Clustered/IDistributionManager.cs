using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// What a caching module asks of the bucket distribution of its cache: the members the module
    /// calls on every topology. The clustered calls (maps, ownership, state transfer) are used
    /// only on the clustered paths, which build once the cluster layer does.
    /// </summary>
    public partial interface IDistributionManager
    {
        Address LocalAddress { get; set; }

        int GetBucketId(string key);

        Address SelectNode(string key, string group);

        bool IsBucketFunctional(Address owner, object key);

        bool IsBucketUnderStateTransfer(Address owner, int bucketId);

        /// <summary>[0] the buckets this node still has to send, [1] those it has to receive.</summary>
        int[] GetCountsOfBucketsRequiringStateTransfer();
    }
}
