/*
 * Tests a two-member partitioned cache in which a call on one member must run on whichever member
 * owns the key's bucket. Start builds two distribution managers that install one shared hash map
 * with the second member's buckets released to it. It wraps a started local cache in each Member,
 * joins both to a group and waits for them to see each other. Each test picks a key that maps to
 * the second member, calls through a member, then checks the owner's local store directly. Stop
 * runs in a finally block so both members are torn down even when an assertion fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.DataTypes.List;
using Alachisoft.NCache.Caching.Messaging;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies.Clustered.Mirroring;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Caching;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.Cluster
{
    /// <summary>
    /// A data type call made on one member of a partitioned cache goes, over the group layer, to
    /// the member that owns the data type's bucket, which runs it on its own store and answers.
    /// </summary>
    public class PartitionedCallTests
    {
        /// <summary>
        /// A member of the partitioned topology over a started local cache, with the cluster,
        /// installed map and statistics the topology's constructor would give it; the calls every
        /// cache layer offers go to the local cache.
        /// </summary>
        private class Member : PartitionedCommonBase
        {
            /// <summary>
            /// The base constructor gets only a property table holding the cache id, so the fields
            /// a real topology would fill are assigned by hand here. _internalCache is the local
            /// cache's store, which every override below forwards to.
            /// </summary>
            public Member(Caching.Cache local, Address me, List<Address> servers, DistributionManager manager)
                : base(new Hashtable { ["id"] = local.Name }, null, local.Context)
            {
                _internalCache = local.Context.CacheImpl;
                DistributionMgr = manager;
                // The statistics node list is a new ArrayList holding the same two addresses as
                // the cluster's server list.
                _stats = new ClusterCacheStatistics { Nodes = new ArrayList(servers) };
                // The member passes itself to the cluster service along with both servers; the
                // group is not joined until Start calls Join.
                _cluster = new ClusterService("partitionedCalls", me, servers, new Identity(true, 0, IPAddress.Loopback), this, 5000);
                // Moves the member from Initializing to Running before any call is made on it.
                _statusLatch.SetStatusBit(NodeStatus.Running, NodeStatus.Initializing);
            }

            /// <summary>
            /// These members act only on the local store, with no bucket lookup or remote call, so
            /// tests can still read and write each member's own data.
            /// </summary>
            public override long Count => _internalCache.Count;
            public override long Size => _internalCache.Size;
            public override long MaxSize { get => _internalCache.MaxSize; set => _internalCache.MaxSize = value; }
            public override CacheStatistics Statistics => _internalCache.Statistics;
            public override bool Contains(object key, OperationContext c) => _internalCache.Contains(key, c);
            public override CacheAddResult Add(object key, CacheEntry e, bool notify, OperationContext c) => _internalCache.Add(key, e, notify, c);
            public override bool Add(object key, ExpirationHint eh, OperationContext c) => _internalCache.Add(key, eh, c);
            public override CacheInsResultWithEntry Insert(object key, CacheEntry e, bool notify, object lockId, ulong version, LockAccessType a, OperationContext c) => _internalCache.Insert(key, e, notify, lockId, version, a, c);
            public override CacheEntry Remove(object key, ItemRemoveReason ir, bool notify, object lockId, ulong version, LockAccessType a, OperationContext c) => _internalCache.Remove(key, ir, notify, lockId, version, a, c);
            public override CacheEntry Get(object key, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration le, LockAccessType a, OperationContext c) => _internalCache.Get(key, ref version, ref lockId, ref lockDate, le, a, c);
            public override void Clear(OperationContext c) => _internalCache.Clear(c);
            public override bool Lock(object key, LockExpiration le, ref object lockId, ref DateTime lockDate, OperationContext c) => _internalCache.Lock(key, le, ref lockId, ref lockDate, c);
            public override void UnLock(object key, object lockId, bool isPreemptive, OperationContext c) => _internalCache.UnLock(key, lockId, isPreemptive, c);
            public override void Touch(List<string> keys, OperationContext c) => _internalCache.Touch(keys, c);
            public override EnumerationDataChunk GetNextChunk(EnumerationPointer pointer, OperationContext c) => _internalCache.GetNextChunk(pointer, c);
        }

        /// <summary>
        /// Listening on port 0 lets the OS pick an unused port on loopback; the listener is stopped
        /// at once and only its port number is kept, paired with the requested IP.
        /// </summary>
        private static Address FreeAddress(string ip)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new Address(IPAddress.Parse(ip), port);
        }

        /// <summary>Two members, each with its own local cache and the same map, the second member's buckets handed over to it.</summary>
        private static (Member, Member, Caching.Cache, Caching.Cache, Address) Start(string name)
        {
            // Two different loopback IPs give the members distinct addresses beyond their ports.
            Address a = FreeAddress("127.0.0.1"), b = FreeAddress("127.0.0.2");
            List<Address> servers = new List<Address> { a, b };
            // Each manager is built the same way and differs only in LocalAddress, which tells it
            // which member it serves.
            DistributionManager first = new PartitionedReplicaDistributionManager(60, 0, null, null, null, new MirrorManager(null), null, null, 1000) { LocalAddress = a };
            DistributionManager second = new PartitionedReplicaDistributionManager(60, 0, null, null, null, new MirrorManager(null), null, null, 1000) { LocalAddress = b };
            // The first manager installs the map it computes for a start with member a alone, so
            // the join computed next starts from a's ownership.
            first.InstallHashMap(first.GetMaps(new DistributionInfoData(ClusterActivity.Start, new PartNodeInfo(a, null, true))), null);
            // Maps computed for member b joining mark the buckets meant for b with b as their
            // TempAddress.
            DistributionMaps maps = first.GetMaps(new DistributionInfoData(ClusterActivity.Start, new PartNodeInfo(b, null, true)));
            ArrayList handedOver = new ArrayList();
            // Collects the ids of those buckets, e.g. every bucket whose TempAddress equals b.
            for (int id = 0; id < maps.Hashmap.Count; id++)
                if (b.Equals(((HashMapBucket)maps.Hashmap[id]).TempAddress)) handedOver.Add(id);
            // Both managers install the same map and release the same buckets to b, so SelectNode
            // on either gives the same owner for any key.
            foreach (DistributionManager manager in new[] { first, second })
            {
                manager.InstallHashMap(maps, null);
                manager.ReleaseBuckets(handedOver, b);
            }

            Caching.Cache localA = Cache.LocalCacheFixture.Start(name + "A"), localB = Cache.LocalCacheFixture.Start(name + "B");
            Member one = new Member(localA, a, servers, first), two = new Member(localB, b, servers, second);
            one.Cluster.Join();
            two.Cluster.Join();
            // Polls every 50 ms for at most 100 rounds, about 5 seconds, until each member sees
            // two members; it goes on without failing if that never happens.
            for (int i = 0; i < 100 && (one.Cluster.Members.Count < 2 || two.Cluster.Members.Count < 2); i++) Thread.Sleep(50);
            // b is returned so tests can choose keys whose buckets belong to the second member.
            return (one, two, localA, localB, b);
        }

        private static void Stop(Member one, Member two, Caching.Cache localA, Caching.Cache localB)
        {
            // Both members leave the group before the local caches under them are stopped.
            two.Cluster.Leave();
            one.Cluster.Leave();
            localA.Stop();
            localB.Stop();
        }

        /// <summary>
        /// Builds an AddRange list operation whose values are the given strings, each stored as
        /// UTF-8 bytes in a binary JSON value.
        /// </summary>
        private static ListAddWithoutIndexOperation Push(string list, params string[] values)
        {
            ListAddWithoutIndexOperation op = new ListAddWithoutIndexOperation(list, null, TimeSpan.Zero);
            op.Collection = new ClusteredList<ExtendedJsonValueBase>(values.Select(v =>
                (ExtendedJsonValueBase)new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes(v), null))));
            op.OperationType = ListAddWithoutIndexOperation.OpType.AddRange;
            return op;
        }

        /// <summary>
        /// Builds a count request for the named list; the tests compare its result with the number
        /// of pushed values.
        /// </summary>
        private static CollectionOperation Count(string list)
        {
            return new CollectionOperation(list, DistributedDataType.List, null, TimeSpan.Zero) { OperationType = CollectionOperation.OpType.GetCount };
        }

        [Fact]
        public void ListPushOnOneMemberIsStoredByTheOwnerOfItsBucket()
        {
            var (one, two, localA, localB, b) = Start("prCalls");
            try
            {
                // Tries list0 to list99 and takes the first name the first member's map assigns to
                // b; First throws if none of them maps there.
                string list = Enumerable.Range(0, 100).Select(i => "list" + i).First(k => b.Equals(one.DistributionMgr.SelectNode(k, null)));
                // The list is created only in B's local cache, so it exists only on the owner.
                localB.CreateDataType(new ListEntry(null, null), new CreateOrGetOperation(list, DistributedDataType.List), Context());

                // The push is made on member one, which does not own the list's bucket.
                one.ListAddWithoutIndex(Push(list, "x", "y"), Context());

                // Both values are on B; counting through one also gives 2, and A's own store still
                // has no list, so neither call ran locally on A.
                Assert.Equal(2, localB.GetCollectionCount(Count(list), Context()));
                Assert.Equal(2, one.GetCollectionCount(Count(list), Context()));
                Assert.False(localA.GetDataType(new CreateOrGetOperation(list, DistributedDataType.List), Context()));
            }
            finally
            {
                Stop(one, two, localA, localB);
            }
        }

        [Fact]
        public void TopicMessagesAreStoredByTheMemberThatOwnsTheirIds()
        {
            var (one, two, localA, localB, b) = Start("prTopics");
            try
            {
                // The topic and a durable shared subscription for client c1 are set up directly on
                // B's local cache.
                localB.TopicOpertion(new TopicOperation("news", TopicOperationType.Create), Context());
                SubscriptionInfo subscriber = new SubscriptionInfo { ClientId = "c1", SubscriptionId = "news|c1", Type = SubscriptionType.Topic, SubPolicyType = SubscriptionPolicyType.DurableSharedSubscription };
                localB.TopicOpertion(new SubscriptionOperation("news", TopicOperationType.AddSubscription, subscriber, false), Context());
                // Picks the first id among message0 to message99 whose bucket belongs to b.
                string id = Enumerable.Range(0, 100).Select(i => "message" + i).First(k => b.Equals(one.DistributionMgr.SelectNode(k, null)));
                Message message = new Message { MessageId = id, PayLoad = UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes("hello"), null), CreationTime = DateTime.Now.Ticks };

                // Storing through one returns null here, and the message must then be found on B.
                Assert.Null(one.StoreMessage("news", new Hashtable { [id] = message }, Context()));

                // Reads c1's assigned messages straight from B's store and expects exactly one,
                // with the same id and payload bytes.
                Message stored = Assert.Single(localB.GetAssignedMessages(new SubscriptionInfo { ClientId = "c1" }, Context()).AssignedMessages["news"].Cast<Message>());
                Assert.Equal(id, stored.MessageId);
                Assert.Equal("hello", Encoding.UTF8.GetString(((UserBinaryObject)stored.PayLoad).GetFullObject()));
            }
            finally
            {
                Stop(one, two, localA, localB);
            }
        }

        [Fact]
        public void AMessagePublishedOnOneMemberReachesASubscriberOnTheOther()
        {
            var (one, two, localA, localB, b) = Start("prPubSub");
            try
            {
                // Here the topic and subscription are made through member one, not on a local
                // cache.
                one.TopicOperation(new TopicOperation("news", TopicOperationType.Create), Context());
                SubscriptionInfo subscriber = new SubscriptionInfo { ClientId = "c1", SubscriptionId = "news|c1", Type = SubscriptionType.Topic, SubPolicyType = SubscriptionPolicyType.DurableSharedSubscription };
                one.TopicOperation(new SubscriptionOperation("news", TopicOperationType.AddSubscription, subscriber, false), Context());
                string id = Enumerable.Range(0, 100).Select(i => "message" + i).First(k => b.Equals(one.DistributionMgr.SelectNode(k, null)));
                Message message = new Message { MessageId = id, PayLoad = UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes("hello"), null), CreationTime = DateTime.Now.Ticks };

                // The id maps to b, so member two stores the message it owns.
                Assert.Null(two.StoreMessage("news", new Hashtable { [id] = message }, Context()));

                // Member one owns neither the message nor its bucket, so the single message it
                // returns for c1 must come from B.
                Message received = Assert.Single(one.GetAssignedMessages(new SubscriptionInfo { ClientId = "c1" }, Context()).AssignedMessages["news"].Cast<Message>());
                Assert.Equal("hello", Encoding.UTF8.GetString(((UserBinaryObject)received.PayLoad).GetFullObject()));
            }
            finally
            {
                Stop(one, two, localA, localB);
            }
        }

        [Fact]
        public void OwnersFailureComesBackToTheCaller()
        {
            var (one, two, localA, localB, b) = Start("prFails");
            try
            {
                // Picks a key owned by b for which no list is ever created, so pushing to it
                // fails.
                string missing = Enumerable.Range(0, 100).Select(i => "none" + i).First(k => b.Equals(one.DistributionMgr.SelectNode(k, null)));
                // Record.Exception returns the thrown exception, or null if the call succeeds.
                Exception local = Record.Exception(() => localB.ListAddWithoutIndex(Push(missing, "x"), Context()));
                Exception remote = Record.Exception(() => one.ListAddWithoutIndex(Push(missing, "x"), Context()));

                Assert.NotNull(local);
                Assert.NotNull(remote);
                // Equal messages show that the owner's failure came back to the calling member
                // unchanged in its text.
                Assert.Equal(local.Message, remote.Message);
            }
            finally
            {
                Stop(one, two, localA, localB);
            }
        }
    }
}
