/*
 * Drives one PartitionedReplicaDistributionManager through joins and a leave, with no network, and
 * checks the bucket maps it returns. Each Join call computes the maps for a Start activity and
 * installs them, so the next GetMaps call and routing calls such as SelectNode work from the state
 * that join left. The order of Join calls is therefore the order in which nodes become members.
 * Tests then set status and permanent address directly on the returned buckets, as a finished
 * transfer would, and check that the manager's answers follow.
 */
using System.Collections;
using System.Linq;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies.Clustered.Mirroring;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;
using Xunit;

namespace Alachisoft.NCache.Tests.Cluster
{
    /// <summary>The partition-of-replicas distribution of buckets as servers join and leave (two hosts on loopback).</summary>
    public class BucketDistributionTests
    {
        private static readonly Address A = new Address("127.0.0.1", 7800);
        private static readonly Address B = new Address("127.0.0.2", 7800);
        private static readonly Address ReplicaOfA = new Address("127.0.0.2", 7801);

        /// <summary>
        /// Each test builds its own manager, so installed maps never carry over from one test to
        /// another.
        /// </summary>
        private static PartitionedReplicaDistributionManager NewManager()
        {
            return new PartitionedReplicaDistributionManager(60, 0, null, null, null, new MirrorManager(null), null, null, 1000);
        }

        /// <summary>
        /// Installs the computed maps at once, so that later calls on the manager see this join.
        /// </summary>
        private static DistributionMaps Join(PartitionedReplicaDistributionManager manager, Address node, bool coordinator)
        {
            DistributionMaps maps = manager.GetMaps(new DistributionInfoData(ClusterActivity.Start, new PartNodeInfo(node, null, coordinator)));
            manager.InstallHashMap(maps, null);
            return maps;
        }

        /// <summary>
        /// Each node maps to an ArrayList of HashMapBucket; after a leave, the entry of the node
        /// that left is null.
        /// </summary>
        private static ArrayList Buckets(DistributionMaps maps, Address node)
        {
            return (ArrayList)maps.BucketsOwnershipMap[node];
        }

        [Fact]
        public void JoiningCoordinatorTakesHalfTheBucketsFromTheFirstAndItsReplicaCopiesThem()
        {
            PartitionedReplicaDistributionManager manager = NewManager();
            DistributionMaps first = Join(manager, A, true);
            // A lone coordinator gets all 1000 buckets, and they are functional at once.
            Assert.Equal(1000, Buckets(first, A).Count);
            Assert.All(Buckets(first, A).Cast<HashMapBucket>(), b => Assert.Equal(BucketStatus.Functional, b.Status));

            DistributionMaps second = Join(manager, B, true);
            // A second coordinator splits them evenly, so 1000 becomes 500 and 500.
            Assert.Equal(500, Buckets(second, A).Count);
            Assert.Equal(500, Buckets(second, B).Count);
            Assert.All(Buckets(second, B).Cast<HashMapBucket>(), b =>
            {
                Assert.Equal(BucketStatus.NeedTransfer, b.Status);
                Assert.Equal(A, b.PermanentAddress);
            });
            // Until a moved bucket has its data, its keys still go to the node the data comes from.
            string keyOfB = Enumerable.Range(0, 5000).Select(i => "key" + i)
                .First(k => Buckets(second, B).Contains(new HashMapBucket(null, manager.GetBucketId(k))));
            // The search over key0 to key4999 assumes at least one key hashes into B's 500
            // buckets; First throws otherwise.
            Assert.Equal(A, manager.SelectNode(keyOfB, null));

            // With coordinator false the node takes no share of its own; it gets a copy of A's
            // bucket list.
            DistributionMaps third = Join(manager, ReplicaOfA, false);
            ArrayList copies = Buckets(third, ReplicaOfA);
            // Both sides are sorted by id, so only the set of buckets must match, not their list
            // order.
            Assert.Equal(Buckets(third, A).Cast<HashMapBucket>().Select(b => b.BucketId).OrderBy(i => i), copies.Cast<HashMapBucket>().Select(b => b.BucketId).OrderBy(i => i));
            Assert.All(copies.Cast<HashMapBucket>(), b => Assert.Equal(A, b.PermanentAddress));
            Assert.Equal("127.0.0.1", manager.GetSubGroup(ReplicaOfA));
        }

        [Fact]
        public void CoordinatorThatLeavesHasItsBucketsFetchedFromItsReplica()
        {
            PartitionedReplicaDistributionManager manager = NewManager();
            Join(manager, A, true);
            Join(manager, B, true);
            DistributionMaps withReplica = Join(manager, ReplicaOfA, false);
            // The replica's copies are complete: what its state transfer leaves behind.
            foreach (HashMapBucket copy in Buckets(withReplica, ReplicaOfA))
            {
                copy.PermanentAddress = ReplicaOfA;
                copy.Status = BucketStatus.Functional;
            }
            // Read before the leave, because A's ownership entry is null afterwards.
            int[] bucketsOfA = Buckets(withReplica, A).Cast<HashMapBucket>().Select(b => b.BucketId).ToArray();

            // The Stop maps are only computed, not installed.
            DistributionMaps afterLeave = manager.GetMaps(new DistributionInfoData(ClusterActivity.Stop, new PartNodeInfo(A, null, true)));

            // LeavingNode is the replica, not A, because the replica's copy is where A's buckets
            // are fetched from.
            Assert.Equal(ReplicaOfA, afterLeave.LeavingNode);
            Assert.Null(afterLeave.BucketsOwnershipMap[A]);
            ArrayList ofB = Buckets(afterLeave, B);
            Assert.Equal(1000, ofB.Count);
            foreach (HashMapBucket bucket in ofB.Cast<HashMapBucket>().Where(b => bucketsOfA.Contains(b.BucketId)))
            {
                // Only A's former buckets are checked; B's own 500 keep whatever state they had.
                Assert.Equal(ReplicaOfA, bucket.PermanentAddress);
                Assert.Equal(BucketStatus.NeedTransfer, bucket.Status);
            }
        }

        [Fact]
        public void JoiningNodeReportsItsBucketsAsWaitingUntilTheirDataArrives()
        {
            PartitionedReplicaDistributionManager manager = NewManager();
            Join(manager, A, true);
            Assert.False(manager.InStateTransfer());
            DistributionMaps second = Join(manager, B, true);
            // Sets the node that the owned-by-me and functional queries below answer for.
            manager.LocalAddress = B;

            Assert.True(manager.InStateTransfer());
            // The sequences are compared in order, so the owned ids follow the order of B's bucket
            // list.
            Assert.Equal(Buckets(second, B).Cast<HashMapBucket>().Select(b => b.BucketId), manager.GetBucketIdOwnedbyMe());
            // None is functional yet, because all 500 still need transfer.
            Assert.Empty(manager.GetMyFunctionalBucketIds());
            string keyOfB = Enumerable.Range(0, 5000).Select(i => "key" + i).First(k => manager.GetBucketIdOwnedbyMe().Contains(manager.GetBucketId(k)));
            string keyOfA = Enumerable.Range(0, 5000).Select(i => "key" + i).First(k => !manager.GetBucketIdOwnedbyMe().Contains(manager.GetBucketId(k)));
            Assert.False(manager.IsBucketFunctional(B, keyOfB));
            Assert.True(manager.IsBucketFunctional(A, keyOfA));
            // Permanent ownership of a moved bucket stays with A until the bucket is marked as
            // transferred.
            Assert.True(manager.VerifyPermanentOwnership(manager.GetBucketId(keyOfB), A));
            Assert.False(manager.VerifyPermanentOwnership(manager.GetBucketId(keyOfB), B));

            foreach (HashMapBucket bucket in Buckets(second, B))
            {
                bucket.PermanentAddress = B;
                bucket.Status = BucketStatus.Functional;
            }
            // The buckets were changed in place and the manager reads them, so once every one of
            // B's buckets is functional with B as owner, the transfer counts as done.
            Assert.False(manager.InStateTransfer());
            Assert.Equal(500, manager.GetMyFunctionalBucketIds().Count);
            Assert.True(manager.IsBucketFunctional(B, keyOfB));
        }
    }
}
