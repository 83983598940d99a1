/*
 * Moves buckets off one node until its data nears the cluster average: BalanceNodes clones the
 * hashmap, totals each member's data from the bucket statistics, then walks the node's functional
 * buckets from largest to smallest, giving each to the member currently holding the least data.
 * Moved buckets are marked for transfer in the returned map.
 */
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Balances the data of one node against the others: buckets move from it, largest first, to
    /// the node holding the least data, while the move brings both closer to the average.
    /// </summary>
    internal class BalanceNodeMgr
    {
        private readonly ClusterCacheBase _parent;

        public BalanceNodeMgr(ClusterCacheBase parent)
        {
            _parent = parent;
        }

        /// <summary>A map with no hashmap when nothing moves.</summary>
        public DistributionMaps BalanceNodes(DistributionInfoData distInfo, ArrayList hashMap, Hashtable bucketStats, ArrayList members, int totalBuckets)
        {
            Address source = distInfo.AffectedNode.NodeAddress;
            Dictionary<Address, long> sizes = new Dictionary<Address, long>();
            foreach (Address member in members) sizes[member] = 0;
            List<HashMapBucket> sourceBuckets = new List<HashMapBucket>();
            ArrayList newMap = new ArrayList(hashMap.Count);
            // Cloning leaves the caller's hashmap untouched. A bucket whose temporary owner is not
            // a listed member is still copied but adds to no member's size.
            foreach (HashMapBucket original in hashMap)
            {
                HashMapBucket bucket = (HashMapBucket)original.Clone();
                newMap.Add(bucket);
                if (!sizes.ContainsKey(bucket.TempAddress)) continue;
                sizes[bucket.TempAddress] += SizeOf(bucketStats, bucket.BucketId);
                if (source.Equals(bucket.TempAddress) && bucket.Status == BucketStatus.Functional) sourceBuckets.Add(bucket);
            }
            // With the node missing from the members, or no other member to receive data, the
            // returned map's hashmap is null.
            if (!sizes.ContainsKey(source) || sizes.Count < 2) return new DistributionMaps(null, null);

            long total = 0;
            foreach (long size in sizes.Values) total += size;
            // Integer division, so any remainder is dropped from the average.
            long average = total / sizes.Count;
            sourceBuckets.Sort((a, b) => SizeOf(bucketStats, b.BucketId).CompareTo(SizeOf(bucketStats, a.BucketId)));

            bool moved = false;
            foreach (HashMapBucket bucket in sourceBuckets)
            {
                long size = SizeOf(bucketStats, bucket.BucketId);
                Address target = null;
                foreach (KeyValuePair<Address, long> pair in sizes)
                    if (!pair.Key.Equals(source) && (target == null || pair.Value < sizes[target])) target = pair.Key;
                // Example: A=900, B=100, C=200, average 400, A's buckets 500, 300, 100. The 500 is
                // skipped because B would reach 600 and A only 400. The 300 moves to B (A=600,
                // B=400). The 100 moves to C (A=500, C=300).
                if (size == 0 || sizes[source] - size < average || sizes[target] + size > sizes[source] - size) continue;

                // The source stays as permanent owner while the bucket waits to be transferred to
                // the target.
                bucket.PermanentAddress = source;
                bucket.TempAddress = target;
                bucket.Status = BucketStatus.NeedTransfer;
                sizes[source] -= size;
                sizes[target] += size;
                moved = true;
            }
            if (_parent != null && _parent.Context.NCacheLog != null)
                _parent.Context.NCacheLog.Info("BalanceNodeMgr.BalanceNodes", source + (moved ? " balanced" : " already balanced"));
            return new DistributionMaps(moved ? newMap : null, null);
        }

        private static long SizeOf(Hashtable bucketStats, int bucketId)
        {
            // A bucket with no statistics, or a null table, counts as empty and is never moved.
            return bucketStats?[bucketId] is BucketStatistics stats ? stats.DataSize : 0;
        }
    }
}
