/*
 * Tests a two-member partition-of-replicas cache whose members persist to one shared LiteDB store
 * under _root, counting how many keys a member still serves after members stop, restart, join or
 * fail. Members are built and started through the PartitionOfReplicasTests helpers. They are
 * stopped in finally blocks, so their ports and the store are released before the next member
 * starts on them. Writes are followed by a sleep longer than the persistence interval, so queued
 * changes reach the store before the stop. The private helpers build the data-persistence element
 * from an encrypted, Base64-encoded connection string and create unstarted members bound to
 * per-test loopback hosts. One helper runs the stop-while-joining scenario that two tests share.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.DataPersistence.PersistenceProvider;
using Alachisoft.NCache.Tests.Cluster;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.Persistence
{
    /// <summary>
    /// A partition-of-replicas cache whose members persist their buckets to one LiteDB store,
    /// started and stopped the way the service does it.
    /// </summary>
    public partial class PersistentCacheTests
    {
        [Fact]
        public void EveryKeyOutlivesARestartOfBothMembers_AndAJoiningMemberTakesItsBuckets()
        {
            // The provider is created for cache "pcluster" of type partitioned-replica under
            // _root; its connection string is encrypted and Base64-encoded, the form the config
            // element holds.
            string connectionString = Convert.ToBase64String(EncryptionUtil.Encrypt(
                PersistenceProvidersHandler.CreatePersistenceProvider(true, "store", PersistenceProviderType.LiteDB,
                    new Hashtable { ["Path"] = _root, ["CacheName"] = "pcluster", ["CacheType"] = "partitioned-replica" }).ConnectionString));
            // The persistence interval of 100 is far shorter than the 1500 ms sleep that follows
            // the writes, so each member's queued changes are written before it stops.
            string persistence =
                "<data-persistence store-name=\"store\">" +
                "<provider-settings provider-type=\"LiteDB\" connection-string=\"" + connectionString + "\"/>" +
                "<operation-setting persistence-interval=\"100\"/>" +
                "</data-persistence>";
            // Each member's port is one of this pair, and both members list both ports; the
            // damaged-store test treats port + 1 as the port of that member's replica.
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();

            // The second argument is the member's own port; the last two list both servers of the
            // cluster.
            Caching.Cache a = PartitionOfReplicasTests.StartMember("pcluster", portA, portA, portB, persistence);
            Caching.Cache b = PartitionOfReplicasTests.StartMember("pcluster", portB, portA, portB, persistence);
            try
            {
                PartitionOfReplicasTests.WaitForStateTransfer(a, b);
                // Even keys go through a and odd keys through b, so both members take writes: 20
                // keys in all.
                for (int i = 0; i < 20; i++) Set(i % 2 == 0 ? a : b, "key" + i, "value" + i);
                // ReadAll reports how many of key0 to key19 b serves, so 20 means every key,
                // including those in a's buckets.
                Assert.Equal(20, PartitionOfReplicasTests.ReadAll(b, 20));
                Thread.Sleep(1500);
            }
            finally
            {
                // The finally block stops both members even when a write or read fails, so the
                // restart below can bind the same ports.
                b.Stop();
                a.Stop();
            }

            // Here a is restarted alone and must serve all 20 keys from the store, including those
            // that lived in b's buckets.
            a = PartitionOfReplicasTests.StartMember("pcluster", portA, portA, portB, persistence);
            // b stays null until it is created, so the finally block can skip it if a's read fails
            // first.
            b = null;
            try
            {
                Assert.Equal(20, PartitionOfReplicasTests.ReadAll(a, 20));

                // b now joins a running member that owns every bucket, and takes its share through
                // state transfer.
                b = PartitionOfReplicasTests.StartMember("pcluster", portB, portA, portB, persistence);
                PartitionOfReplicasTests.WaitForStateTransfer(a, b);
                Assert.Equal(20, PartitionOfReplicasTests.ReadAll(b, 20));
                // With 20 keys split over two members, b holding between 1 and 19 items shows it
                // took some buckets but not all of them.
                Assert.InRange(b.Context.CacheImpl.InternalCache.Count, 1, 19); // its own share, not all
            }
            finally
            {
                b?.Stop();
                a.Stop();
            }

            // The buckets the first member handed over stay in the store.
            a = PartitionOfReplicasTests.StartMember("pcluster", portA, portA, portB, persistence);
            // a is restarted alone a third time; all 20 keys must still load, so bucket data b
            // took from a stays readable from the store.
            try
            {
                Assert.Equal(20, PartitionOfReplicasTests.ReadAll(a, 20));
            }
            finally
            {
                a.Stop();
            }
        }

        [Fact]
        public void EveryKeyWrittenThroughBothMembersIsServedAfterBothRestartTogether()
        {
            // The helper builds the persistence element for cache "pboth" with an interval of 100.
            string persistence = Persistence("pboth", 100);
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();
            // Run 0 writes the keys; run 1 starts fresh members on the same store and only reads,
            // so its reads come from what run 0 stored.
            for (int run = 0; run < 2; run++)
            {
                // The members are created but not started, so that both can be started in parallel
                // below.
                Caching.Cache a = Caching.Cache.CreateFromConfigString(PartitionOfReplicasTests.Config("pboth", portA, portA, portB, persistence), "pboth");
                Caching.Cache b = Caching.Cache.CreateFromConfigString(PartitionOfReplicasTests.Config("pboth", portB, portA, portB, persistence), "pboth");
                try
                {
                    // Started together, as two services are: the second takes its buckets while the first loads them.
                    System.Threading.Tasks.Parallel.Invoke(a.Start, b.Start);
                    PartitionOfReplicasTests.WaitForStateTransfer(a, b);
                    // Only the first run writes: 200 keys, alternating between a and b.
                    if (run == 0)
                        for (int i = 0; i < 200; i++) Set(i % 2 == 0 ? a : b, "key" + i, "value" + i);
                    // Both members must serve all 200 keys in both runs.
                    Assert.Equal(200, PartitionOfReplicasTests.ReadAll(a, 200));
                    Assert.Equal(200, PartitionOfReplicasTests.ReadAll(b, 200));
                }
                finally
                {
                    // Stopped at once after the reads: each member writes what it still has queued.
                    b.Stop();
                    a.Stop();
                }
            }
        }

        [Fact]
        public void AMemberStoppedWhileItTakesItsBuckets_WritesThoseItTookBeforeItsStoreStops()
        {
            // With a gap of 0, a stops right after b, while b's bucket changes are still queued.
            Assert.Equal(200, StopTheJoiningMemberMidwayThenRestartBoth("pmidway", "127.0.20.1", "127.0.20.2", 0));
        }

        [Fact]
        public void AMemberStoppedWhileItTakesItsBuckets_LeavesThoseItHadNotTakenWithTheOther()
        {
            // With a gap of 2000 ms, a runs on alone after b stops, holding the buckets b had not
            // taken yet.
            Assert.Equal(200, StopTheJoiningMemberMidwayThenRestartBoth("pmidway2", "127.0.20.3", "127.0.20.4", 2000));
        }

        [Fact]
        public void KeysRewrittenWhileTheFirstMemberLoadsItsBucketsKeepTheirNewValuesOnTheJoiningMember()
        {
            // An interval of 1000 keeps the first run's 1500 ms sleep long enough for the old
            // values to be written.
            string persistence = Persistence("pstale", 1000);
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();
            // This local function fixes the cache name, ports, persistence and the two hosts, so
            // each call differs only in the member's port.
            Caching.Cache Member(int port) => MemberOn("pstale", port, portA, portB, persistence, "127.0.20.5", "127.0.20.6");

            Caching.Cache a = Member(portA), b = null;
            a.Start();
            // These old values are stored before a stops; after the restart a loads them again.
            for (int i = 0; i < 200; i++) Set(a, "key" + i, "old" + i);
            Thread.Sleep(1500);
            a.Stop();

            // Started again, the first member still loads the old values while the new ones are written and the second takes its buckets.
            a = Member(portA);
            try
            {
                a.Start();
                // The new values are written right after the restart, while a may still be loading
                // the old ones, and before b joins.
                for (int i = 0; i < 200; i++) Set(a, "key" + i, "value" + i);
                b = Member(portB);
                b.Start();
                PartitionOfReplicasTests.WaitForStateTransfer(a, b);
                // b must serve all 200 keys after it takes its buckets from a.
                Assert.Equal(200, PartitionOfReplicasTests.ReadAll(b, 200));
            }
            finally
            {
                b?.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void AMemberWhoseStoreIsDamagedFailsToStart_AndLeavesTheOtherServingAlone()
        {
            string persistence = Persistence("pdamaged", 100);
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();
            Caching.Cache a = MemberOn("pdamaged", portA, portA, portB, persistence, "127.0.20.7", "127.0.20.8");
            Caching.Cache b = MemberOn("pdamaged", portB, portA, portB, persistence, "127.0.20.7", "127.0.20.8");
            try
            {
                // Only a runs at first; its 20 keys and the sleep after them leave a written
                // store.
                a.Start();
                for (int i = 0; i < 20; i++) Set(a, "key" + i, "value" + i);
                Thread.Sleep(1500);
                // Single requires exactly one metainfo_0.ncdb under _root; its bytes are
                // overwritten with 8192 zeros.
                File.WriteAllBytes(Directory.GetFiles(_root, "metainfo_0.ncdb", SearchOption.AllDirectories).Single(), new byte[8192]); // LiteDB finds no database in it

                // b's start must throw once it opens the damaged store.
                Assert.ThrowsAny<Exception>(b.Start);
                foreach (int port in new[] { portB, portB + 1 }) // the member and the replica its process keeps
                    Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient().Connect("127.0.20.8", port));
                // The cast to ClusterCacheBase exposes the cluster membership of a.
                var cluster = ((Caching.Topologies.Clustered.ClusterCacheBase)a.Context.CacheImpl).Cluster;
                // This waits up to 30 s for a's membership to settle at 2; the assertion message
                // reports the count actually seen.
                Assert.True(SpinWait.SpinUntil(() => cluster.Members.Count == 2, TimeSpan.FromSeconds(30)), cluster.Members.Count + " members"); // itself and its replica
                // a must still serve every key it wrote, even though b failed to start.
                Assert.Equal(20, PartitionOfReplicasTests.ReadAll(a, 20));
            }
            finally
            {
                // b.Stop is called after the failed start as well.
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void AMemberJoiningARunningMemberTakesItsBucketsWithoutItsTransferEnding()
        {
            // The log directory is named after b's port 17102 and deleted first, so the check at
            // the end reads only this run's logs.
            string persistence = Persistence("pjoin", 100), log = Path.Combine(Path.GetTempPath(), "ncache-tests-logs", "17102");
            if (Directory.Exists(log)) Directory.Delete(log, true);
            // The first member lists itself alone; the second also dials the first's replica port, where a listener accepts and never
            // greets, so its join (and its replica's) waits there 5 s while its state transfer runs.
            var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse("127.0.66.23"), 17101);
            // This listener sits on a's replica port (17100 + 1) on a's host.
            silent.Start();
            Caching.Cache a = Caching.Cache.CreateFromConfigString(PartitionOfReplicasTests.Config("pjoin", 17100, 17100, 17102, persistence)
                .Replace("127.0.0.1", "127.0.66.23").Replace("<server-node ip=\"127.0.0.2\" port=\"17102\"/>", ""), "pjoin");
            // b lists both hosts, so it dials a's replica port and reaches the silent listener.
            Caching.Cache b = MemberOn("pjoin", 17102, 17100, 17102, persistence, "127.0.66.23", "127.0.66.24");
            try
            {
                a.Start();
                for (int i = 0; i < 200; i++) Set(a, "key" + i, "value" + i);
                // The 500 ms pause gives a time to take the 200 writes before b starts.
                Thread.Sleep(500);
                b.Start();
                PartitionOfReplicasTests.WaitForStateTransfer(a, b);
                // b must still take its buckets and serve all 200 keys while its join waits on the
                // listener.
                Assert.Equal(200, PartitionOfReplicasTests.ReadAll(b, 200));
            }
            finally
            {
                b.Stop();
                a.Stop();
                // The listener is stopped last, after both members.
                silent.Stop();
            }
            // No log file written under the directory may report that the state transfer has
            // ended.
            Assert.DoesNotContain(Directory.GetFiles(log), file => File.ReadAllText(file).Contains("State transfer has ended with"));
        }

        [Fact]
        public void AListItemLargerThanATransferChunkStillQueuedForTheStore_IsTakenByAJoiningMember()
        {
            // An interval of 30000 keeps the list items queued for the store while b joins.
            string persistence = Persistence("pbig", 30000);
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();
            Caching.Cache a = MemberOn("pbig", portA, portA, portB, persistence, "127.0.20.9", "127.0.20.10");
            Caching.Cache b = MemberOn("pbig", portB, portA, portB, persistence, "127.0.20.9", "127.0.20.10");
            // Each list item is a single 30000-character string.
            string big = new string('x', 30000);
            try
            {
                a.Start();
                for (int i = 0; i < 10; i++)
                {
                    // Ten lists are created, each given the one large item through AddRange.
                    Cache.DataTypesTests.Create(a, "list" + i, Alachisoft.NCache.Runtime.Caching.DistributedDataType.List, new Caching.DataTypes.List.ListEntry(null, null));
                    Cache.DataTypesTests.Push(a, "list" + i, Alachisoft.NCache.Common.Collections.Operations.ListOperations.ListAddWithoutIndexOperation.OpType.AddRange, big);
                }
                // Start, wait and reads run on a task, so the test can bound them to 60 s instead
                // of hanging.
                var joined = System.Threading.Tasks.Task.Run(() =>
                {
                    b.Start();
                    PartitionOfReplicasTests.WaitForStateTransfer(a, b);
                    // The tuple holds whether either member still reports a state transfer, and
                    // how many of the ten lists on b read back as exactly the one large item.
                    return (a.Context.CacheImpl.IsClusterInStateTransfer() || b.Context.CacheImpl.IsClusterInStateTransfer(),
                        Enumerable.Range(0, 10).Count(i => string.Join(",", Cache.DataTypesTests.Range(b, "list" + i)) == big));
                });
                Assert.True(joined.Wait(TimeSpan.FromSeconds(60)), "the calls did not return");
                // The expected result is no state transfer running and all ten lists whole on b.
                Assert.Equal((false, 10), joined.Result);
            }
            finally
            {
                // A member whose state transfer never ends does not stop either.
                System.Threading.Tasks.Task.Run(() => { b.Stop(); a.Stop(); }).Wait(TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>The data-persistence element of a cache <paramref name="name"/> whose members share one LiteDB store.</summary>
        private string Persistence(string name, int interval)
        {
            // The store is created for cache name, of type partitioned-replica under _root;
            // interval is written as persistence-interval.
            return "<data-persistence store-name=\"store\"><provider-settings provider-type=\"LiteDB\" connection-string=\"" +
                Convert.ToBase64String(EncryptionUtil.Encrypt(PersistenceProvidersHandler.CreatePersistenceProvider(true, "store", PersistenceProviderType.LiteDB,
                    new Hashtable { ["Path"] = _root, ["CacheName"] = name, ["CacheType"] = "partitioned-replica" }).ConnectionString)) +
                "\"/><operation-setting persistence-interval=\"" + interval + "\"/></data-persistence>";
        }

        /// <summary>The member on <paramref name="port"/> of a two-member cache whose servers are on <paramref name="hostA"/> and <paramref name="hostB"/>; not started.</summary>
        private static Caching.Cache MemberOn(string name, int port, int portA, int portB, string persistence, string hostA, string hostB)
        {
            return Caching.Cache.CreateFromConfigString(PartitionOfReplicasTests.Config(name, port, portA, portB, persistence)
                .Replace("127.0.0.1", hostA).Replace("127.0.0.2", hostB), name);
        }

        /// <summary>
        /// 200 keys written on one member, a second started and stopped while it still takes its buckets (their
        /// changes not yet written), the first <paramref name="gap"/> ms later; returns how many keys both serve after a restart.
        /// </summary>
        private int StopTheJoiningMemberMidwayThenRestartBoth(string name, string hostA, string hostB, int gap)
        {
            // An interval of 30000 keeps b's changes queued, so stopping b tests what its stop
            // writes.
            string persistence = Persistence(name, 30000);
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();
            // This local function fixes every argument but the port, so both members share the
            // same name, ports, store and hosts.
            Caching.Cache Member(int port) => MemberOn(name, port, portA, portB, persistence, hostA, hostB);

            Caching.Cache a = Member(portA), b = Member(portB);
            a.Start();
            // All 200 keys are written through a before b exists, so a owns them all.
            for (int i = 0; i < 200; i++) Set(a, "key" + i, "value" + i);
            try
            {
                b.Start();
                // The loop polls every 10 ms, at most 500 times (about 5 s), until b holds 20
                // items, so b is stopped partway through taking its buckets.
                for (int i = 0; i < 500 && b.Context.CacheImpl.InternalCache.Count < 20; i++) Thread.Sleep(10);
            }
            finally
            {
                // b stops first, then gap ms pass, then a stops; the order decides which member
                // holds the buckets b had not yet taken.
                b.Stop();
                Thread.Sleep(gap);
                a.Stop();
            }

            a = Member(portA);
            b = Member(portB);
            try
            {
                // Both members restart in parallel on the same store, as two services would.
                System.Threading.Tasks.Parallel.Invoke(a.Start, b.Start);
                PartitionOfReplicasTests.WaitForStateTransfer(a, b);
                // The result counts how many of the 200 keys a serves after the restart.
                return PartitionOfReplicasTests.ReadAll(a, 200);
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }
    }
}
