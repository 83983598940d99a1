/*
 * Tests a full-data client cache that keeps local copies only of items whose type is a configured
 * reference data type. The constructor appends two cache configs to the fixture's config.ncconf.
 * The first is the service cache refDataCache, whose client-cache section lists RefProduct as a
 * reference dataset. The second is the in-process refDataCache_clientcache, with topology
 * client-cache and a synchronization interval of 1. Each test starts the service cache, writes
 * through a plain client, then opens a client with the client cache in front. It inspects the
 * client cache's own keys through LocalKeys and waits with SpinUntil while the client cache fills.
 * The service cache is stopped in finally every time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.SocketServer;
using Xunit;
using FrontCache = Alachisoft.NCache.Client.Cache;

namespace Alachisoft.NCache.Tests.Client
{
    /// <summary>A value of the reference data type the full-data client cache holds.</summary>
    public class RefProduct : ICompactSerializable
    {
        public string Name { get; set; }

        /// <summary>
        /// Serialize and Deserialize must write and read the same fields in the same order; here
        /// that is the single Name string.
        /// </summary>
        public void Serialize(CompactWriter writer) { writer.Write(Name); }

        public void Deserialize(CompactReader reader) { Name = reader.ReadString(); }
    }

    /// <summary>
    /// A full-data client cache of this machine's config.ncconf in front of a service cache whose
    /// client-cache section names a reference data type, as Add-ClientCacheRefDataType writes it.
    /// </summary>
    [Collection("Client API")]
    public class FullDataClientCacheTests
    {
        private const string ServerCacheName = "refDataCache";
        private const string ClientCacheName = "refDataCache_clientcache";
        private readonly ClientServerFixture _fixture;
        private readonly string _config;

        public FullDataClientCacheTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
            _config = Path.Combine(fixture.Dir, "config", "config.ncconf");
            string text = File.ReadAllText(_config);
            // xUnit builds a new test class instance for each test, so this constructor runs every
            // time. The check keeps the configs from being appended more than once to the shared
            // file.
            if (!text.Contains(ClientCacheName))
                File.WriteAllText(_config, text.Replace("</configuration>",
                    "<cache-config cache-name=\"" + ServerCacheName + "\"><cache-settings inproc=\"False\" auto-start=\"False\"><logging enabled=\"False\"/>" +
                    "<cleanup interval=\"15\"/><storage type=\"heap\" cache-size=\"16\"/><cache-topology topology=\"local-cache\"/>" +
                    "<client-cache name=\"" + ClientCacheName + "\" enabled=\"true\" type=\"full-data\"><ref-datasets enabled=\"true\">" +
                    "<ref-dataset type=\"" + typeof(RefProduct).FullName + "\"/></ref-datasets></client-cache></cache-settings></cache-config>" +
                    "<cache-config cache-name=\"" + ClientCacheName + "\"><cache-settings inproc=\"True\" auto-start=\"False\"><logging enabled=\"False\"/>" +
                    "<cleanup interval=\"15\"/><storage type=\"heap\" cache-size=\"16\"/><cache-topology topology=\"client-cache\"/>" +
                    "<client-cache-settings type=\"full-data\" server-cache=\"" + ServerCacheName + "\"/><synchronization interval=\"1\"/></cache-settings></cache-config></configuration>"));
        }

        /// <summary>
        /// Reads the client cache's own store, not the server's. It casts the ICache to the
        /// concrete Cache to reach ClientCache and enumerates its keys. Sorting ordinally makes the
        /// result comparable with SequenceEqual against a sorted array.
        /// </summary>
        private static string[] LocalKeys(ICache front)
        {
            List<string> keys = new List<string>();
            IDictionaryEnumerator items = (IDictionaryEnumerator)((FrontCache)front).ClientCache.GetEnumerator();
            while (items.MoveNext())
                keys.Add((string)items.Key);
            keys.Sort(StringComparer.Ordinal);
            return keys.ToArray();
        }

        [Fact]
        public void ClientCacheLoadsTheItemsOfItsReferenceTypeAndFollowsAnotherClientsChanges()
        {
            CacheProvider.Provider.StartCache(_config, ServerCacheName);
            try
            {
                using (ICache other = _fixture.Open(ServerCacheName))
                {
                    other.Insert("ref:1", new RefProduct { Name = "one" });
                    other.Insert("ref:2", new RefProduct { Name = "two" });
                    other.Insert("plain", "of no reference type");
                    // Passing ClientCacheName puts the client cache in front of this connection to
                    // the service cache.
                    using (ICache front = CacheManager.GetCache(ServerCacheName,
                        new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", _fixture.Connections.Port) } }, ClientCacheName, null))
                    {
                        // Only ref:1 and ref:2 load, because "plain" holds a string, not a
                        // RefProduct. If the wait times out, the message lists the keys actually
                        // held.
                        Assert.True(SpinWait.SpinUntil(() => LocalKeys(front).SequenceEqual(new[] { "ref:1", "ref:2" }), TimeSpan.FromSeconds(15)), string.Join(",", LocalKeys(front)));

                        // An update, an add and a remove by the other client. The client cache
                        // must follow all three, ending with ref:2 and ref:3.
                        other.Insert("ref:2", new RefProduct { Name = "changed" });
                        other.Insert("ref:3", new RefProduct { Name = "three" });
                        other.Remove("ref:1");
                        Assert.True(SpinWait.SpinUntil(() => LocalKeys(front).SequenceEqual(new[] { "ref:2", "ref:3" }), TimeSpan.FromSeconds(15)), string.Join(",", LocalKeys(front)));
                        // The key set can match before the new value of ref:2 arrives, so the
                        // value is waited for separately.
                        Assert.True(SpinWait.SpinUntil(() => front.Get<RefProduct>("ref:2").Name == "changed", TimeSpan.FromSeconds(15)));
                    }
                }
            }
            finally
            {
                CacheProvider.Provider.StopCache(ServerCacheName);
            }
        }

        [Fact]
        public void ItemOfNoReferenceTypeIsReadThroughButNotKept()
        {
            CacheProvider.Provider.StartCache(_config, ServerCacheName);
            try
            {
                using (ICache other = _fixture.Open(ServerCacheName))
                {
                    other.Insert("order:1", "of no reference type");
                    using (ICache front = CacheManager.GetCache(ServerCacheName,
                        new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", _fixture.Connections.Port) } }, ClientCacheName, null))
                    {
                        // The read is answered from the server, yet LocalKeys stays empty because
                        // a string is not a reference type.
                        Assert.Equal("of no reference type", front.Get<string>("order:1"));
                        Assert.Empty(LocalKeys(front));
                    }
                }
            }
            finally
            {
                CacheProvider.Provider.StopCache(ServerCacheName);
            }
        }

        [Fact]
        public void ClientCacheOpenedAtOnceLoadsTheItemsAlreadyOnTheServerEachTime()
        {
            // The startup load races the client cache's start: a few runs in a row catch a load that comes first.
            for (int run = 0; run < 20; run++)
            {
                // Each run starts a fresh service cache, inserts the item and opens the client
                // cache straight away. Twenty runs, each waiting up to 5 seconds, repeat that
                // race.
                CacheProvider.Provider.StartCache(_config, ServerCacheName);
                try
                {
                    using (ICache other = _fixture.Open(ServerCacheName))
                    {
                        other.Insert("ref:there", new RefProduct { Name = "there" });
                        using (ICache front = CacheManager.GetCache(ServerCacheName,
                            new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", _fixture.Connections.Port) } }, ClientCacheName, null))
                            Assert.True(SpinWait.SpinUntil(() => LocalKeys(front).Contains("ref:there"), TimeSpan.FromSeconds(5)), "run " + run);
                    }
                }
                finally
                {
                    CacheProvider.Provider.StopCache(ServerCacheName);
                }
            }
        }

        [Fact]
        public void ReadsServedByTheClientCacheKeepTheServersSlidingItemAlive()
        {
            CacheProvider.Provider.StartCache(_config, ServerCacheName);
            try
            {
                using (ICache other = _fixture.Open(ServerCacheName))
                {
                    using (ICache front = CacheManager.GetCache(ServerCacheName,
                        new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", _fixture.Connections.Port) } }, ClientCacheName, null))
                    {
                        // With a sliding expiration of 3 seconds, the item would expire on the
                        // server well within the 7-second loop below unless accesses reach it.
                        other.Insert("ref:slide", new CacheItem(new RefProduct { Name = "read" }) { Expiration = new Expiration(ExpirationType.Sliding, TimeSpan.FromSeconds(3)) });
                        // Until the client cache holds it, the other client's reads keep the item alive.
                        Assert.True(SpinWait.SpinUntil(() => other.Get<RefProduct>("ref:slide") != null && LocalKeys(front).Contains("ref:slide"), TimeSpan.FromSeconds(15)));
                        // For 7 seconds, more than twice the sliding window, only front reads,
                        // once every 250 ms, and other makes no reads.
                        DateTime until = DateTime.UtcNow.AddSeconds(7);
                        while (DateTime.UtcNow < until)
                        {
                            Assert.Equal("read", front.Get<RefProduct>("ref:slide")?.Name);
                            Thread.Sleep(250);
                        }
                        // This passes only if the reads served through front renewed the server
                        // item's sliding expiration.
                        Assert.Equal("read", other.Get<RefProduct>("ref:slide")?.Name);
                    }
                }
            }
            finally
            {
                CacheProvider.Provider.StopCache(ServerCacheName);
            }
        }
    }
}
