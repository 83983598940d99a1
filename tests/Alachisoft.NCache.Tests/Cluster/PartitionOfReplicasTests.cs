using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Alachisoft.NCache.Caching.DataTypes.List;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.Cluster
{
    /// <summary>
    /// Two caches whose configuration names the partition-of-replicas topology, on two loopback
    /// hosts: each keeps half the buckets and, on the port after its own, the replica of the other's.
    /// </summary>
    public class PartitionOfReplicasTests
    {
        /// <param name="settings">More of the cache's settings, such as its data persistence.</param>
        /// <param name="clusterSettings">More of its cluster settings, such as its split-brain recovery.</param>
        internal static string Config(string name, int port, int portA, int portB, string settings = "", string clusterSettings = "")
        {
            string logPath = Path.Combine(Path.GetTempPath(), "ncache-tests-logs", port.ToString());
            return "<configuration><cache-config cache-name=\"" + name + "\"><cache-settings inproc=\"False\">" +
                "<logging enabled=\"True\" trace-errors=\"True\" log-path=\"" + logPath + "\"/>" +
                "<storage type=\"heap\" cache-size=\"64\"/>" +
                "<cache-topology topology=\"partitioned-replica\"><cluster-settings operation-timeout=\"10\"><channel tcp-port=\"" + port + "\"/>" + clusterSettings + "</cluster-settings></cache-topology>" +
                settings + "</cache-settings><cache-deployment><servers>" +
                "<server-node ip=\"127.0.0.1\" port=\"" + portA + "\"/><server-node ip=\"127.0.0.2\" port=\"" + portB + "\"/>" +
                "</servers></cache-deployment></cache-config></configuration>";
        }

        /// <summary>Ports handed out in this run: test classes run side by side, and no two members get the same port.</summary>
        private static readonly System.Collections.Generic.HashSet<int> HandedOut = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// A port free on both hosts, with the next one free too (the replica's). It is taken below the
        /// system's ephemeral range, so no connection of another test takes it before the member listens.
        /// </summary>
        internal static int FreePortPair()
        {
            while (true)
            {
                int port = Random.Shared.Next(20000, 32766);
                lock (HandedOut)
                {
                    if (HandedOut.Contains(port) || HandedOut.Contains(port + 1) ||
                        !new[] { port, port + 1 }.All(p => Free(IPAddress.Loopback, p) && Free(IPAddress.Parse("127.0.0.2"), p)))
                        continue;
                    HandedOut.Add(port);
                    HandedOut.Add(port + 1);
                    return port;
                }
            }
        }

        private static bool Free(IPAddress address, int port)
        {
            try
            {
                TcpListener probe = new TcpListener(address, port);
                probe.Start();
                probe.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Two such ports for two members, neither's pair overlapping the other's.</summary>
        internal static (int, int) TwoPortPairs()
        {
            int portA = FreePortPair(), portB;
            do portB = FreePortPair(); while (Math.Abs(portB - portA) < 2);
            return (portA, portB);
        }

        private static (Caching.Cache, Caching.Cache) StartPair(string name)
        {
            var (portA, portB) = TwoPortPairs();
            Caching.Cache a = StartMember(name, portA, portA, portB);
            Caching.Cache b = StartMember(name, portB, portA, portB);
            return (a, b);
        }

        /// <summary>Starts the member on <paramref name="port"/> and waits while the members find each other and hand the buckets over.</summary>
        internal static Caching.Cache StartMember(string name, int port, int portA, int portB, string settings = "", string clusterSettings = "")
        {
            Caching.Cache cache = Caching.Cache.CreateFromConfigString(Config(name, port, portA, portB, settings, clusterSettings), name);
            cache.Start();
            Thread.Sleep(3000);
            return cache;
        }

        /// <summary>Three such ports, no member's pair overlapping another's.</summary>
        private static int[] ThreePortPairs()
        {
            var (portA, portB) = TwoPortPairs();
            int portC;
            do portC = FreePortPair(); while (Math.Abs(portC - portA) < 2 || Math.Abs(portC - portB) < 2);
            return new[] { portA, portB, portC };
        }

        /// <summary>Member <paramref name="member"/> of three on <paramref name="hosts"/>, each on its port of <paramref name="ports"/> (the servers' order); not started.</summary>
        private static Caching.Cache MemberOfThree(string name, string[] hosts, int[] ports, int member)
        {
            string config = Config(name, ports[member], ports[0], ports[1]).Replace("127.0.0.1", hosts[0]).Replace("127.0.0.2", hosts[1])
                .Replace("</servers>", "<server-node ip=\"" + hosts[2] + "\" port=\"" + ports[2] + "\"/></servers>");
            return Caching.Cache.CreateFromConfigString(config, name);
        }

        /// <summary>Starts member <paramref name="member"/> of three, as <see cref="StartMember"/> does.</summary>
        private static Caching.Cache StartMemberOfThree(string name, string[] hosts, int[] ports, int member)
        {
            Caching.Cache cache = MemberOfThree(name, hosts, ports, member);
            cache.Start();
            Thread.Sleep(3000);
            return cache;
        }

        /// <summary>Waits while either member (or the replica it keeps) still fetches buckets.</summary>
        internal static void WaitForStateTransfer(params Caching.Cache[] caches)
        {
            for (int i = 0; i < 300 && caches.Any(c => c.Context.CacheImpl.IsClusterInStateTransfer()); i++) Thread.Sleep(100);
        }

        /// <summary>Reads every key on the cache until all are there, or the time is up; returns how many were.</summary>
        internal static int ReadAll(Caching.Cache cache, int count)
        {
            int found = 0;
            for (int attempt = 0; attempt < 300 && found < count; attempt++)
            {
                if (attempt > 0) Thread.Sleep(100);
                found = Enumerable.Range(0, count).Count(i => Get(cache, "key" + i) == "value" + i);
            }
            return found;
        }

        [Fact]
        public void TwoMembersFormOneClusterAndAWriteOnOneIsReadOnTheOther()
        {
            var (a, b) = StartPair("porJoin");
            try
            {
                for (int i = 0; i < 20; i++) Set(a, "key" + i, "value" + i);

                Assert.Equal(20, ReadAll(b, 20));
                Assert.Equal(20, b.Count);
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void EachMembersStatisticsCountTheItemsAndHitsOfBoth()
        {
            var (a, b) = StartPair("porStats");
            try
            {
                for (int i = 0; i < 11; i++) Set(i % 2 == 0 ? a : b, "key" + i, "value" + i);
                a.Remove("key10", Flag(), null, null, 0, Alachisoft.NCache.Common.Locking.LockAccessType.IGNORE_LOCK, null, Context());
                Assert.Equal(10, ReadAll(a, 10));

                // What the management call and the counters read; the members tell each other theirs now and then.
                for (int i = 0; i < 150 && (a.Statistics.Count != 10 || b.Statistics.Count != 10 || b.Statistics.HitCount < 10); i++) Thread.Sleep(100);
                Assert.Equal(10, a.Statistics.Count);
                Assert.Equal(10, b.Statistics.Count);
                Assert.InRange(b.Statistics.HitCount, 10, 100);
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void AnAddAndARemoveCountNoHitsOrMissesAndAGetCountsOne()
        {
            var (a, b) = StartPair("porHits");
            try
            {
                Func<(long, long)> counts = () => (a.Context.CacheImpl.InternalCache.Statistics.HitCount + b.Context.CacheImpl.InternalCache.Statistics.HitCount,
                    a.Context.CacheImpl.InternalCache.Statistics.MissCount + b.Context.CacheImpl.InternalCache.Statistics.MissCount);
                var (hits, misses) = counts();
                Set(a, "new", "value");
                a.Remove("new", Flag(), null, null, 0, Alachisoft.NCache.Common.Locking.LockAccessType.IGNORE_LOCK, null, Context());
                Thread.Sleep(500);
                Assert.Equal((hits, misses), counts());
                Set(a, "key", "value");
                Assert.Equal("value", Get(b, "key"));
                Assert.Equal((hits + 1, misses), counts());
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void AnAddOfATakenKeyFailsOnEitherMemberAndKeepsTheValue()
        {
            var (a, b) = StartPair("porAddTaken");
            try
            {
                for (int i = 0; i < 10; i++) Set(a, "key" + i, "value" + i);
                for (int i = 0; i < 10; i++)
                {
                    Caching.Cache cache = i % 2 == 0 ? a : b;
                    object other = Alachisoft.NCache.Common.Caching.UserBinaryObject.CreateUserBinaryObject(System.Text.Encoding.UTF8.GetBytes("other"), null);
                    Assert.Throws<Alachisoft.NCache.Runtime.Exceptions.OperationFailedException>(() =>
                        cache.Add("key" + i, other, null, null, null, null, null, null, Flag(), null, null, Context(), null, null, null));
                }

                // The keys are spread over both members' buckets, so the add met the key both where it was made and on the other.
                for (int i = 0; i < 10; i++)
                {
                    Assert.Equal("value" + i, Get(a, "key" + i));
                    Assert.Equal("value" + i, Get(b, "key" + i));
                }
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void ListsMadeOnOneMemberAreWrittenAndReadOnEither()
        {
            var (a, b) = StartPair("porTypes");
            try
            {
                var calls = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < 10; i++)
                    {
                        Cache.DataTypesTests.Create(a, "list" + i, DistributedDataType.List, new ListEntry(null, null));
                        Cache.DataTypesTests.Push(b, "list" + i, ListAddWithoutIndexOperation.OpType.AddRange, "x", "y");
                    }
                    int read = Enumerable.Range(0, 10).Count(i => string.Join(",", Cache.DataTypesTests.Range(a, "list" + i)) == "x,y");
                    // The items travel to the partition's replica: a serves every list once b has left.
                    Thread.Sleep(3000);
                    b.Stop();
                    return (read, Enumerable.Range(0, 10).Count(i => string.Join(",", Cache.DataTypesTests.Range(a, "list" + i)) == "x,y"));
                });

                Assert.True(calls.Wait(TimeSpan.FromSeconds(60)), "the calls did not return");
                Assert.Equal((10, 10), calls.Result);
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void AMemberTheServersListAloneServesAndCountsItsItems()
        {
            int port = FreePortPair();
            string config = Config("porAlone", port, port, port).Replace("<server-node ip=\"127.0.0.2\" port=\"" + port + "\"/>", "");
            Caching.Cache a = Caching.Cache.CreateFromConfigString(config, "porAlone");
            try
            {
                a.Start();
                var count = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < 20; i++) Set(a, "key" + i, "value" + i);
                    return a.Count;
                });

                Assert.True(count.Wait(TimeSpan.FromSeconds(30)), "the calls did not return");
                Assert.Equal(20, count.Result);
                Assert.Equal(20, ReadAll(a, 20));
            }
            finally
            {
                a.Stop();
            }
        }

        [Fact]
        public void AMembersClusterCountersFollowItsCallsOnTheOther()
        {
            var (a, b) = StartPair("porCounters");
            try
            {
                // What the cache's OpenTelemetry collector reads for its cluster gauges; the rates
                // are of the last full second, so the writes go on until one has passed.
                var counters = ((Caching.Topologies.Clustered.ClusterCacheBase)a.Context.CacheImpl).Cluster.StatsCollector;
                string[] names = { "Cluster ops/sec", "Bytes sent/sec", "Socket send size (bytes)" };
                for (int i = 0; i < 50 && names.Any(name => counters.GetCounterValue(name) <= 0); i++)
                {
                    Set(a, "key" + i, "value" + i);
                    Thread.Sleep(100);
                }

                Assert.All(names, name => Assert.True(counters.GetCounterValue(name) > 0, name));
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void TwoMembersStartedTogetherFormOneClusterAndServeEveryKeyBothWays()
        {
            var (portA, portB) = TwoPortPairs();
            Caching.Cache a = Caching.Cache.CreateFromConfigString(Config("porTogether", portA, portA, portB), "porTogether");
            Caching.Cache b = Caching.Cache.CreateFromConfigString(Config("porTogether", portB, portA, portB), "porTogether");
            try
            {
                System.Threading.Tasks.Parallel.Invoke(a.Start, b.Start);
                WaitForStateTransfer(a, b);
                for (int i = 0; i < 50; i++) Set(a, "key" + i, "value" + i);
                for (int i = 50; i < 100; i++) Set(b, "key" + i, "value" + i);

                Assert.Equal(100, ReadAll(a, 100));
                Assert.Equal(100, ReadAll(b, 100));
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void AMemberThatStopsWhileAnotherJoinsLeavesTheJoinerRunning()
        {
            // The joiner may meet the leave before any view names its partition.
            for (int round = 0; round < 5; round++)
            {
                var (portA, portB) = TwoPortPairs();
                Caching.Cache a = StartMember("porStopJoin", portA, portA, portB);
                Caching.Cache b = Caching.Cache.CreateFromConfigString(Config("porStopJoin", portB, portA, portB), "porStopJoin");
                try
                {
                    var start = System.Threading.Tasks.Task.Run(b.Start);
                    Thread.Sleep(round * 50);
                    a.Stop();
                    start.Wait();
                    // A leave the joiner failed on ends the process (the channel's reading thread throws).
                    Thread.Sleep(500);
                }
                finally
                {
                    b.Stop();
                    a.Stop();
                }
            }
        }

        [Fact]
        public void AfterAMemberStopsItsDataIsServedFromTheReplica()
        {
            var (a, b) = StartPair("porLeave");
            try
            {
                // Keys written, then cleared: the replica holds none of them.
                for (int i = 0; i < 20; i++) Set(a, "gone" + i, "old");
                a.Clear(new NCache.Common.BitSet(), null, new Caching.OperationContext());
                // Each key overwritten: the replica holds the last value.
                for (int i = 0; i < 20; i++) Set(a, "key" + i, "old");
                for (int i = 0; i < 20; i++) Set(a, "key" + i, "value" + i);
                Assert.Equal(20, ReadAll(b, 20));
                // a's replicator winds up, as a's stop begins; writes b routes to a before it leaves still reach a's replica.
                a.Context.CacheImpl.WindUpReplicatorTask();
                a.Context.CacheImpl.WaitForReplicatorTask(10000);
                for (int i = 0; i < 20; i++) Set(b, "late" + i, "value" + i);

                a.Stop();

                Assert.Equal(20, ReadAll(b, 20));
                Assert.DoesNotContain(Enumerable.Range(0, 20), i => Get(b, "gone" + i) != null);
                Assert.All(Enumerable.Range(0, 20), i => Assert.Equal("value" + i, Get(b, "late" + i)));
                WaitForStateTransfer(b);
                Assert.Equal(40, b.Count);
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void AMemberThatStopsWhileTheOtherFetchesItsBucketsHandsThemOverFirst()
        {
            var (portA, portB) = TwoPortPairs();
            Caching.Cache a = StartMember("porHandover", portA, portA, portB);
            Caching.Cache b = Caching.Cache.CreateFromConfigString(Config("porHandover", portB, portA, portB), "porHandover");
            try
            {
                for (int i = 0; i < 20; i++) Set(a, "key" + i, "value" + i);
                b.Start();
                // a stops once b has begun to fetch its share from a.
                for (int i = 0; i < 500 && b.Context.CacheImpl.InternalCache.Count == 0; i++) Thread.Sleep(10);

                a.Stop();

                Assert.Equal(20, ReadAll(b, 20));
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void AMemberThatRejoinsReceivesItsShareOfBuckets()
        {
            var (portA, portB) = TwoPortPairs();
            Caching.Cache a = StartMember("porRejoin", portA, portA, portB);
            Caching.Cache b = StartMember("porRejoin", portB, portA, portB);
            try
            {
                for (int i = 0; i < 20; i++) Set(a, "key" + i, "value" + i);
                Assert.Equal(20, ReadAll(b, 20));
                a.Stop();
                Assert.Equal(20, ReadAll(b, 20));
                WaitForStateTransfer(b);
                // Eight lists in each of ten buckets.
                var holder = (Caching.Topologies.Clustered.PartitionOfReplicasServerCache)b.Context.CacheImpl;
                var inBucket = new int[1000];
                for (int i = 0, placed = 0; placed < 80; i++)
                {
                    int bucket = holder.DistributionMgr.GetBucketId("big" + i);
                    if (bucket % 100 != 0 || inBucket[bucket]++ >= 8) continue;
                    Cache.DataTypesTests.Create(b, "big" + i, DistributedDataType.List, new ListEntry(null, null));
                    Cache.DataTypesTests.Push(b, "big" + i, ListAddWithoutIndexOperation.OpType.AddRange, "x");
                    placed++;
                }

                a = Caching.Cache.CreateFromConfigString(Config("porRejoin", portA, portA, portB), "porRejoin");
                a.Start();
                // Once a has a chunk of a bucket b sends it, before the bucket ends: of its items sent one is pushed to, one removed, one set anew; one is added to it.
                object Field(Type type, object o, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
                Type corresponderType = typeof(Caching.Topologies.Clustered.StateTxfrCorresponder);
                string pushed = null, removed = null, changed = null, added = null;
                for (var watch = System.Diagnostics.Stopwatch.StartNew(); added == null && watch.Elapsed.TotalSeconds < 60;)
                {
                    var corresponders = (System.Collections.Hashtable)Field(typeof(Caching.Topologies.Clustered.PartitionOfReplicasCacheBase), holder, "_corresponders");
                    object corresponder = corresponders?[((Caching.Topologies.Clustered.ClusterCacheBase)a.Context.CacheImpl).LocalAddress];
                    if (corresponder == null) continue;
                    lock (corresponder)
                    {
                        var sent = (System.Collections.IList)Field(corresponderType, corresponder, "_keyList");
                        var last = (Caching.Topologies.Clustered.StateTxfrInfo)Field(corresponderType, corresponder, "_lastInfo");
                        if ((int)Field(corresponderType, corresponder, "_keyCount") < 3 || last == null || last.transferCompleted) continue;
                        int bucket = (int)Field(corresponderType, corresponder, "_currentBucket");
                        (pushed, removed, changed) = ((string)sent[0], (string)sent[1], (string)sent[2]);
                        // a has the chunk (it asks for the next one, which waits for this lock): what goes out now is not in it.
                        for (int i = 0; i < 300 && !new[] { pushed, removed, changed }.All(k => a.Context.CacheImpl.InternalCache.Contains(k, Context())); i++) Thread.Sleep(100);
                        Cache.DataTypesTests.Push(b, pushed, ListAddWithoutIndexOperation.OpType.AddRange, "pushed");
                        Set(b, changed, "changed");
                        b.Remove(removed, Flag(), null, null, 0, Alachisoft.NCache.Common.Locking.LockAccessType.IGNORE_LOCK, null, Context());
                        added = Enumerable.Range(0, 100000).Select(i => "added" + i).First(k => holder.DistributionMgr.GetBucketId(k) == bucket);
                        Set(b, added, "added");
                    }
                }

                Assert.NotNull(added);
                Assert.Equal(20, ReadAll(a, 20));
                Assert.InRange(a.Context.CacheImpl.InternalCache.Count, 1, b.Count - 1); // its own share, not all
                WaitForStateTransfer(a, b);
                foreach (Caching.Cache member in new[] { a, b })
                {
                    Assert.Equal("pushed", Cache.DataTypesTests.Range(member, pushed).Last());
                    Assert.Null(Get(member, removed));
                    Assert.Equal("changed", Get(member, changed));
                    Assert.Equal("added", Get(member, added));
                }
                b.Stop();
                Assert.Equal(20, ReadAll(a, 20));
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void MembersStoppedAndStartedAgainAtOnceOneAfterTheOtherKeepEveryKey()
        {
            // Each comes back on its address before the other has seen its connections close: a leave, then a join.
            var (portA, portB) = TwoPortPairs();
            Caching.Cache Start(int port)
            {
                Caching.Cache cache = Caching.Cache.CreateFromConfigString(Config("porRestart", port, portA, portB).Replace("127.0.0.1", "127.0.0.61").Replace("127.0.0.2", "127.0.0.62"), "porRestart");
                cache.Start();
                Thread.Sleep(3000);
                return cache;
            }
            Caching.Cache a = Start(portA), b = Start(portB);
            try
            {
                WaitForStateTransfer(a, b);
                for (int i = 0; i < 40; i++) Set(i < 20 ? a : b, "key" + i, "value" + i);
                Assert.Equal(40, ReadAll(a, 40));

                b.Stop();
                b = Start(portB);
                Assert.Equal(40, ReadAll(b, 40));
                WaitForStateTransfer(a, b);
                a.Stop();
                a = Start(portA);

                Assert.Equal(40, ReadAll(a, 40));
                Assert.Equal(40, ReadAll(b, 40));
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }

        [Theory]
        [InlineData(0, 1, 2)]
        [InlineData(2, 1, 0)]
        public void ThreeMembersStoppedAndStartedAgainAtOnceOneAfterAnotherKeepEveryKey(int first, int second, int third)
        {
            int[] ports = ThreePortPairs();
            Caching.Cache Start(int member) => StartMemberOfThree("porRestartThree", new[] { "127.0.4.1", "127.0.4.2", "127.0.4.3" }, ports, member);
            Caching.Cache[] members = Enumerable.Range(0, 3).Select(Start).ToArray();
            try
            {
                WaitForStateTransfer(members);
                for (int i = 0; i < 120; i++) Set(members[i / 40], "key" + i, "value" + i);
                foreach (int member in new[] { first, second, third })
                {
                    Thread.Sleep(5000); // the replicas have every key (the replicator sends every 2 s)
                    members[member].Stop();
                    members[member] = Start(member);
                    Assert.Equal(120, ReadAll(members[member], 120));
                    WaitForStateTransfer(members);
                }

                Assert.All(members, m => Assert.Equal(120, ReadAll(m, 120)));
            }
            finally
            {
                foreach (Caching.Cache m in members) m.Stop();
            }
        }

        [Theory]
        [InlineData(2, 1)]
        [InlineData(1, 0)]
        [InlineData(0, 1)]
        public void MembersThatLeaveOneAfterAnotherLeaveTheLastServingEveryKey(int first, int second)
        {
            int[] ports = ThreePortPairs();
            Caching.Cache Start(int member) => StartMemberOfThree("porThree", new[] { "127.0.0.3", "127.0.0.4", "127.0.0.5" }, ports, member);
            Caching.Cache a = Start(0), b = Start(1), c = Start(2);
            try
            {
                WaitForStateTransfer(a, b, c);
                for (int i = 0; i < 100; i++) Set(a, "key" + i, "value" + i);
                Assert.Equal(100, ReadAll(c, 100));

                Caching.Cache[] members = { a, b, c };
                Caching.Cache last = members[3 - first - second];
                members[first].Stop();
                Assert.Equal(100, ReadAll(last, 100));
                WaitForStateTransfer(members[second], last);
                // Keys written now reach the replica the ring gives their partition after the leave.
                for (int i = 100; i < 200; i++) Set(members[second], "key" + i, "value" + i);
                members[second].Stop();

                // The partition left without a replica lost about half; a replica's copy made before a late view lost a key or two.
                Assert.Equal(200, ReadAll(last, 200));
            }
            finally
            {
                c.Stop();
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void AMemberOfThreeStartedInReverseOrderStopsAtOnceAfterAnotherLeft()
        {
            int[] ports = ThreePortPairs();
            Caching.Cache Start(int member) => StartMemberOfThree("porExit", new[] { "127.0.3.7", "127.0.3.8", "127.0.3.9" }, ports, member);
            Caching.Cache c = Start(2), b = Start(1), a = Start(0);
            try
            {
                WaitForStateTransfer(a, b, c);
                for (int i = 0; i < 100; i++) Set(a, "key" + i, "value" + i);
                b.Stop();
                Thread.Sleep(1000);

                // A stop waits for no bucket that no member is taking from it.
                System.Diagnostics.Stopwatch stopping = System.Diagnostics.Stopwatch.StartNew();
                a.Stop();
                Assert.InRange(stopping.ElapsedMilliseconds, 0, 5000);
            }
            finally
            {
                a.Stop();
                b.Stop();
                c.Stop();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TwoMembersThatLeaveTogetherLeaveTheOtherServingTheKeysItAndItsReplicaHold(bool keepLast)
        {
            int[] ports = ThreePortPairs();
            Caching.Cache Start(int member) => StartMemberOfThree("porTogetherLeave", new[] { "127.0.2.4", "127.0.2.5", "127.0.2.6" }, ports, member);
            Caching.Cache a = Start(0), b = Start(1), c = Start(2);
            try
            {
                WaitForStateTransfer(a, b, c);
                for (int i = 0; i < 100; i++) Set(a, "key" + i, "value" + i);
                Assert.Equal(100, ReadAll(a, 100));
                // The keys of the staying member's buckets and of those of the member before it, whose replica it keeps (each replica keeps the server before its own).
                Caching.Cache staying = keepLast ? c : a;
                string lost = keepLast ? "127.0.2.4" : "127.0.2.5";
                var manager = ((Caching.Topologies.Clustered.PartitionOfReplicasServerCache)a.Context.CacheImpl).DistributionMgr;
                var kept = Enumerable.Range(0, 100).Where(i => ((Alachisoft.NCache.Common.DataStructures.HashMapBucket)manager.InstalledHashMap[manager.GetBucketId("key" + i)]).TempAddress.IpAddress.ToString() != lost).ToList();

                // The replicas have every key (the replicator sends every 2 s; a loaded machine takes longer).
                Thread.Sleep(5000);
                // The other two are gone for it at once, as when both stop together; for c, b's leave comes while a is still the coordinator.
                if (keepLast) { CutLink(c, IPAddress.Parse("127.0.2.5")); Thread.Sleep(1000); CutLink(c, IPAddress.Parse("127.0.2.4")); }
                else System.Threading.Tasks.Parallel.Invoke(() => CutLink(a, IPAddress.Parse("127.0.2.5")), () => CutLink(a, IPAddress.Parse("127.0.2.6")));

                // Every read answers (none waits for a member that left), and the kept keys are served.
                var reads = System.Threading.Tasks.Task.Run(() => { Thread.Sleep(3000); WaitForStateTransfer(staying); var values = Enumerable.Range(0, 100).Select(i => Get(staying, "key" + i)).ToList(); return kept.Count(i => values[i] == "value" + i); });
                Assert.True(reads.Wait(TimeSpan.FromSeconds(30)), "reads hang");
                Assert.Equal(kept.Count, reads.Result);
                Assert.True(staying.IsRunning);
            }
            finally
            {
                c.Stop();
                b.Stop();
                a.Stop();
            }
        }

        [Fact]
        public void ThreeMembersStartedTogetherServeEveryKeyAfterOneStops()
        {
            // Started at the same moment: the members join in any order and the coordinator makes the maps of one join while it sends those of another; each replica must still be filed under the partition it keeps, the one before its own in the configuration.
            int[] ports = ThreePortPairs();
            Caching.Cache[] members = Enumerable.Range(0, 3).Select(member => MemberOfThree("porThreeTogether", new[] { "127.0.1.1", "127.0.1.2", "127.0.1.3" }, ports, member)).ToArray();
            try
            {
                System.Threading.Tasks.Parallel.Invoke(members[2].Start, members[1].Start, members[0].Start);
                Thread.Sleep(3000);
                WaitForStateTransfer(members);
                for (int i = 0; i < 100; i++) Set(members[i % 3], "key" + i, "value" + i);
                Assert.All(members, m => Assert.Equal(100, ReadAll(m, 100)));

                Caching.Cache leaving = members.First(m => !((Caching.Topologies.Clustered.ClusterCacheBase)m.Context.CacheImpl).Cluster.IsCoordinator);
                leaving.Stop();

                // Every key is served, and no read hangs.
                var reads = System.Threading.Tasks.Task.Run(() => members.Where(m => m != leaving).Select(m => ReadAll(m, 100)).ToArray());
                Assert.True(reads.Wait(60000));
                Assert.All(reads.Result, found => Assert.Equal(100, found));
            }
            finally
            {
                foreach (Caching.Cache m in members) m.Stop();
            }
        }

        /// <summary>Closes every connection the member (and the replica its process keeps) has to the members on <paramref name="other"/>, as a lost link does.</summary>
        private static void CutLink(Caching.Cache cache, IPAddress other)
        {
            var member = (Caching.Topologies.Clustered.PartitionOfReplicasServerCache)cache.Context.CacheImpl;
            var mirror = typeof(Caching.Topologies.Clustered.PartitionOfReplicasServerCache).GetField("_mirrorCache", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(member);
            foreach (var node in new[] { member, (Caching.Topologies.Clustered.PartitionOfReplicasServerCache)mirror })
            {
                object channel = typeof(Caching.Topologies.Clustered.ClusterService).GetField("_channel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(node.Cluster);
                var connections = (System.Collections.IDictionary)channel.GetType().GetField("_connections", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(channel);
                foreach (System.Collections.DictionaryEntry connection in connections)
                    if (((Alachisoft.NCache.Common.Net.Address)connection.Key).IpAddress.Equals(other))
                        connection.Value.GetType().GetMethod("Close").Invoke(connection.Value, null);
            }
        }

        /// <summary>The members of the cluster the member is in, replicas included.</summary>
        private static int Members(Caching.Cache cache)
        {
            return ((Caching.Topologies.Clustered.ClusterCacheBase)cache.Context.CacheImpl).Cluster.Members.Count;
        }

        [Fact]
        public void TwoMembersThatLostEachOtherMergeBackIntoOneCluster()
        {
            typeof(Alachisoft.NCache.Common.Util.ServiceConfiguration).GetProperty("DelayInRestartCacheSplitBrain").SetValue(null, 0);
            const string recovery = "<split-brain-recovery enable=\"True\" detection-interval=\"1\"/>";
            var (portA, portB) = TwoPortPairs();
            Caching.Cache a = StartMember("porSplit", portA, portA, portB, clusterSettings: recovery);
            Caching.Cache b = StartMember("porSplit", portB, portA, portB, clusterSettings: recovery);
            try
            {
                for (int i = 0; i < 20; i++) Set(i < 10 ? a : b, "key" + i, "value" + i);
                Assert.Equal(20, ReadAll(a, 20));
                Assert.Equal(20, ReadAll(b, 20));
                WaitForStateTransfer(a, b);
                Thread.Sleep(5000); // each replica has the other's keys (the replicator sends every 2 s)

                CutLink(a, IPAddress.Parse("127.0.0.2"));
                for (int i = 0; i < 100 && (Members(a) > 2 || Members(b) > 2); i++) Thread.Sleep(100);
                Assert.Equal(2, Members(a)); // each server alone, with the replica its process keeps
                Assert.Equal(2, Members(b));
                WaitForStateTransfer(a, b);
                // the winner's split (the higher address, on a tie) writes while alone; a bucket still moving answers "due to state transfer"
                for (int i = 20; i < 30; i++)
                    for (int attempt = 0; ; attempt++)
                        try { Set(b, "key" + i, "value" + i); break; }
                        catch (Exception) when (attempt < 50) { Thread.Sleep(100); }
                Assert.Equal(30, ReadAll(b, 30));

                // a's initiator or b's finds the other split; b wins, and a restarts into b's cluster.
                for (int i = 0; i < 1200 && !(a.IsRunning && Members(a) == 4 && Members(b) == 4); i++) Thread.Sleep(100);
                Assert.Equal(4, Members(b));
                Assert.Equal(4, Members(a));
                Thread.Sleep(3000); // as a member that starts: the members hand the buckets over
                WaitForStateTransfer(a, b);
                Assert.Equal(30, ReadAll(a, 30));
                Assert.Equal(30, ReadAll(b, 30));
                Assert.InRange(a.Context.CacheImpl.InternalCache.Count, 1, 29); // a holds its share again, not all
            }
            finally
            {
                b.Stop();
                a.Stop();
            }
        }
    }

    /// <summary>
    /// A member whose cluster port no server node lists: it sets the service's cluster IP, a
    /// process-wide setting, so it runs alone.
    /// </summary>
    [Collection("Service install")]
    public class PartitionOfReplicasAddressTests
    {
        /// <param name="serversOnOnePort">Every server listed on the cluster port, as the web manager's wizard lists them: the member is the one at the service's cluster IP.</param>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AMemberListensOnTheServicesClusterIp(bool serversOnOnePort)
        {
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();
            int port;
            do port = PartitionOfReplicasTests.FreePortPair(); while (Math.Abs(port - portA) < 2 || Math.Abs(port - portB) < 2);
            System.Reflection.PropertyInfo clusterIp = typeof(ServiceConfiguration).GetProperty(nameof(ServiceConfiguration.BindToClusterIP));
            object saved = clusterIp.GetValue(null);
            clusterIp.SetValue(null, IPAddress.Parse("127.0.0.2"));
            Caching.Cache cache = Caching.Cache.CreateFromConfigString(PartitionOfReplicasTests.Config("porOwnIp", port, serversOnOnePort ? port : portA, serversOnOnePort ? port : portB), "porOwnIp");
            try
            {
                cache.Start();

                using (TcpClient member = new TcpClient())
                    member.Connect(IPAddress.Parse("127.0.0.2"), port);
            }
            finally
            {
                cache.Stop();
                clusterIp.SetValue(null, saved);
            }
        }

        [Fact]
        public void AReplicaOnAPortNoServerListsServesEveryKeyAfterTheOtherStops()
        {
            var (portA, portB) = PartitionOfReplicasTests.TwoPortPairs();
            int port;
            do port = PartitionOfReplicasTests.FreePortPair(); while (Math.Abs(port - portA) < 2 || Math.Abs(port - portB) < 2);
            System.Reflection.PropertyInfo clusterIp = typeof(ServiceConfiguration).GetProperty(nameof(ServiceConfiguration.BindToClusterIP));
            object saved = clusterIp.GetValue(null);
            clusterIp.SetValue(null, IPAddress.Parse("127.0.0.2"));
            Caching.Cache a = PartitionOfReplicasTests.StartMember("porUnlisted", portA, portA, portB);
            Caching.Cache b = PartitionOfReplicasTests.StartMember("porUnlisted", port, portA, portB);
            try
            {
                PartitionOfReplicasTests.WaitForStateTransfer(a, b);
                for (int i = 0; i < 100; i++) Set(a, "key" + i, "value" + i);
                Assert.Equal(100, PartitionOfReplicasTests.ReadAll(b, 100));

                a.Stop();

                Assert.Equal(100, PartitionOfReplicasTests.ReadAll(b, 100));
            }
            finally
            {
                b.Stop();
                a.Stop();
                clusterIp.SetValue(null, saved);
            }
        }
    }
}
