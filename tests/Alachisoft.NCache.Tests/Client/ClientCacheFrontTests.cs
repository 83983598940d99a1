/*
 * Opens client caches defined in the test install's config.ncconf in front of the fixture's
 * caches. It checks reads, writes, invalidation, read-through and locking across them. The
 * constructor appends three cache definitions to config.ncconf: a client-cache cache, a local
 * cache backed by the read-through provider CatalogSource with prefix "db/", and a full-data
 * client cache named after that local cache with "_clientcache" whose server-cache is that local
 * cache. OpenFront connects through the fixture's listener with a client cache name. LocalCount
 * reads how many items the front holds locally, which tests poll to see a copy arrive or be
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.SocketServer;
using Xunit;
using FrontCache = Alachisoft.NCache.Client.Cache;

namespace Alachisoft.NCache.Tests.Client
{
    /// <summary>A client cache of this machine's config.ncconf opened in front of the service's cache.</summary>
    [Collection("Client API")]
    public class ClientCacheFrontTests
    {
        /// <summary>
        /// This client cache, set up with a one-second cleanup interval, is the front in most
        /// tests.
        /// </summary>
        private const string ClientCacheName = "frontClientCache";
        /// <summary>
        /// This cache is started only by the read-through test and stopped in its finally.
        /// </summary>
        private const string ReadThruCacheName = "catalogBehind";
        private readonly ClientServerFixture _fixture;

        public ClientCacheFrontTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new instance for each test, so the Contains check stops the same
            // definitions from being appended again.
            string config = Path.Combine(fixture.Dir, "config", "config.ncconf");
            string text = File.ReadAllText(config);
            if (!text.Contains(ClientCacheName))
                File.WriteAllText(config, text.Replace("</configuration>",
                    "<cache-config cache-name=\"" + ClientCacheName + "\"><cache-settings inproc=\"True\" auto-start=\"False\"><logging enabled=\"False\"/>" +
                    "<cleanup interval=\"1\"/><storage type=\"heap\" cache-size=\"16\"/><cache-topology topology=\"client-cache\"/></cache-settings></cache-config>" +
                    "<cache-config cache-name=\"" + ReadThruCacheName + "\"><cache-settings inproc=\"False\" auto-start=\"False\"><logging enabled=\"False\"/>" +
                    "<cleanup interval=\"15\"/><storage type=\"heap\" cache-size=\"16\"/><cache-topology topology=\"local-cache\"/><backing-source><read-thru enabled=\"True\">" +
                    "<provider provider-name=\"Catalog\" assembly-name=\"Alachisoft.NCache.Tests\" class-name=\"" + typeof(ReadThru.CatalogSource).FullName + "\" full-name=\"CatalogSource.dll\" default-provider=\"True\">" +
                    "<parameter name=\"prefix\" value=\"db/\"/></provider></read-thru></backing-source></cache-settings></cache-config>" +
                    "<cache-config cache-name=\"" + ReadThruCacheName + "_clientcache\"><cache-settings inproc=\"True\" auto-start=\"False\"><logging enabled=\"False\"/>" +
                    "<cleanup interval=\"15\"/><storage type=\"heap\" cache-size=\"16\"/><cache-topology topology=\"client-cache\"/>" +
                    "<client-cache-settings type=\"full-data\" server-cache=\"" + ReadThruCacheName + "\"/></cache-settings></cache-config></configuration>"));
        }

        /// <summary>
        /// By default the front goes over the fixture's main cache. The read-through test passes
        /// both names.
        /// </summary>
        private ICache OpenFront(string clientCacheName = ClientCacheName, string cacheName = ClientServerFixture.CacheName)
        {
            return CacheManager.GetCache(cacheName,
                new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", _fixture.Connections.Port) } },
                clientCacheName, null);
        }

        private static long LocalCount(ICache front)
        {
            // The cast needs the concrete client Cache type, whose ClientCache holds the local
            // copies.
            return ((FrontCache)front).ClientCache.Count;
        }

        [Fact]
        public void ClientCacheReadsThroughOnAMissAndWritesThroughToTheServiceCache()
        {
            using (ICache other = _fixture.Open())
            using (ICache front = OpenFront())
            {
                // Items written behind are fetched on the first Get and then kept locally, so the
                // front holds two.
                other.Insert("front:read", "from behind");
                other.Insert("front:number", 42L);
                Assert.Equal("from behind", front.Get<string>("front:read"));
                Assert.Equal(42L, front.Get<long>("front:number"));
                Assert.Equal(2, LocalCount(front));

                // Add through the front writes the item to the cache behind and keeps a third
                // local copy.
                front.Add("front:written", "from the front");
                Assert.Equal("from the front", other.Get<string>("front:written"));
                Assert.Equal(3, LocalCount(front));

                // A duplicate Add through the front is refused with the same 80002 code as a
                // direct client, and the value behind stays unchanged.
                OperationFailedException taken = Assert.Throws<OperationFailedException>(() => front.Add("front:read", "again"));
                Assert.Equal(80002, taken.ErrorCode);
                Assert.Equal("from behind", other.Get<string>("front:read"));

                // Remove through the front removes the item behind too, so neither side finds it.
                front.Remove("front:written");
                Assert.False(other.Contains("front:written"));
                Assert.Null(front.Get<string>("front:written"));
            }
        }

        [Fact]
        public void ChangeByAnotherClientReachesTheClientCache()
        {
            using (ICache other = _fixture.Open())
            using (ICache front = OpenFront())
            {
                other.Insert("front:sync", "first");
                Assert.Equal("first", front.Get<string>("front:sync"));
                Assert.Equal(1, LocalCount(front));

                // A change by another client drops the local copy, which the loop waits for, and
                // the next Get fetches the new value. A removal is handled the same way.
                other.Insert("front:sync", "second");
                Assert.True(SpinWait.SpinUntil(() => LocalCount(front) == 0, TimeSpan.FromSeconds(10)));
                Assert.Equal("second", front.Get<string>("front:sync"));

                other.Remove("front:sync");
                Assert.True(SpinWait.SpinUntil(() => LocalCount(front) == 0, TimeSpan.FromSeconds(10)));
                Assert.Null(front.Get<string>("front:sync"));
            }
        }

        [Fact]
        public void CopyWrittenThroughTheClientCacheIsDroppedOnAnotherClientsChange()
        {
            using (ICache other = _fixture.Open())
            using (ICache front = OpenFront())
            {
                // Insert through the front also keeps a local copy, which another client's change
                // drops the same way as a read copy.
                front.Insert("wt:1", "w1");
                Assert.Equal(1, LocalCount(front));

                other.Insert("wt:1", "w1-changed");
                Assert.True(SpinWait.SpinUntil(() => LocalCount(front) == 0, TimeSpan.FromSeconds(10)));
                Assert.Equal("w1-changed", front.Get<string>("wt:1"));
            }
        }

        [Fact]
        public void MissAndWriteAfterTheCacheBehindRestartsGoThroughAgain()
        {
            using (ICache front = OpenFront())
            {
                // The miss happens before the restart. After StopCache and StartCache on the cache
                // behind, both a read and a write through the same front must still reach it.
                Assert.Null(front.Get<string>("front:restart"));
                CacheProvider.Provider.StopCache(ClientServerFixture.CacheName);
                CacheProvider.Provider.StartCache(ClientServerFixture.CacheName, null, null, null, null);
                using (ICache other = _fixture.Open())
                {
                    other.Insert("front:restart", "after the restart");
                    Assert.Equal("after the restart", front.Get<string>("front:restart"));
                    front.Insert("front:restart:written", "from the front");
                    Assert.Equal("from the front", other.Get<string>("front:restart:written"));
                }
            }
        }

        [Fact]
        public void ReadThroughTheKeyLevelAndTheFullDataClientCacheReturnsTheProvidersValue()
        {
            // The cache behind is started from the edited config, since it is not set to start on
            // its own.
            CacheProvider.Provider.StartCache(Path.Combine(_fixture.Dir, "config", "config.ncconf"), ReadThruCacheName);
            try
            {
                using (ICache other = _fixture.Open(ReadThruCacheName))
                    foreach (string clientCacheName in new[] { ClientCacheName, ReadThruCacheName + "_clientcache" })
                        using (ICache front = OpenFront(clientCacheName, ReadThruCacheName))
                        {
                            // Each mode is tried with the named provider and with null, the
                            // default provider. The expected value is "db/", the cache name and
                            // the key. For example, "frontClientCache:ReadThru:Catalog" gives
                            // "db/catalogBehind:frontClientCache:ReadThru:Catalog", and a null
                            // provider leaves the key ending in ":".
                            foreach (ReadMode mode in new[] { ReadMode.ReadThru, ReadMode.ReadThruForced })
                                foreach (string providerName in new[] { "Catalog", null })
                                {
                                    string key = clientCacheName + ":" + mode + ":" + providerName;
                                    Assert.Equal("db/" + ReadThruCacheName + ":" + key, front.Get<string>(key, new ReadThruOptions(mode, providerName)));
                                }
                            // An item already stored behind is returned as stored by a plain Get,
                            // while ReadThruForced returns the provider's value.
                            other.Insert(clientCacheName + ":stale", "stale");
                            Assert.Equal("stale", front.Get<string>(clientCacheName + ":stale"));
                            Assert.Equal("db/" + ReadThruCacheName + ":" + clientCacheName + ":stale", front.Get<string>(clientCacheName + ":stale", new ReadThruOptions(ReadMode.ReadThruForced, null)));
                        }
            }
            finally
            {
                CacheProvider.Provider.StopCache(ReadThruCacheName);
            }
        }

        [Fact]
        public void LoadsOnManyThreadsAtOnceEachFetchTheBytesAsStoredBehind()
        {
            using (ICache other = _fixture.Open())
            using (ICache front = OpenFront()) // names the servers behind the client cache, which the provider connects to
            using (IReadThruProvider readThru = (IReadThruProvider)Activator.CreateInstance(
                typeof(FrontCache).Assembly.GetType("Alachisoft.NCache.Client.ClientCacheReadThru"), true))
            {
                // The provider type is created by reflection with nonPublic set to true and
                // initialized with the main cache as its server cache. The front opened above
                // supplies the servers it connects to.
                readThru.Init(new System.Collections.Hashtable { { "ServerCache", ClientServerFixture.CacheName }, { "InProc", "True" } }, ClientCacheName);
                for (int i = 0; i < 200; i++)
                    other.Insert("front:many:" + i, "value " + i);
                // 200 loads on up to 8 threads at once must each get a ClientCacheItem whose Value
                // is a byte array.
                System.Threading.Tasks.Parallel.For(0, 200, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 8 },
                    i => Assert.IsType<byte[]>(((Alachisoft.NCache.Common.DataSource.ClientCacheItem)readThru.LoadFromSource("front:many:" + i).GetValue<object>()).Value));
            }
        }

        [Fact]
        public void WritesOnManyThreadsAtOnceEachStoreTheBytesAsGivenBehind()
        {
            using (ICache other = _fixture.Open())
            using (ICache front = OpenFront()) // names the servers behind the client cache, which the provider connects to
            using (IWriteThruProvider writeThru = (IWriteThruProvider)Activator.CreateInstance(
                typeof(FrontCache).Assembly.GetType("Alachisoft.NCache.Client.ClientCacheWriteThru"), true))
            {
                writeThru.Init(new System.Collections.Hashtable { { "ServerCache", ClientServerFixture.CacheName }, { "InProc", "True" } }, ClientCacheName);
                // 1000 Add writes run on up to 8 threads at once, and then every key is read back
                // behind as its original string.
                System.Threading.Tasks.Parallel.For(0, 1000, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 8 },
                    i => writeThru.WriteToDataSource(new Alachisoft.NCache.Caching.DatasourceProviders.InternalWriteOperation("front:written:many:" + i,
                        new Alachisoft.NCache.Caching.DatasourceProviders.InternalProviderCacheItem(System.Text.Encoding.UTF8.GetBytes("value " + i))
                        { Flags = new Alachisoft.NCache.Common.BitSet(128 | 64) }, // the bytes of a string, as the client cache keeps them
                        WriteOperationType.Add, 0, Alachisoft.NCache.Caching.DatasourceProviders.InternalWriteOperation.WriteOption.WriteThru, null)));
                for (int i = 0; i < 1000; i++)
                    Assert.Equal("value " + i, other.Get<object>("front:written:many:" + i));
            }
        }

        [Fact]
        public void CacheThatIsNoClientCacheIsRefusedAsOne()
        {
            // Naming the main local cache as the client cache fails with a message saying that it
            // is not a client cache.
            OperationFailedException refused = Assert.Throws<OperationFailedException>(() => OpenFront(ClientServerFixture.CacheName));
            Assert.Contains("is not a client cache", refused.Message);
        }

        [Fact]
        public void LockOfOneClientIsSeenByAnotherAndRefusedToIt()
        {
            using (FrontCache owner = (FrontCache)_fixture.Open())
            using (FrontCache other = (FrontCache)_fixture.Open())
            {
                owner.Insert("front:locked", "value");
                LockHandle held;
                // The owner's lock is held for 30 seconds. Through IsLocked, the other client sees
                // it locked and gets the same LockId.
                Assert.True(owner.Lock("front:locked", TimeSpan.FromSeconds(30), out held));

                LockHandle seen = new LockHandle();
                Assert.True(other.IsLocked("front:locked", ref seen));
                Assert.Equal(held.LockId, seen.LockId);
                LockHandle mine = held;
                // Asked with its own handle, the owner gets false from IsLocked.
                Assert.False(owner.IsLocked("front:locked", ref mine));
                LockHandle again;
                Assert.False(other.Lock("front:locked", TimeSpan.FromSeconds(30), out again));
                // The other client cannot lock the held key, and Lock on a missing key also
                // returns false.
                Assert.False(other.Lock("front:absent", TimeSpan.FromSeconds(30), out again));
                // The item is removed at the end because the fixture's cache is shared by the
                // whole collection.
                owner.Remove("front:locked");
            }
        }
    }
}
