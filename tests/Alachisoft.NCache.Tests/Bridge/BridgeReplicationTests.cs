/*
 * Starts real bridges in the test process from a generated bridge.ncconf, feeds them operations
 * through Bridge.EnqueueBridgeOperations as a source cache would, and checks through the client
 * API that the fixture's cache receives them as the active west target. One test starts the bridge
 * over the management port with the RPC tools client. Another restarts the target's listener on
 * the same port partway through, and a third overfills a 1 MB queue. WaitUntil polls because the
 * bridge replays operations asynchronously. Every test stops its bridge in a finally, since
 * BridgeServer's running bridges are shared across the collection.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Bridging.Queues;
using Alachisoft.NCache.Cache.Config.Dom;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Client;
using Xunit;

namespace Alachisoft.NCache.Tests.Bridge
{
    /// <summary>
    /// A bridge of the fixture's bridge.ncconf, started in the process, replays what a source
    /// cache sends it on the fixture's cache, which it reaches through the client API.
    /// </summary>
    [Collection("Client API")]
    public class BridgeReplicationTests
    {
        private const string SourceCache = "sourceCache.east";
        private readonly ClientServerFixture _fixture;

        public BridgeReplicationTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>Registers the bridge in bridge.ncconf, beside the fixture's config.ncconf.</summary>
        private void WriteBridgeConfig(string id, int queueSizeMB, int targetPort = 0)
        {
            // Does nothing if the directory already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(BridgeConfigurationManager.ConfigFile));
            // The west target points at the fixture's client port unless targetPort is given, so
            // the reconnect test can aim the bridge at a listener it controls.
            File.WriteAllText(BridgeConfigurationManager.ConfigFile,
                "<configuration><bridge-config id=\"" + id + "\" bridge-nodes=\"127.0.0.1\" num-bridge-nodes=\"1\" bridge-active=\"127.0.0.1\" bridge-port=\"9900\">" +
                "<queue optimized=\"False\" size=\"" + queueSizeMB + "\"/><perf-counter enabled=\"False\"/>" +
                "<cache cache-id=\"" + ClientServerFixture.CacheName + ".west\" status=\"active\"><server name=\"127.0.0.1:" + (targetPort == 0 ? _fixture.Connections.Port : targetPort) + "\"/></cache>" +
                "<cache cache-id=\"" + SourceCache + "\" status=\"passive\"><server name=\"127.0.0.1:1\"/></cache>" +
                "</bridge-config></configuration>");
            // Rescan and set the factory so StartBridge uses the file just written and can build
            // its cache connections.
            BridgeConfigurationManager.ScanConfiguration();
            new BridgeServer().BridgeCacheFactory = SocketServer.SocketServer.BridgeCacheFactory;
        }

        /// <summary>An operation as a source cache sends it: an item goes as an entry holding its bytes.</summary>
        private static BridgeOperation Operation(BridgeOpCodes code, string key, string value = null)
        {
            // Remove and Clear operations carry no entry and a size of 0.
            Caching.CacheEntry entry = null;
            if (value != null)
            {
                entry = new Caching.CacheEntry();
                // The value is stored as UTF-8 bytes, which is why the tests read it back as
                // byte[] and decode it.
                entry.Value = Alachisoft.NCache.Common.Caching.UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes(value));
                entry.Flag = Alachisoft.NCache.Tests.Cache.LocalCacheFixture.Flag();
            }
            // The size is the value's character count, for example 2,097,152 for the large value
            // in the full-queue test.
            return new BridgeOperation(code, key, entry, value == null ? 0 : value.Length, DateTime.UtcNow);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Polls every 100 ms for up to 20 seconds; the final Assert checks the condition once
            // more, so a timeout fails the test instead of passing silently.
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void ABridgeStartedOverTheManagementPortReplaysWritesRemovesAndClearsOnTheTarget()
        {
            WriteBridgeConfig("bridgeReplication", 10);
            SocketServer.SocketServer management = new SocketServer.SocketServer(0, 32768, 32768);
            management.Start(IPAddress.Loopback, LoggerNames.ManagementLogs, "NManagement Bridge Service", CommandManagerType.NCacheManagement, ConnectionManagerType.Management, SocketServerInitializer.None);
            try
            {
                // The tools client connects to the port the management listener actually opened.
                using (IBridgeServer tools = new NCBridgeRPCService("127.0.0.1", management.Port).GetBridgeServer(TimeSpan.FromSeconds(10)))
                using (ICache target = _fixture.Open())
                {
                    tools.StartBridge("bridgeReplication", null, null);
                    Assert.True(tools.GetRunningBridges().ContainsKey("bridgeReplication"));
                    // The running instance is taken from a fresh BridgeServer, relying on shared
                    // state.
                    Bridging.Bridge bridge = new BridgeServer().GetBridgeInstance("bridgeReplication");

                    // Written directly to the target: it must survive the bridged Remove but not
                    // the Clear.
                    target.Insert("kept", "until the clear");
                    // An empty result means no operation was refused.
                    Assert.Empty(bridge.EnqueueBridgeOperations(new[] { Operation(BridgeOpCodes.Insert, "bridged", "from the east") }, SourceCache));
                    WaitUntil(() => target.Get<byte[]>("bridged") != null);
                    Assert.Equal("from the east", Encoding.UTF8.GetString(target.Get<byte[]>("bridged")));

                    bridge.EnqueueBridgeOperations(new[] { Operation(BridgeOpCodes.Remove, "bridged") }, SourceCache);
                    WaitUntil(() => !target.Contains("bridged"));
                    Assert.True(target.Contains("kept"));

                    bridge.EnqueueBridgeOperations(new[] { Operation(BridgeOpCodes.ClearOperation, "clear") }, SourceCache);
                    // A count of 0 also means "kept" is gone, so the Clear empties the whole
                    // target and not only bridged keys.
                    WaitUntil(() => target.Count == 0);

                    tools.StopBridge("bridgeReplication", false);
                    Assert.False(tools.GetRunningBridges().ContainsKey("bridgeReplication"));
                }
            }
            finally
            {
                new BridgeServer().StopAllBridges();
                management.Stop();
            }
        }

        /// <summary>The target's client port goes down and comes back (its service restarted): the bridge's next operations reach it.</summary>
        [Fact]
        public void ABridgeReachesItsTargetAgainAfterTheTargetsServiceRestarts()
        {
            // A separate ConnectionManager on a free port gives the bridge a target port the test
            // can take down and bring back without touching the fixture's own listener.
            ConnectionManager listener = new ConnectionManager();
            listener.Start(IPAddress.Loopback, 0);
            int port = listener.Port;
            WriteBridgeConfig("bridgeReconnect", 10, port);
            BridgeServer server = new BridgeServer();
            server.StartBridge("bridgeReconnect", null, null);
            try
            {
                using (ICache target = _fixture.Open())
                {
                    Bridging.Bridge bridge = server.GetBridgeInstance("bridgeReconnect");
                    bridge.EnqueueBridgeOperations(new[] { Operation(BridgeOpCodes.Insert, "beforeRestart", "one") }, SourceCache);
                    WaitUntil(() => target.Contains("beforeRestart"));

                    // A new listener on the same port stands in for a restarted service: the
                    // bridge's old connection is gone, and the next operation must reach the
                    // target through a new one.
                    listener.Stop();
                    listener = new ConnectionManager();
                    listener.Start(IPAddress.Loopback, port);
                    bridge.EnqueueBridgeOperations(new[] { Operation(BridgeOpCodes.Insert, "afterRestart", "two") }, SourceCache);
                    WaitUntil(() => target.Contains("afterRestart"));
                }
            }
            finally
            {
                server.StopBridge("bridgeReconnect", false);
                listener.Stop();
            }
        }

        [Fact]
        public void AFullQueueRefusesTheOperationAndThoseAfterItWithFull()
        {
            // A queue size of 1, which the large operation below exceeds.
            WriteBridgeConfig("bridgeFull", 1);
            BridgeServer server = new BridgeServer();
            server.StartBridge("bridgeFull", null, null);
            try
            {
                Bridging.Bridge bridge = server.GetBridgeInstance("bridgeFull");
                // 2 * 1024 * 1024 = 2,097,152 characters, over the 1 MB queue.
                BridgeOperation large = Operation(BridgeOpCodes.Insert, "large", new string('x', 2 * 1024 * 1024));
                BridgeOperation small = Operation(BridgeOpCodes.Insert, "small", "x");
                Assert.Equal(EnqueuResult.Full, bridge.EnqueueBridgeOperations(new[] { large }, SourceCache)[large]);
                // Even a one-character item is refused after the large one, so the Full state does
                // not clear just because the large operation was turned away.
                Assert.Equal(EnqueuResult.Full, bridge.EnqueueBridgeOperations(new[] { small }, SourceCache)[small]);
            }
            finally
            {
                server.StopBridge("bridgeFull", false);
            }
        }
    }
}
