/*
 * Drives the management client against the fixture's running service the way the command-line
 * tools do. It connects through NCacheRPCService to the local service at its configured port, then
 * lists, stops, starts, reconfigures and registers caches. The tests in the Management service
 * collection share one fixture and run one at a time. For that reason the shrink test restores the
 * size, and the test that adds a cache unregisters it in finally. Some tests also reach the live
 * cache in-process through the fixture's CacheServer, to confirm that a call made over the
 * connection changed the running instance.
 */
using System;
using System.IO;
using System.Text;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Runtime.Exceptions;
using Xunit;
using NewDom = Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Tests.Management
{
    [Collection("Management service")]
    public class ManagementCallsTests
    {
        /// <summary>
        /// Passed to GetCacheServer as the connection timeout.
        /// </summary>
        private static readonly TimeSpan Timeout = new TimeSpan(0, 0, 0, 30);
        private readonly ManagementServiceFixture _fixture;

        public ManagementCallsTests(ManagementServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>As the cmdlets connect: to this machine's service, at its configured management port.</summary>
        private static ICacheServer Connect()
        {
            return new NCacheRPCService("").GetCacheServer(Timeout, true);
        }

        [Fact]
        public void ClientListsStopsStartsAndRegistersACachesConfiguration()
        {
            const string cache = ManagementServiceFixture.CacheName;
            using (ICacheServer server = Connect())
            {
                Assert.Contains(cache, server.GetRunningCaches(null, null).ToArray());
                Assert.Equal(64, server.GetCacheConfiguration(cache).Storage.Size);
                // GetCacheProps returns a table keyed by cache name; its value is cast to the
                // older DOM configuration to read the topology type.
                Assert.Equal("local-cache", ((Config.Dom.CacheServerConfig)server.GetCacheProps(null, null)[cache]).CacheType);

                server.StopCache(cache, null, null, false, false, new PostActionContext());
                Assert.False(server.IsRunning(cache));
                server.StartCache(cache, null, null, null, new PostActionContext { CacheName = cache });
                Assert.True(server.IsRunning(cache));

                NewDom.CacheServerConfig config = server.GetNewConfiguration(cache);
                config.CacheSettings.Storage.Size = 128;
                // Raising ConfigVersion lets the test check that the version read back afterwards
                // is the one just registered. With the last RegisterCache argument true, the cache
                // is expected to still be running after the call.
                config.ConfigVersion++;
                Assert.True(server.RegisterCache(cache, config, "", true, null, null, true));

                Assert.Equal(config.ConfigVersion, server.GetNewConfiguration(cache).ConfigVersion);
                Assert.Equal(128, server.GetCacheConfiguration(cache).Storage.Size);
                Assert.True(server.IsRunning(cache));
            }
            // Reads the live instance in-process rather than over the connection, so this checks
            // that the size of 128 reached the running cache and not only the stored
            // configuration.
            Caching.Cache running = _fixture.Server.GetCacheInstanceIgnoreReplica(cache, null, null, false, false, false, null, false);
            Assert.Equal(128, running.Configuration.Storage.Size);
        }

        /// <summary>A hot apply of a smaller size and another eviction ratio reaches the running cache in place: its items stay and a write past the new size is refused.</summary>
        [Fact]
        public void HotApplyResizesTheRunningCacheAndKeepsItsItems()
        {
            const string cache = ManagementServiceFixture.CacheName;
            Caching.Cache running = _fixture.Server.GetCacheInstanceIgnoreReplica(cache, null, null, false, false, false, null, false);
            // Thirty small items are written before the shrink, so their survival can be checked
            // after it.
            for (int i = 0; i < 30; i++) Cache.LocalCacheFixture.Set(running, "sized" + i, "v" + i);
            using (ICacheServer server = Connect())
            {
                NewDom.CacheServerConfig config = server.GetNewConfiguration(cache);
                // A size of 1 is expected back from GetStatistics as a MaxSize of 1024 * 1024 =
                // 1048576, so the configured size is counted in megabytes.
                config.CacheSettings.Storage.Size = 1;
                config.CacheSettings.EvictionPolicy = new Config.Dom.EvictionPolicy { Enabled = true, Policy = "lru", EvictionRatio = 7 };
                try
                {
                    Assert.True(server.RegisterCache(cache, config, "", true, null, null, true));

                    Assert.Equal(1024 * 1024, server.GetStatistics(cache).MaxSize);
                    // The cast reaches the indexed local store inside the running cache to read
                    // its eviction ratio; it throws if the internal cache is of another type.
                    Assert.Equal(7m, ((Caching.Topologies.Local.IndexedLocalCache)running.Context.CacheImpl.InternalCache).Eviction.EvictionRatio);
                    for (int i = 0; i < 30; i++) Assert.Equal("v" + i, Cache.LocalCacheFixture.Get(running, "sized" + i));
                    // A one-megabyte value on top of the thirty items exceeds the new 1 MB limit,
                    // so the insert is expected to be refused with OperationFailedException.
                    Assert.Throws<OperationFailedException>(() => running.Insert("sizedBig", new byte[1024 * 1024], null, null, null, null, null, null, Cache.LocalCacheFixture.Flag(), null, 0, Alachisoft.NCache.Common.Locking.LockAccessType.IGNORE_LOCK, null, null, Cache.LocalCacheFixture.Context(), null, null));
                }
                finally
                {
                    // Restores the 64 MB size whether or not the assertions passed, so later tests
                    // in the shared collection see the original limit.
                    config.CacheSettings.Storage.Size = 64;
                    server.RegisterCache(cache, config, "", true, null, null, true);
                }
            }
        }

        [Fact]
        public void CallsForACacheThatIsNotRegisteredFailAsManagementErrors()
        {
            using (ICacheServer server = Connect())
            {
                // For an unknown name, these two calls are expected to throw ManagementException,
                // while the read calls below return null or false instead.
                Assert.Throws<ManagementException>(() => server.StartCache("noSuchCache", null, null, null, null));
                Assert.Throws<ManagementException>(() => server.StopCache("noSuchCache", null, null, false, false));
                Assert.Null(server.GetCacheConfiguration("noSuchCache"));
                Assert.False(server.IsCacheRegistered("noSuchCache"));
                // The connection stays usable after a failed call.
                Assert.True(server.IsCacheRegistered(ManagementServiceFixture.CacheName));
            }
        }

        [Fact]
        public void RegisteringWithoutOverwriteKeepsTheRegisteredCacheAndAddsANewOne()
        {
            using (ICacheServer server = Connect())
            {
                NewDom.CacheServerConfig config = server.GetNewConfiguration(ManagementServiceFixture.CacheName);
                long size = config.CacheSettings.Storage.Size;
                config.CacheSettings.Storage.Size = size + 1;
                // With overwrite false, an existing name is refused, and the stored size stays as
                // it was even though size + 1 was sent.
                Assert.False(server.RegisterCache(ManagementServiceFixture.CacheName, config, "", false));
                Assert.Equal(size, server.GetNewConfiguration(ManagementServiceFixture.CacheName).CacheSettings.Storage.Size);

                Assert.True(server.RegisterCache("addedCache", config, "", false));
                try
                {
                    Assert.True(server.IsCacheRegistered("addedCache"));
                    Assert.False(server.IsRunning("addedCache"));
                    // The count of two is the fixture cache plus addedCache, so it holds only
                    // while no other cache is left registered.
                    Assert.Equal(2, CacheConfigManager.GetConfiguredCaches().Length);
                }
                finally
                {
                    // The added cache is a copy of the fixture cache's configuration; left registered, it takes the
                    // fixture cache's place in the web manager's list of the same node.
                    server.UnregisterCache("addedCache", "", null, null, false, false, false);
                }
            }
        }

        [Fact]
        public void ConfigurationFilesAreReadAndWrittenInTheConfigurationFolderOnly()
        {
            using (ICacheServer server = Connect())
            {
                Assert.Null(server.GetConfigurationFileContent("missing.ncconf"));
                // The name climbs out of the config folder with ../, yet the file is expected
                // inside config under its bare name, so only the file-name part is used.
                server.SaveConfigurationFileContent("../tls.ncconf", Encoding.UTF8.GetBytes("<configuration/>"));
                Assert.True(File.Exists(Path.Combine(_fixture.Dir, "config", "tls.ncconf")));
                Assert.Equal("<configuration/>", Encoding.UTF8.GetString(server.GetConfigurationFileContent("tls.ncconf")));
                // A failure of another kind than the runtime's comes back as a management error.
                Assert.Throws<ManagementException>(() => server.SaveConfigurationFileContent("tls.ncconf", null));
            }
        }

        [Fact]
        public void ANodeWithoutTheServiceCannotBeReached()
        {
            // FreePort hands out a port with no listener, so the connection attempt is expected to
            // fail as a ManagementException rather than hang.
            NCacheRPCService service = new NCacheRPCService("127.0.0.1", ManagementServiceFixture.FreePort());
            Assert.Throws<ManagementException>(() => service.GetCacheServer(Timeout));
        }
    }
}
