/*
 * Tests NCache bridge replication run in one process. Most tests write a bridge.ncconf, start its
 * bridge through BridgeServer, and open a SocketServer listener of the bridge-client kind that
 * caches with a cache-bridge element connect to. The cache on the other side is the one the shared
 * ClientServerFixture serves, reached through its client port. Replication is asynchronous, so
 * checks poll through WaitUntil for up to 30 seconds. Two tests drive BridgeMembershipController
 * alone, without a bridge or cache, and one drives BridgeClientManager against a bridge with a
 * deliberately small queue. Tests that start a bridge or listener stop them in finally, so they
 * don't carry into later tests of the collection.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Alachisoft.NCache.BridgeClient;
using Alachisoft.NCache.BridgeClient.Commands;
using Alachisoft.NCache.BridgeClient.Communication;
using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Bridging.Queues;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.Tests.Cache;
using Alachisoft.NCache.Tests.Client;
using Xunit;

namespace Alachisoft.NCache.Tests.Bridge
{
    /// <summary>
    /// A source cache whose settings name a bridge, started in the process with the bridge and
    /// the bridge's client listener (as the bridge daemon starts them, behind its licence check):
    /// its writes reach the fixture's cache through the bridge.
    /// </summary>
    [Collection("Client API")]
    public class BridgeClientTests
    {
        /// <summary>
        /// Bridge configs name caches as cache name plus "." plus environment, so this cache
        /// appears there as sourceCache.east.
        /// </summary>
        private const string Source = "sourceCache";
        private readonly ClientServerFixture _fixture;

        public BridgeClientTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>Starts the bridge of a bridge.ncconf with the source active and the fixture's cache its target, and its client listener.</summary>
        private SocketServer.SocketServer StartBridge(string id, int queueSizeMB)
        {
            // File.WriteAllText throws when the folder is missing, so it is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(BridgeConfigurationManager.ConfigFile));
            // The fixture's cache is the passive west side, reached at the fixture's client port,
            // and the source is the active east side; queueSizeMB sets the bridge queue, 10 MB
            // here and 1 MB in the full-queue test.
            File.WriteAllText(BridgeConfigurationManager.ConfigFile,
                "<configuration><bridge-config id=\"" + id + "\" bridge-nodes=\"127.0.0.1\" num-bridge-nodes=\"1\" bridge-active=\"127.0.0.1\" bridge-port=\"9900\">" +
                "<queue optimized=\"False\" size=\"" + queueSizeMB + "\"/><perf-counter enabled=\"False\"/>" +
                "<cache cache-id=\"" + ClientServerFixture.CacheName + ".west\" status=\"passive\"><server name=\"127.0.0.1:" + _fixture.Connections.Port + "\"/></cache>" +
                "<cache cache-id=\"" + Source + ".east\" status=\"active\"><server name=\"127.0.0.1:1\"/></cache>" +
                "</bridge-config></configuration>");
            // Read after the file is written, so the bridge started below knows this test's id.
            BridgeConfigurationManager.ScanConfiguration();
            BridgeServer server = new BridgeServer();
            server.BridgeCacheFactory = SocketServer.SocketServer.BridgeCacheFactory;
            // Later steps reach this bridge through new BridgeServer() instances
            // (GetBridgeInstance, StopAllBridges), so the tests rely on started bridges being kept
            // beyond this one instance.
            BridgeProvider.Provider = server;
            server.StartBridge(id, null, null);

            // Created with port 0; the port it actually listens on is read from Port after Start
            // and handed to the source cache.
            SocketServer.SocketServer clients = new SocketServer.SocketServer(0, 32768, 32768);
            clients.Start(IPAddress.Loopback, LoggerNames.BridgeLogs, "NCache Bridge", CommandManagerType.NCacheClient, ConnectionManagerType.Management, SocketServerInitializer.BridgeClient);
            return clients;
        }

        private static Caching.Cache StartSource(string bridgeId, int bridgePort)
        {
            // Replace matches the exact four-space indentation of the closing tag in
            // LocalCacheFixture.Config; if that text changes, nothing is inserted and the cache
            // starts without a bridge, so every wait on replication runs out. environment east
            // matches the sourceCache.east entry in the bridge config.
            string config = LocalCacheFixture.Config(Source).Replace("    </cache-settings>",
                "<cache-bridge id=\"" + bridgeId + "\" environment=\"east\" port=\"" + bridgePort + "\"><server name=\"127.0.0.1\"/></cache-bridge></cache-settings>");
            Caching.Cache cache = Caching.Cache.CreateFromConfigString(config, Source);
            cache.Start();
            return cache;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Polls every 100 ms for at most 30 seconds.
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(100);
            // The condition is checked once more, so a condition that becomes true just after the
            // deadline still passes, and one never met fails here.
            Assert.True(condition());
        }

        [Fact]
        public void ASourceCachesWritesRemovesAndClearsReachTheTargetThroughTheBridge()
        {
            // Queue of 10 MB.
            SocketServer.SocketServer clients = StartBridge("bridgeClient", 10);
            Caching.Cache source = StartSource("bridgeClient", clients.Port);
            try
            {
                using (ICache target = _fixture.Open())
                {
                    // "kept" is written straight to the target, so it never passed through the
                    // bridge; it should survive the bridged remove of another key and still go
                    // with the bridged clear.
                    target.Insert("kept", "until the clear");
                    LocalCacheFixture.Set(source, "bridged", "from the east");
                    WaitUntil(() => target.Get<byte[]>("bridged") != null);
                    // The value arrives at the target as UTF-8 bytes, so it is read as byte[] and
                    // decoded.
                    Assert.Equal("from the east", Encoding.UTF8.GetString(target.Get<byte[]>("bridged")));
                    // By now the source has joined, and it is the only cache in the bridge's
                    // membership.
                    Assert.Single(new BridgeServer().GetBridgeInstance("bridgeClient").BridgeMembershipController.BridgeCaches);

                    // The source is a server-side Caching.Cache, so its operations take an
                    // operation context from LocalCacheFixture.
                    source.Remove("bridged", LocalCacheFixture.Context());
                    WaitUntil(() => !target.Contains("bridged"));
                    // Removing "bridged" must not touch the other key.
                    Assert.True(target.Contains("kept"));

                    source.Clear(LocalCacheFixture.Context());
                    // Count reaching 0 shows the clear also removed "kept", which the source never
                    // held.
                    WaitUntil(() => target.Count == 0);
                }
            }
            finally
            {
                // The source is stopped before the listener it talks to and before the bridge.
                source.Stop();
                clients.Stop();
                new BridgeServer().StopAllBridges();
            }
        }

        /// <summary>
        /// A bridge with two caches, both active, both served by the fixture's client listener
        /// and each sending its writes to the bridge: what one does reaches the other once, and
        /// nothing comes back to undo it.
        /// </summary>
        [Fact]
        public void WithBothCachesActiveEachSidesWritesRemovesAndClearsReachTheOtherOnceAndStay()
        {
            const string id = "bridgeTwoWay";
            Directory.CreateDirectory(Path.GetDirectoryName(BridgeConfigurationManager.ConfigFile));
            // Both caches are active and both are served by the fixture's client listener, so each
            // side is source and target at once.
            File.WriteAllText(BridgeConfigurationManager.ConfigFile,
                "<configuration><bridge-config id=\"" + id + "\" bridge-nodes=\"127.0.0.1\" num-bridge-nodes=\"1\" bridge-active=\"127.0.0.1\" bridge-port=\"9900\">" +
                "<queue optimized=\"False\" size=\"10\"/><perf-counter enabled=\"False\"/>" +
                "<cache cache-id=\"src.west\" status=\"active\"><server name=\"127.0.0.1:" + _fixture.Connections.Port + "\"/></cache>" +
                "<cache cache-id=\"dst.east\" status=\"active\"><server name=\"127.0.0.1:" + _fixture.Connections.Port + "\"/></cache>" +
                "</bridge-config></configuration>");
            BridgeConfigurationManager.ScanConfiguration();
            BridgeServer bridges = new BridgeServer();
            bridges.BridgeCacheFactory = SocketServer.SocketServer.BridgeCacheFactory;
            BridgeProvider.Provider = bridges;
            bridges.StartBridge(id, null, null);
            SocketServer.SocketServer clients = new SocketServer.SocketServer(0, 32768, 32768);
            clients.Start(IPAddress.Loopback, LoggerNames.BridgeLogs, "NCache Bridge", CommandManagerType.NCacheClient, ConnectionManagerType.Management, SocketServerInitializer.BridgeClient);

            // Written into the fixture's config folder, with both caches and their cache-bridge
            // elements in one file.
            string config = Path.Combine(_fixture.Dir, "config", "two-way.ncconf");
            File.WriteAllText(config, "<configuration>" + CacheWithBridge("src", "west", id, clients.Port) + CacheWithBridge("dst", "east", id, clients.Port) + "</configuration>");
            // The in-process cache server; _fixture.Open("src") and Open("dst") reach these caches
            // through it.
            CacheServer server = CacheProvider.Provider;
            server.StartCache(config, "src");
            server.StartCache(config, "dst");
            try
            {
                using (ICache src = _fixture.Open("src"))
                using (ICache dst = _fixture.Open("dst"))
                {
                    // br:1 and br:3 start at src, br:2 at dst, so the first wait checks both
                    // directions.
                    src.Insert("br:1", "one");
                    src.Insert("br:3", "three");
                    dst.Insert("br:2", "two");
                    WaitUntil(() => dst.Contains("br:1") && dst.Contains("br:3") && src.Contains("br:2"));

                    src.Remove("br:1");
                    src.Remove("br:3");
                    WaitUntil(() => !dst.Contains("br:1") && !dst.Contains("br:3"));
                    // After the removes arrive, 3 seconds give any operation relayed back by the
                    // bridge time to land; an insert echoed back late would bring br:1 or br:3
                    // back on either side and fail the next assert.
                    Thread.Sleep(3000);
                    Assert.False(src.Contains("br:1") || src.Contains("br:3") || dst.Contains("br:1") || dst.Contains("br:3"));
                    // br:2 came from dst and is left alone by src's removes.
                    Assert.Equal("two", src.Get<string>("br:2"));

                    src.Clear();
                    WaitUntil(() => dst.Count == 0);
                    // Same wait after the clear: a clear echoed back must not leave either side
                    // holding data.
                    Thread.Sleep(3000);
                    Assert.Equal(0, src.Count);
                    Assert.Equal(0, dst.Count);

                    // The same round trip started from dst, to check the other direction.
                    dst.Insert("br:4", "four");
                    WaitUntil(() => src.Contains("br:4"));
                    dst.Clear();
                    WaitUntil(() => src.Count == 0);
                    Thread.Sleep(3000);
                    Assert.Equal(0, src.Count);
                    Assert.Equal(0, dst.Count);
                }
            }
            finally
            {
                // Both caches, the listener and the bridge are stopped even when an assert fails.
                server.StopCache("src");
                server.StopCache("dst");
                clients.Stop();
                bridges.StopAllBridges();
            }
        }

        private static string CacheWithBridge(string name, string site, string bridgeId, int bridgePort)
        {
            string config = LocalCacheFixture.Config(name);
            // Cuts the outer configuration element so two cache configs can share one file; for
            // "<configuration>X</configuration>" this keeps X (start 15, length total minus 15
            // minus 16). It assumes Config starts and ends with exactly those tags, with nothing
            // after the closing one.
            return config.Substring("<configuration>".Length, config.Length - "<configuration>".Length - "</configuration>".Length).Replace("    </cache-settings>",
                "<cache-bridge id=\"" + bridgeId + "\" environment=\"" + site + "\" port=\"" + bridgePort + "\"><server name=\"127.0.0.1\"/></cache-bridge></cache-settings>");
        }

        /// <summary>The bridge makes its target cache passive (emptied, its writes no longer for the bridge) and active again.</summary>
        [Fact]
        public void TheBridgesRoleChangeReachesTheTargetCache()
        {
            // A bridge cache for the fixture's cache as site west, reached at the fixture's client
            // port.
            using (ICache target = _fixture.Open())
            using (IBridgeCache bridgeCache = SocketServer.SocketServer.BridgeCacheFactory.Create(ClientServerFixture.CacheName, "west",
                new[] { new Alachisoft.NCache.Cache.Config.Dom.BridgeServerInfo { ServerName = "127.0.0.1:" + _fixture.Connections.Port } }, 1))
            {
                // Initialized before any role change is sent through it.
                bridgeCache.initialize();
                // Gives the in-process Caching.Cache for the fixture's cache, whose
                // IsBridgeTargetCache flag the asserts read.
                Caching.Cache cache = CacheProvider.Provider.StartCache(Path.Combine(_fixture.Dir, "config", "config.ncconf"), ClientServerFixture.CacheName);
                target.Insert("role", "kept while active");

                // false makes the cache passive: it is flagged as a bridge target and "role",
                // written while active, is gone.
                bridgeCache.MakeTargetCacheActivePassive(false);
                Assert.True(cache.IsBridgeTargetCache);
                Assert.False(target.Contains("role"));

                // true makes it active again and clears the flag.
                bridgeCache.MakeTargetCacheActivePassive(true);
                Assert.False(cache.IsBridgeTargetCache);
            }
        }

        [Fact]
        public void ASourceCacheThatStopsLeavesTheBridgesMembership()
        {
            SocketServer.SocketServer clients = StartBridge("bridgeClientLeaves", 10);
            Caching.Cache source = StartSource("bridgeClientLeaves", clients.Port);
            try
            {
                Bridging.Bridge bridge = new BridgeServer().GetBridgeInstance("bridgeClientLeaves");
                // The source joins the membership once it has connected to the listener.
                WaitUntil(() => bridge.BridgeMembershipController.BridgeCaches.Count == 1);

                source.Stop();
                // Stopping the source must remove it from the membership, which goes back to zero
                // caches.
                WaitUntil(() => bridge.BridgeMembershipController.BridgeCaches.Count == 0);
            }
            finally
            {
                source.Stop();
                clients.Stop();
                new BridgeServer().StopAllBridges();
            }
        }

        [Fact]
        public void ARemoveForAClientThatNeverConnectedLeavesTheSourceCachesClientsAsTheyWere()
        {
            // The membership controller alone, with no bridge or listener behind it.
            BridgeMembershipController membership = new BridgeMembershipController(new NCacheLogger());
            membership.AddCache("source-unique", "connected", Source + ".east");

            // "never-connected" was never added for this cache.
            membership.RemoveCache("source-unique", "never-connected");

            SrcCacheInfo info = (SrcCacheInfo)membership.BridgeSrcCacheInfo["source-unique"];
            // The cache entry stays, with its one client, because the remove named a client it
            // didn't have.
            Assert.Equal(new object[] { "connected" }, new ArrayList(info.ClientLst.Keys).ToArray());
        }

        [Fact]
        public void AClientReconnectingWhileItsCachesLastClientLeavesIsAddedAtOnceAndKeepsTheCache()
        {
            BridgeMembershipController membership = new BridgeMembershipController(new NCacheLogger());
            membership.AddCache("source-leaving", "first", Source + ".east");
            // Removes the cache's only client on another thread, so the remove is under way while
            // the add below runs.
            Thread remover = new Thread(() => membership.RemoveCache("source-leaving", "first"));
            remover.Start();
            // Gives the remover time to start before the second client arrives.
            Thread.Sleep(500);

            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            membership.AddCache("source-leaving", "second", Source + ".east");
            // The add must return within 2.5 seconds rather than wait for the remover to finish.
            Assert.True(watch.ElapsedMilliseconds < 2500, "AddCache waited " + watch.ElapsedMilliseconds + " ms");
            remover.Join();

            SrcCacheInfo info = (SrcCacheInfo)membership.BridgeSrcCacheInfo["source-leaving"];
            // After the remover is done, the cache is still listed and holds only the new client.
            Assert.Equal(new object[] { "second" }, new ArrayList(info.ClientLst.Keys).ToArray());
        }

        [Fact]
        public void ABridgeThatIsNotRunningRefusesACachesHandshakeWithItsReason()
        {
            SocketServer.SocketServer clients = StartBridge("bridgeClientStopped", 10);
            // The bridge is stopped but its client listener keeps running, so the handshake
            // reaches the listener and gets refused there.
            new BridgeServer().StopBridge("bridgeClientStopped", false);
            Connection connection = new Connection(delegate { }, delegate { }, null);
            try
            {
                Assert.True(connection.Connect(IPAddress.Loopback, clients.Port));
                connection.SendCommand(new InitCommand("client", "bridgeClientStopped", Source + ".east", Guid.NewGuid().ToString()).ToByte(), true);
                // The refusal comes back in the response and is raised when it is parsed, carrying
                // the bridge's reason.
                Exception refused = Assert.Throws<Alachisoft.NCache.Runtime.Exceptions.OperationFailedException>(() => connection.RecieveCommandResponse().ParseResponse());
                Assert.Equal("Bridge is not registered or not fully functional.", refused.Message);
            }
            finally
            {
                connection.Disconnect();
                clients.Stop();
            }
        }

        [Fact]
        public void ABatchTheBridgeQueueHasNoRoomForComesBackFull()
        {
            // Queue of 1 MB, which the 2 MB payload below cannot fit into.
            SocketServer.SocketServer clients = StartBridge("bridgeClientFull", 1);
            BridgeClientManager manager = new BridgeClientManager(new NCacheLogger(), null, delegate { });
            try
            {
                Hashtable server = new Hashtable { { "127.0.0.1", new Hashtable { { "is-load-balancer", "False" } } } };
                manager.Initialize(new Hashtable { { "id", "bridgeClientFull" }, { "port", clients.Port.ToString() }, { "server", server } });
                // Cache name and unique id are set before Start, which connects the client to the
                // bridge.
                manager.CacheNameWithAlias = Source + ".east";
                manager.SrcCacheUniqueID = Guid.NewGuid().ToString();
                manager.Start();

                // 2 MB of data, twice the bridge's 1 MB queue.
                byte[] data = new byte[2 * 1024 * 1024];
                BridgeOperation large = new BridgeOperation(BridgeOpCodes.Insert, "large", data, data.Length, DateTime.UtcNow);
                // HybridBulk returns the operations that failed, each keyed by the operation with
                // its enqueue result as the value.
                HashVector failed = manager.HybridBulk(new object[] { large });
                Assert.Single(failed);
                foreach (DictionaryEntry operation in failed)
                {
                    Assert.Equal("large", ((BridgeOperation)operation.Key).Key);
                    Assert.Equal(EnqueuResult.Full, operation.Value);
                }
            }
            finally
            {
                manager.Dispose();
                clients.Stop();
                // Only this test's bridge is stopped.
                new BridgeServer().StopBridge("bridgeClientFull", false);
            }
        }
    }
}
