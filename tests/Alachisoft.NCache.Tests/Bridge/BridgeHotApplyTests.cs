/*
 * Checks that HotApplyBridgeReplicator, called through the node's RPC management client, gives a
 * running cache a bridge replicator taken from the cache-bridge element in its saved
 * config.ncconf, and that calling it again with true removes the replicator. The test edits the
 * shared config file and reads the result straight off the cache instance the fixture's server
 * holds. Its finally writes the original file back and calls ApplyBridge(null), so the cache
 * leaves the test without a bridge whatever happened.
 */
using System;
using System.IO;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tests.Management;
using Xunit;

namespace Alachisoft.NCache.Tests.Bridge
{
    /// <summary>A running cache takes up, and lets go of, the bridge its saved configuration names, through the node's management calls.</summary>
    [Collection("Management service")]
    public class BridgeHotApplyTests
    {
        private readonly ManagementServiceFixture _fixture;

        public BridgeHotApplyTests(ManagementServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void HotApplyStartsTheSavedBridgesReplicatorAndDetachStopsIt()
        {
            string configFile = CacheConfigManager.ConfigFile;
            // The original text is kept so the finally can restore the file for the other tests in
            // the collection.
            string saved = File.ReadAllText(configFile);
            // The in-process instance, so Context.BridgeReplicator can be checked directly instead
            // of through the RPC.
            Caching.Cache cache = _fixture.Server.GetCacheInstanceIgnoreReplica(ManagementServiceFixture.CacheName, null, null, false, false, false, null, false);
            try
            {
                // Adds a cache-bridge element just before the closing cache-settings tag; the port
                // comes from FreePort so it does not clash with a listener already running.
                File.WriteAllText(configFile, saved.Replace("</cache-settings>",
                    "<cache-bridge id=\"hotBridge\" environment=\"east\" port=\"" + ManagementServiceFixture.FreePort() + "\"><server name=\"127.0.0.1\"/></cache-bridge></cache-settings>"));
                using (ICacheServer server = new NCacheRPCService("127.0.0.1").GetCacheServer(TimeSpan.FromSeconds(10)))
                {
                    server.HotApplyBridgeReplicator(ManagementServiceFixture.CacheName, false, null, false);
                    Assert.NotNull(cache.Context.BridgeReplicator);
                    // The configuration was reloaded from the edited file, not only the replicator
                    // created.
                    Assert.Equal("hotBridge", cache.Configuration.Bridge.Id);

                    server.HotApplyBridgeReplicator(ManagementServiceFixture.CacheName, true);
                    Assert.Null(cache.Context.BridgeReplicator);
                }
            }
            finally
            {
                File.WriteAllText(configFile, saved);
                cache.ApplyBridge(null);
            }
        }
    }
}
