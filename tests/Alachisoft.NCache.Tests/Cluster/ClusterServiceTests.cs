/*
 * Runs two ClusterService instances in one process on free loopback ports, each with a Member that
 * records peers and echoes functions. Both use the same cache name and server list and are joined
 * in turn. The test polls until each participant has heard of the other through OnMemberJoined,
 * then checks the NodeIdentity received and the renderer addresses built from it. It then sends
 * one function point to point and one broadcast, and finally leaves one service and waits for
 * OnMemberLeft on the other.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NGroups.Blocks;
using Alachisoft.NGroups.Util;
using Xunit;

namespace Alachisoft.NCache.Tests.Cluster
{
    /// <summary>Two cache members on loopback ports: identities exchanged on join and leave, functions answered by the other member.</summary>
    public class ClusterServiceTests
    {
        private class Member : IClusterParticipant
        {
            /// <summary>
            /// The service's callbacks write this from their own threads, so the callbacks lock it.
            /// </summary>
            public readonly Dictionary<Address, NodeIdentity> Peers = new Dictionary<Address, NodeIdentity>();

            public object HandleClusterMessage(Address src, Function func)
            {
                // Joins opcode and operand with a colon; for example, Function(7, "key") answers
                // "7:key", which shows which call was answered.
                return func.Opcode + ":" + func.Operand;
            }

            public bool OnMemberJoined(Address address, NodeIdentity identity)
            {
                lock (Peers) Peers[address] = identity;
                return true;
            }

            public bool OnMemberLeft(Address address, NodeIdentity identity)
            {
                // Returns false for an address that never joined.
                lock (Peers) return Peers.Remove(address);
            }
        }

        /// <summary>
        /// Binding port 0 makes the OS pick a free port, which is read back and then released for
        /// the service to use.
        /// </summary>
        private static Address FreeAddress()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new Address(IPAddress.Loopback, port);
        }

        [Fact]
        public void MembersLearnEachOthersIdentityAndAnswerFunctions()
        {
            Address a = FreeAddress(), b = FreeAddress();
            List<Address> servers = new List<Address> { a, b };
            Member first = new Member(), second = new Member();
            ClusterService one = new ClusterService("clusterSvcCache", a, servers, new NodeIdentity(false, "127.0.0.1", IPAddress.Loopback, 9800), first, 5000);
            ClusterService two = new ClusterService("clusterSvcCache", b, servers, new NodeIdentity(true, "127.0.0.1", IPAddress.Loopback, 9801), second, 5000);
            one.Join();
            two.Join();
            // Polls up to 600 times at 50 ms, about 30 s, and does not fail on timeout; the
            // asserts below do.
            for (int i = 0; i < 600 && (first.Peers.Count == 0 || second.Peers.Count == 0); i++) Thread.Sleep(50);

            Assert.True(first.Peers[b].IsStartedAsMirror);
            Assert.Equal(9801, first.Peers[b].RendererPort);
            Assert.False(second.Peers[a].IsStartedAsMirror);
            // Renderers pairs each member with the IP and renderer port of its identity; b's
            // identity gave port 9801.
            Assert.Equal(new Address(IPAddress.Loopback, 9801), one.Renderers[b]);
            Assert.Equal(new Address(IPAddress.Loopback, 9800), two.Renderers[a]);
            Assert.Equal(new ArrayList { a }, two.SubCoordinators);

            Assert.Equal("7:key", one.SendMessage(b, new Function(7, "key"), GroupRequest.GET_FIRST, false, Priority.Normal));
            RspList others = two.Broadcast(new Function(8, "all", true), GroupRequest.GET_ALL, false, Priority.Normal);
            // The only reply is a's, because b does not answer its own broadcast.
            Assert.Equal(1, others.size());
            Assert.Equal(a, ((Rsp)others.elementAt(0)).Sender);
            Assert.Equal("8:all", ((Rsp)others.elementAt(0)).Value);

            two.Leave();
            // Waits up to about 5 s for a's participant to drop b.
            for (int i = 0; i < 100 && first.Peers.Count > 0; i++) Thread.Sleep(50);
            Assert.Empty(first.Peers);
            // Leaving also removes b's renderer entry on a.
            Assert.False(one.Renderers.ContainsKey(b));
            one.Leave();
        }
    }
}
