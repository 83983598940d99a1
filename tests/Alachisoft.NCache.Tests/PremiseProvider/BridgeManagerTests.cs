/*
 * Drives the web back end's BridgeManager through creating, starting, stopping and removing a
 * bridge, and checks what the node's bridge configuration and bridge server report after each
 * step. AgainstBridgeService serves the bridge management calls from an in-process socket server
 * and points BridgeConfigurationManager.NCacheTcpPort at it. Whatever the test does, it then stops
 * the bridges, deletes the node, restores the port and empties bridge.ncconf again. Bridge writes
 * each configuration as XML and reads it back through ConfigurationBuilder, so every manager gets
 * a new object with the same bridge name.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Client;
using Xunit;

namespace Alachisoft.NCache.Tests.PremiseProvider
{
    /// <summary>The web back end's bridge manager against a bridge service's management calls served in the process.</summary>
    [Collection("Client API")]
    public class BridgeManagerTests
    {
        /// <summary>
        /// The one node every bridge here lives on, also the node deleted from BridgeNodeManager
        /// after each test.
        /// </summary>
        private const string Node = "127.0.0.1";
        private const string BridgeName = "webBridge";
        private readonly ClientServerFixture _fixture;

        public BridgeManagerTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>A bridge of the fixture's cache and a source cache, on this node, as the web manager holds it before registering it.</summary>
        private BridgeConfiguration Bridge(string configId = "web-config")
        {
            string file = Path.Combine(_fixture.Dir, "new-bridge.ncconf");
            File.WriteAllText(file,
                "<configuration><bridge-config id=\"" + BridgeName + "\" config-id=\"" + configId + "\" bridge-nodes=\"" + Node + "\" num-bridge-nodes=\"1\" bridge-active=\"" + Node + "\" bridge-port=\"9900\">" +
                "<queue optimized=\"False\" size=\"10\"/><perf-counter enabled=\"False\"/>" +
                "<cache cache-id=\"" + ClientServerFixture.CacheName + ".west\" status=\"passive\"><server name=\"127.0.0.1:" + _fixture.Connections.Port + "\"/></cache>" +
                "<cache cache-id=\"sourceCache.east\" status=\"active\"><server name=\"127.0.0.1:1\"/></cache>" +
                "</bridge-config></configuration>");
            ConfigurationBuilder builder = new ConfigurationBuilder(file);
            builder.RegisterRootConfigurationObject(typeof(BridgeConfiguration));
            builder.ReadConfiguration();
            // The file holds one bridge-config, read back as the first configuration object.
            return (BridgeConfiguration)builder.Configuration[0];
        }

        /// <summary>Runs the test with the node's bridge.ncconf empty and its bridge service's management port where the manager looks for it.</summary>
        private void AgainstBridgeService(Action test)
        {
            // Deleting the file and rescanning starts each test with no registered bridge, so a
            // create does not meet one left by an earlier test.
            File.Delete(BridgeConfigurationManager.ConfigFile);
            BridgeConfigurationManager.ScanConfiguration();
            // The factory is set through a new BridgeServer, the same way the cleanup below stops
            // bridges and the test lists running ones.
            new BridgeServer().BridgeCacheFactory = SocketServer.SocketServer.BridgeCacheFactory;
            // Port 0 lets the system choose a free loopback port, read back as management.Port.
            SocketServer.SocketServer management = new SocketServer.SocketServer(0, 32768, 32768);
            management.Start(IPAddress.Loopback, LoggerNames.ManagementLogs, "NManagement Bridge Service", CommandManagerType.NCacheManagement, ConnectionManagerType.Management, SocketServerInitializer.None);
            // The old port is saved so finally can restore it after the manager's calls have been
            // sent to the in-process server.
            int toolsPort = BridgeConfigurationManager.NCacheTcpPort;
            BridgeConfigurationManager.NCacheTcpPort = management.Port;
            try
            {
                test();
            }
            finally
            {
                // Running bridges are stopped and the node forgotten before the port is restored
                // and the server stopped, then the configuration is emptied again.
                new BridgeServer().StopAllBridges();
                BridgeNodeManager.Instance.Delete(Node);
                BridgeConfigurationManager.NCacheTcpPort = toolsPort;
                management.Stop();
                File.Delete(BridgeConfigurationManager.ConfigFile);
                BridgeConfigurationManager.ScanConfiguration();
            }
        }

        [Fact]
        public void ABridgeIsCreatedStartedStoppedAndRemovedOnItsNodes()
        {
            AgainstBridgeService(() =>
            {
                var manager = new BridgeManager(Bridge(), BridgeNodeManager.Instance, UICommunicator.Instance);

                // Wait rethrows a failure wrapped in AggregateException, as the duplicate test
                // relies on.
                manager.CreateBridgeAsync(CancellationToken.None).Wait();
                Assert.NotNull(BridgeConfigurationManager.GetBridgeConfiguration(BridgeName));
                // Creating registers the bridge without starting it, so the node reports Stopped.
                Assert.Equal("Stopped", manager.GetNodeStatus(Node));

                manager.StartBridgeAsync(CancellationToken.None).Wait();
                Assert.True(new BridgeServer().GetRunningBridges().ContainsKey(BridgeName));
                Assert.Equal("Running", manager.GetNodeStatus(Node));

                manager.StopBridgeAsync(CancellationToken.None).Wait();
                Assert.Equal("Stopped", manager.GetNodeStatus(Node));

                ((Task<Task>)manager.RemoveBridgeAsync(CancellationToken.None)).Unwrap().Wait();
                Assert.Null(BridgeConfigurationManager.GetBridgeConfiguration(BridgeName));
                // After removal the node no longer holds the bridge and reports UnRegistered.
                Assert.Equal("UnRegistered", manager.GetNodeStatus(Node));
            });
        }

        [Fact]
        public void ABridgeAlreadyRegisteredOnTheNodeIsNotCreatedAgain()
        {
            AgainstBridgeService(() =>
            {
                new BridgeManager(Bridge(), BridgeNodeManager.Instance, UICommunicator.Instance).CreateBridgeAsync(CancellationToken.None).Wait();

                var error = Assert.Throws<AggregateException>(() =>
                    new BridgeManager(Bridge(), BridgeNodeManager.Instance, UICommunicator.Instance).CreateBridgeAsync(CancellationToken.None).Wait());
                // GetBaseException reaches the innermost exception beneath the AggregateException
                // from Wait.
                Assert.Contains("already registered", error.GetBaseException().Message);
            });
        }

        /// <summary>Removing a node from a bridge of three leaves the active node as it was.</summary>
        [Fact]
        public void RemovingANodeOfABridgeOfThreeKeepsOneActiveNode()
        {
            AgainstBridgeService(() =>
            {
                BridgeConfiguration bridge = Bridge();
                bridge.BridgeNodes = Node + ",127.0.0.2,127.0.0.3";
                bridge.BridgeActive = "127.0.0.2";
                var manager = new BridgeManager(bridge, BridgeNodeManager.Instance, UICommunicator.Instance);

                // The assertions below run before removal is waited on, so they depend on the
                // manager changing its settings before the call returns.
                Task removal = manager.RemoveBridgeNodeAsync(Node, CancellationToken.None);

                Assert.Equal("127.0.0.2,127.0.0.3", manager.BridgeSettings.BridgeNodes);
                Assert.Equal("127.0.0.2", manager.BridgeSettings.BridgeActive);
                ((IAsyncResult)removal).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30));
            });
        }

        [Fact]
        public void AManagerWhoseConfigurationTheNodeDoesNotHoldIsOutOfSync()
        {
            AgainstBridgeService(() =>
            {
                var manager = new BridgeManager(Bridge(), BridgeNodeManager.Instance, UICommunicator.Instance);
                manager.CreateBridgeAsync(CancellationToken.None).Wait();
                // A manager whose configuration matches the node's gets 0.
                Assert.Equal(0, manager.ConfigSynchronizationValidity(CancellationToken.None));

                // A manager built with another config-id gets 11003 from the same node.
                Assert.Equal(11003, new BridgeManager(Bridge("other-config"), BridgeNodeManager.Instance, UICommunicator.Instance).ConfigSynchronizationValidity(CancellationToken.None));

                manager.ApplyConfigurationAsync(CancellationToken.None).Wait();
                // After the configuration is applied, a new manager built from the same XML gets
                // 11005.
                Assert.Equal(11005, new BridgeManager(Bridge(), BridgeNodeManager.Instance, UICommunicator.Instance).ConfigSynchronizationValidity(CancellationToken.None));
            });
        }
    }
}
