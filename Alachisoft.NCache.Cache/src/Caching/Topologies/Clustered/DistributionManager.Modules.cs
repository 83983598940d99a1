using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>The members a caching module's own bucket map asks of the distribution (see <see cref="IDistributionManager"/>).</summary>
    public partial class DistributionManager
    {
        /// <summary>The nodes the installed map names.</summary>
        public ArrayList Members
        {
            get { return _existingMembers; }
            set { _existingMembers = value ?? new ArrayList(); }
        }

        /// <summary>The nodes that held bucket data when <see cref="GetPermanentAddress()"/> last looked.</summary>
        public ArrayList PermanentMembers { get; private set; } = new ArrayList();

        /// <summary>Ids of the buckets whose data this node holds for good.</summary>
        public List<int> PermanentLocalBucketIds
        {
            get
            {
                List<int> ids = new List<int>();
                if (_installedHashMap != null)
                    foreach (HashMapBucket bucket in _installedHashMap)
                        if (LocalAddress != null && LocalAddress.Equals(bucket.PermanentAddress)) ids.Add(bucket.BucketId);
                return ids;
            }
        }

        /// <summary>Looks again at which nodes hold bucket data now, and keeps them as the permanent members.</summary>
        public ArrayList GetPermanentAddress()
        {
            PermanentMembers = GetPermanentAddress(Members);
            return PermanentMembers;
        }

        /// <summary>Whether the bucket, as the owner holds it, is still waiting for or receiving its data.</summary>
        public bool IsBucketUnderStateTransfer(Address owner, int bucketId)
        {
            HashMapBucket bucket = GetBucketForWait(bucketId, owner) ?? _installedHashMap?[bucketId] as HashMapBucket;
            return bucket != null && bucket.Status != BucketStatus.Functional;
        }

        /// <summary>[0] this node's buckets other nodes still take from it, [1] those it still takes from others.</summary>
        public int[] GetCountsOfBucketsRequiringStateTransfer()
        {
            int[] counts = new int[2];
            if (_installedHashMap == null || LocalAddress == null) return counts;
            foreach (HashMapBucket bucket in _installedHashMap)
            {
                if (bucket.Status == BucketStatus.Functional) continue;
                if (LocalAddress.Equals(bucket.PermanentAddress) && !LocalAddress.Equals(bucket.TempAddress)) counts[0]++;
                else if (LocalAddress.Equals(bucket.TempAddress) && !LocalAddress.Equals(bucket.PermanentAddress)) counts[1]++;
            }
            return counts;
        }

        /// <summary>Takes a member's module bucket counts, indexed by bucket id.</summary>
        public void UpdateBucketStats(Statistics.BucketStatistics[] localBuckets, Address owner)
        {
            if (localBuckets == null) return;
            Hashtable stats = new Hashtable();
            for (int i = 0; i < localBuckets.Length; i++)
                if (localBuckets[i] != null) stats[i] = localBuckets[i];
            UpdateBucketStats(stats, owner);
        }

        /// <summary>Blocks until the bucket, as the owner holds it, reaches the status.</summary>
        public void WaitForBucketStatus(int bucketId, byte status, Address owner)
        {
            HashMapBucket bucket = GetBucketForWait(bucketId, owner);
            bucket?.StateTxfrLatch.WaitForAny(status);
        }
    }
}
