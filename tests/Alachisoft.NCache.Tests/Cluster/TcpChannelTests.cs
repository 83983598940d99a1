/*
 * Starts two TcpChannel members of group "cluster" on loopback, and each answers requests through
 * Echo. Both get the same two-address server list and are connected one after the other. The test
 * then polls until each member counts two members. It makes a direct call, a broadcast and a
 * failing call, then disconnects the second member to check that the first gets MemberLeft and can
 * no longer reach it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NGroups;
using Alachisoft.NGroups.Blocks;
using Alachisoft.NGroups.Util;
using Xunit;

namespace Alachisoft.NCache.Tests.Cluster
{
    /// <summary>Two members of one group on loopback ports: joining, calls with replies, and a member that leaves.</summary>
    public class TcpChannelTests
    {
        /// <summary>
        /// Replies with the request text plus the sender's address, so a reply shows which member
        /// asked. The request "fail" throws instead, so a remote error can be tested.
        /// </summary>
        private class Echo : IRequestHandler
        {
            public object HandleRequest(Address src, object request)
            {
                if ("fail".Equals(request)) throw new InvalidOperationException("refused");
                return request + " from " + src;
            }
        }

        /// <summary>
        /// Port 0 lets the OS choose a port that is free at that moment. The listener is stopped
        /// again so the channel can bind that port.
        /// </summary>
        private static Address FreeAddress()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new Address(IPAddress.Loopback, port);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 50 ms apart, which is about five seconds. The final Assert
            // turns a timeout into a test failure.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void TwoMembersFormAGroupCallEachOtherAndSeeALeave()
        {
            Address a = FreeAddress(), b = FreeAddress();
            List<Address> servers = new List<Address> { a, b };
            using TcpChannel first = new TcpChannel("cluster", a, servers, new Echo());
            using TcpChannel second = new TcpChannel("cluster", b, servers, new Echo());
            Address left = null;
            // The channel's event sets this. The test reads it only through WaitFor.
            first.MemberLeft += (member, identity) => left = member;

            first.Connect();
            second.Connect();
            WaitFor(() => first.Members.Count == 2 && second.Members.Count == 2);
            Assert.Equal(first.Coordinator, second.Coordinator);
            // One value is true and the other false, so exactly one member is coordinator.
            Assert.NotEqual(first.IsCoordinator, second.IsCoordinator);

            // Echo on a sees the caller b as the source, so the reply ends with b.
            Assert.Equal("ping from " + b, second.SendMessage(a, "ping", 5000));
            // first sends this, so every member, first included, sees a as the source and answers
            // "all from a".
            RspList rsps = first.Broadcast("all", GroupRequest.GET_ALL, 5000);
            Assert.Equal(2, rsps.size());
            for (int i = 0; i < rsps.size(); i++)
            {
                Rsp rsp = (Rsp)rsps.elementAt(i);
                Assert.True(rsp.Received);
                Assert.Equal("all from " + a, rsp.Value);
            }
            // The exception that Echo throws on b comes back to the caller with its message.
            Exception refused = Assert.ThrowsAny<Exception>(() => first.SendMessage(b, "fail", 5000));
            Assert.Equal("refused", refused.Message);

            second.Disconnect();
            WaitFor(() => left != null);
            Assert.Equal(b, left);
            Assert.Single(first.Members);
            // Once b has left, a call to it fails with SuspectedException.
            Assert.Throws<Alachisoft.NCache.Runtime.Exceptions.SuspectedException>(() => first.SendMessage(b, "ping", 5000));
        }
    }
}
