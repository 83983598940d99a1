/*
 * Checks the NCache client API against the cache that ClientServerFixture serves, and checks it
 * against RESP commands on the same cache to show that both reach one store. The fixture is shared
 * by the "Client API" collection, so every test opens and disposes its own handles and uses keys
 * of its own. Callback tests use two handles so that the change comes from a different client than
 * the one watching. The second class uses the management fixture's cache. It swaps the socket
 * server's cache provider for the length of its test and starts a listener on the configured port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Client.DataTypes.Collections;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Tests.Resp;
using Xunit;

namespace Alachisoft.NCache.Tests.Client
{
    /// <summary>
    /// Tests in one xUnit collection share its fixture instance and do not run in parallel with
    /// each other.
    /// </summary>
    [Collection("Client API")]
    public class ClientApiTests
    {
        private readonly ClientServerFixture _fixture;

        public ClientApiTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ClientAddsGetsUpdatesAndRemovesItems()
        {
            using (ICache cache = _fixture.Open())
            {
                // The count is taken first because other tests leave items in the shared cache;
                // only the difference of one is checked.
                long before = cache.Count;
                cache.Add("item:1", "first");
                Assert.Equal("first", cache.Get<string>("item:1"));
                Assert.True(cache.Contains("item:1"));
                Assert.Equal(before + 1, cache.Count);

                // A second Add of an existing key throws, with the error code 80002, while Insert
                // below replaces the value, here with a byte array.
                OperationFailedException taken = Assert.Throws<OperationFailedException>(() => cache.Add("item:1", "again"));
                Assert.Equal(80002, taken.ErrorCode);

                cache.Insert("item:1", new CacheItem(new byte[] { 1, 2, 3 }));
                Assert.Equal(new byte[] { 1, 2, 3 }, cache.Get<byte[]>("item:1"));

                // Get of a removed key returns null instead of throwing.
                cache.Remove("item:1");
                Assert.Null(cache.Get<string>("item:1"));
                Assert.False(cache.Contains("item:1"));
            }
        }

        [Fact]
        public void ItemsOfTheClientAndOfRespClientsAreTheSame()
        {
            using (ICache cache = _fixture.Open())
            using (RespClient resp = _fixture.Resp())
            {
                cache.Insert("shared:a", "from the client");
                Assert.Equal("from the client", resp.Call("GET", "shared:a"));

                // RespClient returns a simple-string reply with its leading plus sign, as "+OK".
                Assert.Equal("+OK", resp.Call("SET", "shared:b", "from redis"));
                Assert.Equal("from redis", cache.Get<string>("shared:b"));
                // An item set over RESP is stored as bytes: GetCacheItem's value is a byte array,
                // while Get<string> converts it to the string.
                Assert.Equal("from redis", cache.GetCacheItem("shared:b").Value is byte[] bytes ? System.Text.Encoding.UTF8.GetString(bytes) : null);
            }
        }

        [Fact]
        public void ItemAndEnumeratorGiveTheStoredStringNotItsBytes()
        {
            using (ICache cache = _fixture.Open())
            {
                cache.Insert("user:2", "bob-v2");
                // For a string inserted by the client, GetCacheItem gives the string itself, not
                // its bytes.
                Assert.Equal("bob-v2", cache.GetCacheItem("user:2").Value);

                // The enumerator walks every item in the shared cache in no set order, so the loop
                // looks for the one key.
                System.Collections.IDictionaryEnumerator items = (System.Collections.IDictionaryEnumerator)cache.GetEnumerator();
                object seen = null;
                while (items.MoveNext())
                    if ((string)items.Key == "user:2") seen = items.Value;
                Assert.Equal("bob-v2", seen);
            }
        }

        [Fact]
        public void ObjectsRoundTripInTheCompactFormat()
        {
            using (ICache cache = _fixture.Open())
            {
                cache.Insert("number", 42L);
                Assert.Equal(42L, cache.Get<long>("number"));
            }
        }

        [Fact]
        public void ListOfTheClientIsTheListRespClientsSee()
        {
            using (ICache cache = _fixture.Open())
            using (RespClient resp = _fixture.Resp())
            {
                // Insert at index 1 puts "b" between "a" and "c", so LRANGE 0 -1 sees a, b, c.
                IDistributedList<string> list = cache.DataTypeManager.CreateList<string>("list:1");
                list.Add("a");
                list.Add("c");
                list.Insert(1, "b");
                Assert.Equal(new object[] { "a", "b", "c" }, resp.Call("LRANGE", "list:1", "0", "-1"));

                // RPUSH replies with the new length, 4, and the list reopened by GetList sees the
                // pushed item.
                Assert.Equal(4L, resp.Call("RPUSH", "list:1", "d"));
                IDistributedList<string> opened = cache.DataTypeManager.GetList<string>("list:1");
                Assert.Equal(new[] { "a", "b", "c", "d" }, opened.ToArray());
                Assert.Equal(2, opened.IndexOf("c"));
                Assert.Equal(-1, opened.IndexOf("z"));

                // RemoveAt(0) drops "a" and Remove("c") drops "c", so "b" and "d" remain, while
                // removing an absent "z" returns false.
                opened.RemoveAt(0);
                Assert.True(opened.Remove("c"));
                Assert.False(opened.Remove("z"));
                Assert.Equal(new object[] { "b", "d" }, resp.Call("LRANGE", "list:1", "0", "-1"));
                Assert.Equal(2, opened.Count);

                opened.Clear();
                Assert.Equal(0, opened.Count);
                // GetList of a key that has no list returns null.
                Assert.Null(cache.DataTypeManager.GetList<string>("list:none"));
            }
        }

        [Fact]
        public void CounterOfRespClientsComesBackFromItsItemWithItsValue()
        {
            using (ICache cache = _fixture.Open())
            using (RespClient resp = _fixture.Resp())
            {
                // INCR makes the counter 1 and INCRBY adds 41, so the value is 42.
                resp.Call("INCR", "counter:1");
                resp.Call("INCRBY", "counter:1", "41");

                // As Export-CacheData reads a counter.
                Alachisoft.NCache.Client.DataTypes.Counter.ICounter counter = (Alachisoft.NCache.Client.DataTypes.Counter.ICounter)cache.GetCacheItem("counter:1").GetValue<object>();
                // The item of a RESP counter reads as an ICounter whose Value is that total.
                Assert.Equal(42L, counter.Value);
            }
        }

        [Fact]
        public void CounterOfRespClientsIsReadAsTheTypeAskedFor()
        {
            using (ICache cache = _fixture.Open())
            using (RespClient resp = _fixture.Resp())
            {
                // INCRBY on a new key gives 42, and the same item reads as the long 42 or the
                // string "42".
                resp.Call("INCRBY", "counter:get", "42");

                Assert.Equal(42L, cache.Get<long>("counter:get"));
                Assert.Equal("42", cache.Get<string>("counter:get"));
            }
        }

        [Fact]
        public void DictionaryOfTheClientIsTheHashRespClientsSee()
        {
            using (ICache cache = _fixture.Open())
            using (RespClient resp = _fixture.Resp())
            {
                IDistributedDictionary<string, string> dictionary = cache.DataTypeManager.CreateDictionary<string, string>("hash:1");
                dictionary["name"] = "cache";
                dictionary.Add("kind", "memory");
                Assert.Equal("cache", resp.Call("HGET", "hash:1", "name"));
                // Add of a field that already exists throws, unlike the indexer assignment above.
                Assert.Throws<OperationFailedException>(() => dictionary.Add("kind", "disk"));

                // A field set with HSET is visible through the indexer, making three fields.
                resp.Call("HSET", "hash:1", "port", "9800");
                Assert.Equal("9800", dictionary["port"]);
                Assert.Equal(3, dictionary.Count);
                // The dictionary gives its keys in no set order, so they are sorted before
                // comparing.
                Assert.Equal(new[] { "kind", "name", "port" }, dictionary.Select(pair => pair.Key).OrderBy(key => key).ToArray());

                // The first Remove returns true and the second false. A missing field then gives
                // false from TryGetValue, KeyNotFoundException from the indexer and 0 from
                // HEXISTS.
                Assert.True(dictionary.Remove("name"));
                Assert.False(dictionary.Remove("name"));
                string value;
                Assert.False(dictionary.TryGetValue("name", out value));
                Assert.Throws<KeyNotFoundException>(() => dictionary["name"]);
                Assert.Equal(0L, resp.Call("HEXISTS", "hash:1", "name"));
            }
        }

        [Fact]
        public void ObjectsInAListOrDictionaryComeBackAsTheObjects()
        {
            using (ICache cache = _fixture.Open())
            using (RespClient resp = _fixture.Resp())
            {
                IDistributedList<object> list = cache.DataTypeManager.CreateList<object>("list:objects");
                // The list mixes an object, a string, an int and bytes. A string pushed over RESP
                // comes back below as its UTF-8 bytes, not as a string.
                foreach (object value in new object[] { new RefProduct { Name = "tea" }, "text", 7, new byte[] { 1, 2 } }) list.Add(value);
                resp.Call("RPUSH", "list:objects", "from redis");
                object[] read = list.ToArray();
                Assert.Equal("tea", Assert.IsType<RefProduct>(read[0]).Name);
                Assert.Equal(new object[] { "text", 7, new byte[] { 1, 2 }, System.Text.Encoding.UTF8.GetBytes("from redis") }, read.Skip(1));

                IDistributedDictionary<string, object> dictionary = cache.DataTypeManager.CreateDictionary<string, object>("hash:objects");
                dictionary["product"] = new RefProduct { Name = "milk" };
                Assert.Equal("milk", Assert.IsType<RefProduct>(dictionary["product"]).Name);
                Assert.Equal("milk", Assert.IsType<RefProduct>(dictionary.Single().Value).Name);
            }
        }

        [Fact]
        public void ItemRemovedByAnotherClientRaisesTheRegisteredCallback()
        {
            using (ICache watcher = _fixture.Open())
            using (ICache other = _fixture.Open())
            {
                watcher.Insert("watched", "value");
                watcher.Insert("unwatched", "value");
                ManualResetEventSlim raised = new ManualResetEventSlim();
                List<string> keys = new List<string>();
                CacheEventArg arg = null;
                // Only ItemRemoved on "watched" is registered. The update of "watched" and the
                // removal of "unwatched" must raise nothing.
                watcher.MessagingService.RegisterCacheNotification("watched", (key, args) =>
                {
                    lock (keys) keys.Add(key);
                    arg = args;
                    raised.Set();
                }, EventType.ItemRemoved);

                other.Insert("watched", "updated");
                other.Remove("unwatched");
                other.Remove("watched");

                // The wait allows up to ten seconds for the event, and the extra 200 ms lets any
                // wrong extra event arrive before the list is checked for exactly one key.
                Assert.True(raised.Wait(TimeSpan.FromSeconds(10)));
                Thread.Sleep(200);
                lock (keys) Assert.Equal(new[] { "watched" }, keys);
                Assert.Equal(EventType.ItemRemoved, arg.EventType);
                Assert.Equal(ClientServerFixture.CacheName, arg.CacheName);
            }
        }

        [Fact]
        public void EachCallbackRegisteredForAKeyIsRaisedOnce()
        {
            using (ICache watcher = _fixture.Open())
            using (ICache other = _fixture.Open())
            {
                watcher.Insert("twice-watched", "value");
                List<string> raised = new List<string>();
                // first is registered twice, and the test expects it to be raised once, so two
                // entries in all, "first" and "second".
                CacheDataNotificationCallback first = (key, args) => { lock (raised) raised.Add("first"); };
                watcher.MessagingService.RegisterCacheNotification("twice-watched", first, EventType.ItemUpdated);
                watcher.MessagingService.RegisterCacheNotification("twice-watched", (key, args) => { lock (raised) raised.Add("second"); }, EventType.ItemUpdated);
                watcher.MessagingService.RegisterCacheNotification("twice-watched", first, EventType.ItemUpdated);

                other.Insert("twice-watched", "updated");

                // After the count reaches two, the 200 ms pause gives a third call time to show
                // up. Sorting removes the dependence on which callback ran first.
                Assert.True(SpinWait.SpinUntil(() => { lock (raised) return raised.Count == 2; }, TimeSpan.FromSeconds(10)));
                Thread.Sleep(200);
                lock (raised) Assert.Equal(new[] { "first", "second" }, raised.OrderBy(name => name));
            }
        }

        [Fact]
        public void CacheThatDoesNotRunOrServerThatDoesNotAnswerIsAnOperationFailure()
        {
            // Opening a cache the server does not run fails, and the message names that cache.
            OperationFailedException missing = Assert.Throws<OperationFailedException>(() => _fixture.Open("noSuchCache"));
            Assert.Contains("noSuchCache", missing.Message);

            // The port comes from FreePort and nothing is started on it here, so the connection
            // attempt finds no server.
            int closedPort = RespServerFixture.FreePort();
            OperationFailedException unreachable = Assert.Throws<OperationFailedException>(() => CacheManager.GetCache(ClientServerFixture.CacheName,
                new CacheConnectionOptions { ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", closedPort) } }));
            Assert.Contains("No server is available", unreachable.Message);
        }
    }
}

namespace Alachisoft.NCache.Tests.Client
{
    /// <summary>A client given no servers, on a machine whose install moved the client port (the management fixture's install).</summary>
    [Collection("Management service")]
    public class ClientDefaultServerTests
    {
        private readonly Management.ManagementServiceFixture _fixture;

        public ClientDefaultServerTests(Management.ManagementServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ClientWithoutServersReachesTheInstallsClientPort()
        {
            // The provider is saved so finally can restore it for other tests that use the socket
            // server.
            global::Alachisoft.NCache.Management.CacheServer previous = SocketServer.CacheProvider.Provider;
            SocketServer.CacheProvider.Provider = _fixture.Server;
            SocketServer.ConnectionManager clients = new SocketServer.ConnectionManager();
            // The listener runs on loopback at ServiceConfiguration.Port, which is where a client
            // given no server list connects in this test.
            clients.Start(System.Net.IPAddress.Loopback, global::Alachisoft.NCache.Common.Util.ServiceConfiguration.Port);
            try
            {
                using (ICache cache = CacheManager.GetCache(Management.ManagementServiceFixture.CacheName))
                {
                    cache.Insert("reached", "value");
                    Assert.Equal("value", cache.Get<string>("reached"));
                }
            }
            finally
            {
                // The listener is stopped before the provider is put back.
                clients.Stop();
                SocketServer.CacheProvider.Provider = previous;
            }
        }
    }
}
