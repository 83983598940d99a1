/*
 * Drives a running management service through its remote cache-server interface, opening one
 * connection per test. Tests register throwaway caches built from the fixture cache's
 * configuration, read settings and state back, and unregister them again. When a test must put
 * data into a cache or watch its item count, it bypasses the remote interface and uses the
 * fixture's in-process server. Refusals are expected to arrive on the client side as
 * ManagementException.
 */
using System;
using System.Collections;
using System.IO;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Runtime.Exceptions;
using Xunit;
using NewDom = Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Tests.Management
{
    /// <summary>The calls the web manager's back end makes of a node, over the management port.</summary>
    [Collection("Management service")]
    public class WebManagementCallsTests
    {
        /// <summary>
        /// The collection fixture owns the running service, its directory and the named cache that
        /// tests copy configuration from.
        /// </summary>
        private readonly ManagementServiceFixture _fixture;

        public WebManagementCallsTests(ManagementServiceFixture fixture)
        {
            _fixture = fixture;
        }

        private static ICacheServer Connect()
        {
            // Opens a fresh server connection with a thirty-second timeout; callers dispose it
            // with using.
            return new NCacheRPCService("").GetCacheServer(new TimeSpan(0, 0, 30), true);
        }

        [Fact]
        public void TheNodeTellsTheVersionOfACachesConfigurationAndWhetherItsDataFits()
        {
            const string cache = "versionedCache";
            using (ICacheServer server = Connect())
            {
                // The fixture cache's configuration is fetched and altered rather than built from
                // scratch, then registered under a new name.
                NewDom.CacheServerConfig config = server.GetNewConfiguration(ManagementServiceFixture.CacheName);
                config.ConfigID = "id-1";
                config.ConfigVersion = 3;
                config.CacheDeployment = new NewDom.CacheDeployment { DeploymentVersion = 2 };
                Assert.True(server.RegisterCache(cache, config, "", true, null, null, false));

                // ConfigID, ConfigVersion and the deployment's DeploymentVersion come back
                // together, so "id-1", 3 and 2 read as ("id-1", 3.0, 2.0).
                ConfigurationVersion version = server.GetConfigurationVersion(cache);
                Assert.Equal(("id-1", 3.0, 2.0), (version.ConfigID, version.ConfigVersion, version.DeploymentVersion));
                Assert.Equal("id-1", server.GetConfigurationId(cache));
                // An unknown cache yields a version whose ConfigID is null, and a null id, rather
                // than an exception.
                Assert.Null(server.GetConfigurationVersion("noSuchCache").ConfigID);
                Assert.Null(server.GetConfigurationId("noSuchCache"));

                // A registered but stopped cache is expected to answer false.
                Assert.False(server.CanApplyHotConfiguration(cache, 0));
                server.StartCache(cache, null, null, null, null);
                // The 2048-byte item goes in through the fixture's in-process server, not the
                // remote interface, so the cache holds data before the check is repeated.
                _fixture.Server.GetCacheInstanceIgnoreReplica(cache, null, null, false, false, false, null, false)
                    .Insert("k", new byte[2048], null, null, null, null, null, null, Cache.LocalCacheFixture.Flag(), null, 0, Alachisoft.NCache.Common.Locking.LockAccessType.IGNORE_LOCK, null, null, Cache.LocalCacheFixture.Context(), null, null);
                // Once the started cache holds the item, the check answers true for 0 and false
                // for 1.
                Assert.True(server.CanApplyHotConfiguration(cache, 0));
                Assert.False(server.CanApplyHotConfiguration(cache, 1));
                // Unregistering keeps the throwaway cache from lingering on the service shared
                // with other tests.
                Assert.True(server.UnregisterCache(cache, "", null, null, false, false, false));
            }
        }

        [Fact]
        public void BothChannelsAreBoundToTheOneAddressOfTheService()
        {
            using (ICacheServer server = Connect())
            {
                Hashtable map = server.BindedIp().Map;
                // Both the cluster and the client channel report the loopback address the service
                // runs on.
                Assert.Equal("127.0.0.1", map[CacheServer.Channel.CLUSTER_PORT_RANGE]);
                Assert.Equal("127.0.0.1", map[CacheServer.Channel.CLIENT_PORT_RANGE]);

                Hashtable differing = new Hashtable { { CacheServer.Channel.CLUSTER_PORT_RANGE, "127.0.0.1" }, { CacheServer.Channel.CLIENT_PORT_RANGE, "127.0.0.2" } };
                // A map that names a different address for each channel is refused.
                Assert.Throws<ManagementException>(() => server.BindToIP(new BindedIpMap(differing)));
                // A map naming only the client channel is accepted, and the service's
                // configuration file then holds that address as the cluster binding too.
                server.BindToIP(new BindedIpMap(new Hashtable { { CacheServer.Channel.CLIENT_PORT_RANGE, "127.0.0.1" } }));
                Assert.Contains("key=\"NCacheServer.BindToClusterIP\" value=\"127.0.0.1\"",
                    File.ReadAllText(Path.Combine(_fixture.Dir, "bin", "service", "Alachisoft.NCache.Daemon.dll.config")));
            }
        }

        [Fact]
        public void AFailedMemoryDumpComesBackAndAnEndedDumpIsComplete()
        {
            using (ICacheServer server = Connect())
            {
                // The call with true is expected to fail and surface as ManagementException; the
                // call with false returns the dump's metadata, including its process id.
                Assert.Throws<ManagementException>(() => server.TakeMemoryDump(int.MaxValue, ManagementServiceFixture.CacheName, true));
                MemoryDumpMetainfo dump = server.TakeMemoryDump(int.MaxValue, ManagementServiceFixture.CacheName, false);
                // SpinUntil waits up to ten seconds and its result is ignored; the assertion
                // afterwards makes a dump that never finishes fail the test.
                System.Threading.SpinWait.SpinUntil(() => server.isDumpCompleted(dump.DumpProcessId), 10000);
                Assert.True(server.isDumpCompleted(dump.DumpProcessId));
            }
        }

        [Fact]
        public void AnIndexFolderIsCheckedOnTheNode()
        {
            string existing = Path.Combine(_fixture.Dir, "index-existing");
            Directory.CreateDirectory(existing);
            using (ICacheServer server = Connect())
            {
                // An existing, empty folder passes with either flag.
                Assert.True(server.ValidateDirectory(existing, true));
                Assert.True(server.ValidateDirectory(existing, false));
                // Once the folder holds a file named segments, the check with false fails. A
                // missing folder fails with true, and a relative path fails as well.
                File.WriteAllText(Path.Combine(existing, "segments"), "");
                Assert.Throws<ManagementException>(() => server.ValidateDirectory(existing, false));
                Assert.Throws<ManagementException>(() => server.ValidateDirectory(Path.Combine(_fixture.Dir, "index-missing"), true));
                Assert.Throws<ManagementException>(() => server.ValidateDirectory("relative/index", false));
            }
        }
            [Fact]
        public void AClientCachesReferenceDataTypesAndAFractionalVersionAreKeptWithTheCache()
        {
            const string cache = "webRefDataCache";
            using (ICacheServer server = Connect())
            {
                NewDom.CacheServerConfig config = server.GetNewConfiguration(ManagementServiceFixture.CacheName);
                // A fractional version and a client cache with one reference type and a resync
                // point of 5 are set before registering. The test then reads them back unchanged
                // from the saved configuration.
                config.ConfigVersion = 1.5;
                config.CacheSettings.ClientCache = new Alachisoft.NCache.Config.Dom.ClientCacheConfig
                {
                    RefDatasets = new Alachisoft.NCache.Config.Dom.RefDatasets { Enabled = true, ResyncPoint = 5, RefDataset = new[] { new Alachisoft.NCache.Config.Dom.RefDataset { TypeName = "Shop.Product" } } }
                };
                Assert.True(server.RegisterCache(cache, config, "", true, null, null, false));

                NewDom.CacheServerConfig saved = server.GetNewConfiguration(cache);
                Assert.Equal(1.5, saved.ConfigVersion);
                Assert.Equal((true, 5, "Shop.Product"), (saved.CacheSettings.ClientCache.RefDatasets.Enabled, saved.CacheSettings.ClientCache.RefDatasets.ResyncPoint, saved.CacheSettings.ClientCache.RefDatasets.RefDataset[0].TypeName));
                Assert.True(server.UnregisterCache(cache, "", null, null, false, false, false));
            }
        }

        [Fact]
        public void APortInUseIsNoFreeRespPortAndAStressTestLoadsTheRunningCache()
        {
            using (ICacheServer server = Connect())
            {
                int[] before = server.GetAvailableRespPorts();
                // Holding the first reported port on every interface must remove it from the next
                // list. The listener is stopped in finally, so the port is freed even if the
                // assertion fails.
                System.Net.Sockets.TcpListener held = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, before[0]);
                held.Start();
                try { Assert.DoesNotContain(before[0], server.GetAvailableRespPorts()); }
                finally { held.Stop(); }

                // A stress test aimed at an unknown cache is refused.
                Assert.Throws<ManagementException>(() => server.StartStressTest(null, null, "noSuchCache", 1));
                Alachisoft.NCache.Caching.Cache running = _fixture.Server.GetCacheInstanceIgnoreReplica(ManagementServiceFixture.CacheName, null, null, false, false, false, null, false);
                // The count is taken before the stress test starts, and the running cache must
                // grow past it within five seconds.
                long count = running.Count;
                server.StartStressTest(null, null, ManagementServiceFixture.CacheName, 1);
                Assert.True(System.Threading.SpinWait.SpinUntil(() => running.Count > count, 5000));
            }
        }
    }
}
