/*
 * Drives the web back end's node manager and local-cache manager against the management service
 * the shared fixture runs on the loopback address. Every test reaches that node through the static
 * NodeManager.Instance, using the port the constructor copies into the management configuration.
 * The lifecycle test runs create, start, apply configuration and stop in that order, checking each
 * step on the fixture's server directly. The failure tests build a configuration under a cache
 * name the node does not hold.
 */
using System.Threading;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Tests.Management;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using NewDom = Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Tests.PremiseProvider
{
    /// <summary>The web back end's node and local-cache managers against a node serving its management calls.</summary>
    [Collection("Management service")]
    public class LocalCacheManagerTests
    {
        /// <summary>
        /// The node address for every call; the not-registered message asserted below quotes it
        /// back.
        /// </summary>
        private const string Node = "127.0.0.1";
        /// <summary>
        /// Gives direct access to the node's server, so each result can be checked without going
        /// through the managers under test.
        /// </summary>
        private readonly ManagementServiceFixture _fixture;

        public LocalCacheManagerTests(ManagementServiceFixture fixture)
        {
            _fixture = fixture;
            // Set in each test's constructor, before any connection is made, so connections to the
            // node use the fixture service's management port.
            ManagementConfiguration.NCacheTcpPort = ServiceConfiguration.ManagementPort;
        }

        [Fact]
        public void TheNodeListsItsLocalCachesAndTheRunningOnes()
        {
            // CreateOrGet hands back the node held for this address or connects a new one; the
            // reconnect test below relies on getting the same instance for the same address.
            CacheNode node = NodeManager.Instance.CreateOrGet(Node);

            // The fixture's cache must be among the node's local-topology caches; blocking with
            // .Result wraps any failure of the call in an AggregateException.
            Assert.Contains(ManagementServiceFixture.CacheName, node.GetCachesAsync(CacheTopology.Local, CancellationToken.None).Result.Keys);
            Assert.True(node.IsCacheAlreadyExistAsync(ManagementServiceFixture.CacheName, CancellationToken.None).Result);
            // An unknown name must give false rather than throw.
            Assert.False(node.IsCacheAlreadyExistAsync("noSuchCache", CancellationToken.None).Result);
        }

        [Fact]
        public void ALocalCacheIsCreatedStartedResizedStoppedAndRemoved()
        {
            // A name apart from the fixture's cache, so the test can create and remove it without
            // touching the shared cache.
            const string name = "webLocalCache";
            // Builds on the fixture cache's configuration as fetched from the node, renamed; the
            // manager is given this same object, which the resize step depends on.
            NewDom.CacheServerConfig config = NodeManager.Instance.CreateOrGet(Node).CommunicationServer.GetNewConfiguration(ManagementServiceFixture.CacheName);
            config.Name = name;
            var manager = new LocalCacheManager(Node, config, NodeManager.Instance, UICommunicator.Instance, NullLogger.Instance);
            var security = new SecurityModel();
            try
            {
                // The result must equal an array holding a single true; the server is then asked
                // directly whether it has a configuration under the new name.
                Assert.Equal(new[] { true }, manager.CreateCacheAsync(false, security, CancellationToken.None).Result);
                Assert.NotNull(_fixture.Server.GetNewConfiguration(name));

                manager.StartCacheAsync(security, CancellationToken.None).Wait();
                Assert.True(_fixture.Server.IsRunning(name));

                // Only the object the manager was built with is edited; nothing else is passed to
                // ApplyConfigurationAsync, so the size of 128 reaches the server through that
                // shared reference.
                config.CacheSettings.Storage.Size = 128;
                manager.ApplyConfigurationAsync(security, CancellationToken.None).Wait();
                Assert.Equal(128, _fixture.Server.GetNewConfiguration(name).CacheSettings.Storage.Size);

                manager.StopCacheAsync(security, CancellationToken.None).Wait();
                Assert.False(_fixture.Server.IsRunning(name));
            }
            finally
            {
                // Runs even when an assertion failed, so no cache stays registered under this name
                // for later runs.
                _fixture.Server.UnregisterCache(name, "", null, null, false, false, false);
            }
        }

        [Fact]
        public void AStartOfACacheTheNodeDoesNotHaveFailsAndIsReportedAsAFailedStart()
        {
            // A configuration for a name the node does not have, so the start must fail on the
            // node's side.
            NewDom.CacheServerConfig config = NodeManager.Instance.CreateOrGet(Node).CommunicationServer.GetNewConfiguration(ManagementServiceFixture.CacheName);
            config.Name = "notOnTheNode";
            var manager = new LocalCacheManager(Node, config, NodeManager.Instance, UICommunicator.Instance, NullLogger.Instance);

            // The start throws, yet the manager still records the operation, as the next lines
            // check.
            Assert.ThrowsAny<System.Exception>(() => manager.StartCacheAsync(new SecurityModel(), CancellationToken.None).Wait());

            // RunningTask must hold exactly one operation; its text is split on the platform
            // newline into a failure code line and then the cause.
            string[] lines = Assert.Single(manager.RunningTask).ToString().Split(System.Environment.NewLine);
            Assert.Equal("START_LOCAL_CACHE_FAILURE", lines[0]);
            Assert.Contains("not registered", lines[1]);
        }

        /// <summary>A reset of a cache the node does not hold fails with the node's not-registered error.</summary>
        [Fact]
        public void AResetOfACacheTheNodeDoesNotHaveFailsAsNotRegistered()
        {
            NewDom.CacheServerConfig config = NodeManager.Instance.CreateOrGet(Node).CommunicationServer.GetNewConfiguration(ManagementServiceFixture.CacheName);
            config.Name = "notOnTheNode";
            var manager = new LocalCacheManager(Node, config, NodeManager.Instance, UICommunicator.Instance, NullLogger.Instance);

            // The reset call is synchronous, so its exception is caught directly rather than
            // unwrapped from a task; IsType requires exactly ManagementException, not a subclass.
            var error = Assert.IsType<Alachisoft.NCache.Runtime.Exceptions.ManagementException>(Record.Exception(() => { manager.ResetCacheConfiguration(new SecurityModel(), CancellationToken.None); }));

            // The message quotes both the renamed cache and the node address.
            Assert.Equal("Cache 'notOnTheNode' is not registered on this machine '127.0.0.1'", error.Message);
        }

        /// <summary>The node has no licence: its licence check's refusal is what the back end fetches and words.</summary>
        [Fact]
        public void TheNodesLicenceRefusalIsFetchedAndWordedAsExpired()
        {
            ServerLicenseInfo info = NodeManager.Instance.FetchLicenseInfo(CancellationToken.None, NullLogger.Instance);

            Assert.Equal(LicenseManager.LicenseType.Expired, info.LicenseType);
            // Trim drops whitespace around the worded status before it is compared.
            Assert.Equal("License Expired", Helper.GetLicenseStatusMessage(info).Trim());
        }

        /// <summary>With the node connected, the manager's node is a connected node.</summary>
        [Fact]
        public void TheManagersNodeIsAConnectedNode()
        {
            // Connecting first is what makes CacheNode non-null; the returned node itself is not
            // needed.
            NodeManager.Instance.CreateOrGet(Node);

            Assert.NotNull(NodeManager.Instance.CacheNode);
        }

        /// <summary>A reconnect to a node whose channel has dropped, as a TLS change makes it, opens a new connection.</summary>
        [Fact]
        public void AReconnectToANodeWhoseChannelDroppedConnectsAgain()
        {
            CacheNode old = NodeManager.Instance.CreateOrGet(Node);
            // The second argument is only a reason text.
            NodeManager.Instance.ChannelDisconnected(Node, "dropped");

            CacheNode node = NodeManager.Instance.ReconnectNode(Node);

            // A fresh node object is expected, not the one whose channel dropped.
            Assert.NotSame(old, node);
            // After the reconnect, CreateOrGet must return the new node, so later callers get the
            // live connection.
            Assert.Same(node, NodeManager.Instance.CreateOrGet(Node));
        }
    }
}
