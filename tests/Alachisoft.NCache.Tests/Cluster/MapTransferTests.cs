/*
 * Runs two ClusterService members on loopback, each with its own
 * PartitionedReplicaDistributionManager, to check that maps computed on one member survive being
 * sent as a Function operand and installed on the other. The first member computes and installs
 * the maps for a's start and then b's start itself; the second member only installs what
 * HandleClusterMessage receives. The test then compares bucket fields and key routing between the
 * two managers, so a field lost on the way shows up as a mismatch.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies.Clustered.Mirroring;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NGroups.Blocks;
using Xunit;

namespace Alachisoft.NCache.Tests.Cluster
{
    /// <summary>The coordinator computes the distribution and sends it, as a function operand, to the other member, which installs it and routes keys alike.</summary>
    public class MapTransferTests
    {
        private class Member : IClusterParticipant
        {
            /// <summary>
            /// Built the same way on both members, so their maps can differ only by what the
            /// message carries.
            /// </summary>
            public readonly PartitionedReplicaDistributionManager Manager = new PartitionedReplicaDistributionManager(60, 0, null, null, null, new MirrorManager(null), null, null, 1000);
            /// <summary>
            /// Incremented with Interlocked, because OnMemberJoined runs on the service's threads
            /// while the test polls this value.
            /// </summary>
            public int Joined;

            public object HandleClusterMessage(Address src, Function func)
            {
                DistributionMaps maps = (DistributionMaps)func.Operand;
                Manager.InstallHashMap(maps, null);
                // Replies with the size of the sender's bucket list in the received maps; for a's
                // list after b's join, that is 500.
                return ((ArrayList)maps.BucketsOwnershipMap[src]).Count;
            }

            public bool OnMemberJoined(Address address, NodeIdentity identity)
            {
                Interlocked.Increment(ref Joined);
                return true;
            }

            public bool OnMemberLeft(Address address, NodeIdentity identity)
            {
                return true;
            }
        }

        private static Address FreeAddress()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new Address(IPAddress.Loopback, port);
        }

        [Fact]
        public void MapsComputedOnOneMemberAreInstalledOnTheOther()
        {
            // b is on a second loopback host, reusing a port that was found free on 127.0.0.1.
            Address a = FreeAddress(), b = new Address(IPAddress.Parse("127.0.0.2"), FreeAddress().Port);
            List<Address> servers = new List<Address> { a, b };
            Member first = new Member(), second = new Member();
            ClusterService one = new ClusterService("mapCache", a, servers, new NodeIdentity(false, "127.0.0.1", IPAddress.Loopback, 9800), first, 5000);
            ClusterService two = new ClusterService("mapCache", b, servers, new NodeIdentity(false, "127.0.0.2", IPAddress.Loopback, 9801), second, 5000);
            one.Join();
            two.Join();
            // Waits up to about 5 s for both joins; a timeout is not treated as a failure here.
            for (int i = 0; i < 100 && (first.Joined == 0 || second.Joined == 0); i++) Thread.Sleep(50);

            // a's own start is installed first, so b's join is computed against a map in which a
            // holds all 1000 buckets.
            first.Manager.InstallHashMap(first.Manager.GetMaps(new DistributionInfoData(ClusterActivity.Start, new PartNodeInfo(a, null, true))), null);
            DistributionMaps maps = first.Manager.GetMaps(new DistributionInfoData(ClusterActivity.Start, new PartNodeInfo(b, null, true)));
            // Installed on the sender as well, so its InstalledHashMap can be compared with the
            // receiver's.
            first.Manager.InstallHashMap(maps, null);

            Assert.Equal(500, one.SendMessage(b, new Function(1, maps), GroupRequest.GET_FIRST, false, Priority.Normal));
            HashMapBucket[] sent = first.Manager.InstalledHashMap.Cast<HashMapBucket>().ToArray();
            HashMapBucket[] installed = second.Manager.InstalledHashMap.Cast<HashMapBucket>().ToArray();
            // The arrays are compared element by element, in bucket order.
            Assert.Equal(sent.Select(x => x.TempAddress), installed.Select(x => x.TempAddress));
            Assert.Equal(sent.Select(x => x.PermanentAddress), installed.Select(x => x.PermanentAddress));
            // On the receiver too, b's 500 buckets carry b as temporary address and still need
            // transfer.
            Assert.Equal(500, installed.Count(x => b.Equals(x.TempAddress) && x.Status == BucketStatus.NeedTransfer));
            foreach (string key in Enumerable.Range(0, 200).Select(i => "key" + i))
                Assert.Equal(first.Manager.SelectNode(key, null), second.Manager.SelectNode(key, null));
            two.Leave();
            one.Leave();
        }
    }
}
