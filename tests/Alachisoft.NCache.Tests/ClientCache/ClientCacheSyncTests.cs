/*
 * Tests a client-cache topology whose read-through provider fetches from the fixture's service
 * cache over the client API. Each loaded item is tied to the service cache through a SyncCache.
 * The cache builds ServiceCacheReader from its class name in the config, so the test passes it the
 * service port through a static field before starting the local cache. When another client updates
 * or removes the key on the service, the local copy is dropped. The next read then loads the
 * current value again, or nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Tests.Client;
using Xunit;
using static Alachisoft.NCache.Tests.Cache.LocalCacheFixture;

namespace Alachisoft.NCache.Tests.ClientCache
{
    /// <summary>Loads a client cache's items from the service's cache over the client API, each tied to it by a SyncCache.</summary>
    public class ServiceCacheReader : IReadThruProvider
    {
        /// <summary>
        /// Static because the provider is created by the cache, not the test; it must be set before
        /// the local cache starts.
        /// </summary>
        public static int Port;
        private ICache _serverCache;
        private SyncCache _syncCache;

        public void Init(IDictionary parameters, string cacheId)
        {
            _serverCache = CacheManager.GetCache(ClientServerFixture.CacheName, new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", Port) } });
            // A second connection to the same service cache, the one each loaded item's
            // CacheSyncDependency refers to.
            _syncCache = new SyncCache(ClientServerFixture.CacheName, "127.0.0.1", Port, true);
        }

        public ProviderCacheItem LoadFromSource(string key)
        {
            string value = _serverCache.Get<string>(key);
            // A key missing on the service gives null, so the read misses and nothing is stored
            // locally.
            if (value == null)
                return null;
            // The dependency names the service cache by _syncCache.CacheId and the same key, so a
            // change to that key on the service removes the local copy.
            return new InternalProviderCacheItem(value) { SyncDependency = CacheSyncDependency.Create(null, _syncCache.CacheId, key, _syncCache, null, null) };
        }

        public IDictionary<string, ProviderCacheItem> LoadFromSource(ICollection<string> keys) { return null; }

        public ProviderDataTypeItem<IEnumerable> LoadDataTypeFromSource(string key, DistributedDataType dataType) { return null; }

        public void Dispose()
        {
            _syncCache.Dispose();
            _serverCache.Dispose();
        }
    }

    [Collection("Client API")]
    public class ClientCacheSyncTests
    {
        private readonly ClientServerFixture _fixture;

        public ClientCacheSyncTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void LocalCopyFollowsAnUpdateAndARemoveAnotherClientMakesOnTheService()
        {
            ServiceCacheReader.Port = _fixture.Connections.Port;
            string backingSource = "<backing-source><read-thru enabled=\"True\"><provider provider-name=\"ClientCacheReadThru\" assembly-name=\"Alachisoft.NCache.Tests\" class-name=\"" +
                typeof(ServiceCacheReader).FullName + "\" full-name=\"ServiceCacheReader.dll\" default-provider=\"True\"/></read-thru></backing-source>";
            Caching.Cache local = Caching.Cache.CreateFromConfigString(Alachisoft.NCache.Tests.Cache.LocalCacheFixture.Config("clientCacheOfService", topology: "client-cache").Replace("</cache-settings>", backingSource + "</cache-settings>"), "clientCacheOfService");
            local.Start();
            using (ICache other = _fixture.Open())
            {
                try
                {
                    other.Insert("cc-sync", "first");
                    Assert.Equal("first", Get(local, "cc-sync"));
                    // A count of one shows the first read stored the loaded value locally.
                    Assert.Equal(1, local.Count);

                    other.Insert("cc-sync", "second");
                    // The update on the service fires the sync dependency, which empties the local
                    // cache. Waiting for a count of 0 avoids reading the stale copy.
                    Assert.True(SpinWait.SpinUntil(() => local.Count == 0, TimeSpan.FromSeconds(10)));
                    Assert.Equal("second", Get(local, "cc-sync"));

                    other.Remove("cc-sync");
                    Assert.True(SpinWait.SpinUntil(() => local.Count == 0, TimeSpan.FromSeconds(10)));
                    // After the remove, the reader gets null from the service and returns no item.
                    Assert.Null(Get(local, "cc-sync"));
                }
                finally
                {
                    local.Dispose();
                }
            }
        }
    }
}
