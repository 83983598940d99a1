/*
 * Drives the shared fixture's cache through real RESP connections and checks the replies for
 * strings, counters, hashes, lists, sets, streams, pub/sub, handshake and keyspace commands. It
 * also checks how those commands move the cache's hit and miss statistics. Every test makes its
 * keys unique with Key, because all tests in the collection share one cache. The last group
 * exercises the service HTTP endpoints, including a separate HTTP server built from a failing
 * monitor and a cache-less one.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.SocketServer.HealthCheck;
using Alachisoft.NCache.SocketServer.Http;
using Alachisoft.NCache.SocketServer.Http.Endpoints;
using Xunit;

namespace Alachisoft.NCache.Tests.Resp
{
    /// <summary>
    /// Joining the collection hands the test the one shared fixture and keeps it from running
    /// beside other tests that change process-wide settings.
    /// </summary>
    [Collection("RESP server")]
    public class RespServerTests
    {
        private readonly RespServerFixture _server;

        public RespServerTests(RespServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Appends a fresh GUID so keys from separate tests and repeated runs don't collide in the
        /// shared cache; for example Key("str") gives "str:" followed by 32 hex digits.
        /// </summary>
        private static string Key(string name)
        {
            return name + ":" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void StringsExpireAndHonourSetConditions()
        {
            string key = Key("str"), other = Key("str");
            using (RespClient c = _server.Connect())
            {
                // EX 1 gives the key one second to live, which TTL reports as 1 right after the
                // SET.
                Assert.Equal("+OK", c.Call("SET", key, "v1", "EX", "1"));
                Assert.Equal("v1", c.Call("GET", key));
                Assert.Equal(1L, c.Call("TTL", key));
                Assert.Equal("+OK", c.Call("SET", other, "a", "NX"));
                // NX on an existing key is refused with a null reply and leaves "a" in place, as
                // GETSET then shows.
                Assert.Null(c.Call("SET", other, "b", "NX"));
                Assert.Equal("a", c.Call("GETSET", other, "b"));
                // A key set without EX has no expiry, which TTL reports as -1.
                Assert.Equal(-1L, c.Call("TTL", other));
                Assert.Equal("-ERR invalid expire time in 'set' command", c.Call("SET", other, "c", "EX", "0"));
                // Waiting 2.5 s outlasts the 1 s expiry with margin; afterwards the key is gone,
                // and TTL reports -2 for a missing key.
                Thread.Sleep(2500);
                Assert.Null(c.Call("GET", key));
                Assert.Equal(-2L, c.Call("TTL", key));
            }
        }

        [Fact]
        public void SetXXReplacesAList()
        {
            string key = Key("setxx");
            using (RespClient c = _server.Connect())
            {
                // The key holds a list, so XX finds it existing and SET replaces it with a string.
                Assert.Equal(1L, c.Call("RPUSH", key, "a"));
                Assert.Equal("+OK", c.Call("SET", key, "v", "XX"));
                Assert.Equal("v", c.Call("GET", key));
            }
        }

        [Fact]
        public void XAddAfterAHigherIdGeneratesTheNextId()
        {
            string st = Key("stream");
            using (RespClient c = _server.Connect())
            {
                // The milliseconds part lies far beyond the current clock. "*" therefore keeps
                // 99999999999999 as the milliseconds part and raises the sequence from 5 to 6.
                Assert.Equal("99999999999999-5", c.Call("XADD", st, "99999999999999-5", "f", "a"));
                Assert.Equal("99999999999999-6", c.Call("XADD", st, "*", "f", "b"));
            }
        }

        [Fact]
        public void XReadGroupWithBlockWaitsForANewEntry()
        {
            string st = Key("stream");
            using (RespClient reader = _server.Connect())
            using (RespClient writer = _server.Connect())
            {
                // "$" with MKSTREAM creates the empty stream and a group that only sees entries
                // added later.
                Assert.Equal("+OK", reader.Call("XGROUP", "CREATE", st, "g", "$", "MKSTREAM"));
                // The writer adds its entry about 300 ms later, inside the reader's 5000 ms block,
                // so the read must wait and then return that entry.
                Task add = Task.Run(() => { Thread.Sleep(300); writer.Call("XADD", st, "1-1", "f", "v"); });
                object reply = reader.Call("XREADGROUP", "GROUP", "g", "c", "BLOCK", "5000", "STREAMS", st, ">");
                add.Wait();
                // The reply nests the stream name, then its entries, each an ID followed by its
                // field/value pairs.
                Assert.Equal(new object[] { new object[] { st, new object[] { new object[] { "1-1", new object[] { "f", "v" } } } } }, reply);
            }
        }

        [Fact]
        public void AppendsToNewKeysDoNotWaitForALock()
        {
            using (RespClient c = _server.Connect())
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Each iteration uses a new key, so APPEND creates it and returns the length 1;
                // four calls finishing under 2 s show that none of them stalls.
                for (int i = 0; i < 4; i++)
                    Assert.Equal(1L, c.Call("APPEND", Key("append"), "a"));
                Assert.True(watch.ElapsedMilliseconds < 2000, watch.ElapsedMilliseconds + " ms");
            }
        }

        [Fact]
        public void StringCommandsReadACounterAsItsNumber()
        {
            string key = Key("counter");
            using (RespClient c = _server.Connect())
            {
                // "10" is stored as text, yet INCR reads it as the number 10.
                c.Call("SET", key, "10");
                Assert.Equal(11L, c.Call("INCR", key));
                // GETSET returns the counter as the string "11" and stores "1", which INCR then
                // raises to 2.
                Assert.Equal("11", c.Call("GETSET", key, "1"));
                Assert.Equal(2L, c.Call("INCR", key));
                Assert.Equal("2", c.Call("GETDEL", key));
            }
        }

        [Fact]
        public void CopyAndRenameCarryACounter()
        {
            string key = Key("counter"), copy = Key("counter"), renamed = Key("counter");
            using (RespClient c = _server.Connect())
            {
                c.Call("SET", key, "5");
                c.Call("INCR", key);
                // The counter, raised from 5 to 6, is copied. Incrementing the copy to 7 leaves
                // the source at 6, which the renamed key still shows.
                Assert.Equal(1L, c.Call("COPY", key, copy));
                Assert.Equal(7L, c.Call("INCR", copy));
                Assert.Equal("+OK", c.Call("RENAME", key, renamed));
                Assert.Equal("6", c.Call("GET", renamed));
            }
        }

        [Fact]
        public void SetAndDelCountNoHitsOrMissesWhileGetDoes()
        {
            string key = Key("stats");
            // The same statistics object is read before and after the commands, so the test relies
            // on it showing live counts.
            Caching.Statistics.CacheStatistics stats = _server.Server.GetStatistics(RespServerFixture.CacheName);
            long hits = stats.HitCount, misses = stats.MissCount;
            using (RespClient c = _server.Connect())
            {
                Assert.Equal("+OK", c.Call("SET", key, "v"));
                Assert.Equal("+OK", c.Call("SET", key, "w"));
                // The second DEL finds nothing and returns 0; neither SET nor DEL changes the hit
                // or miss counts.
                Assert.Equal(1L, c.Call("DEL", key));
                Assert.Equal(0L, c.Call("DEL", key));
                Assert.Equal((hits, misses), (stats.HitCount, stats.MissCount));
                Assert.Null(c.Call("GET", key));
            }
            // Only the GET of the deleted key moves a counter: one miss.
            Assert.Equal((hits, misses + 1), (stats.HitCount, stats.MissCount));
        }

        [Fact]
        public void WritesToDataTypesCountNoHitsAndAGetOfACounterCountsOne()
        {
            string text = Key("stats"), counter = Key("stats"), hash = Key("stats"), list = Key("stats"), set = Key("stats");
            Caching.Statistics.CacheStatistics stats = _server.Server.GetStatistics(RespServerFixture.CacheName);
            long hits = stats.HitCount, misses = stats.MissCount;
            using (RespClient c = _server.Connect())
            {
                // Two rounds of five writes, each creating or updating a different data type.
                for (int i = 0; i < 2; i++)
                {
                    c.Call("APPEND", text, "a");
                    c.Call("INCR", counter);
                    c.Call("HSET", hash, "f" + i, "v");
                    c.Call("RPUSH", list, "x");
                    c.Call("SADD", set, "x" + i);
                }
                Assert.Equal((hits, misses), (stats.HitCount, stats.MissCount));
                Assert.Equal("2", c.Call("GET", counter));
            }
            // The GET of the counter, now 2, is the only read and adds exactly one hit.
            Assert.Equal((hits + 1, misses), (stats.HitCount, stats.MissCount));
        }

        [Fact]
        public void KeyspaceCommandsWorkAndWholeKeyspaceScansAreRefused()
        {
            string a = Key("ks"), b = Key("ks"), h = Key("ks");
            using (RespClient c = _server.Connect())
            {
                c.Call("SET", a, "1");
                c.Call("HSET", h, "f1", "x", "f2", "y");
                // Only a exists, so EXISTS counts 1.
                Assert.Equal(1L, c.Call("EXISTS", a, b));
                Assert.Equal("+string", c.Call("TYPE", a));
                Assert.Equal("+hash", c.Call("TYPE", h));
                Assert.Equal("+none", c.Call("TYPE", b));
                Assert.Equal("+OK", c.Call("RENAME", a, b));
                Assert.Equal("1", c.Call("GET", b));
                // After the RENAME only b exists, so deleting both keys counts 1.
                Assert.Equal(1L, c.Call("DEL", a, b));

                // Cursor "0" in the reply means the whole hash came back in one page: two fields
                // as four field/value entries.
                object[] scan = (object[])c.Call("HSCAN", h, "0");
                Assert.Equal("0", scan[0]);
                Assert.Equal(4, ((object[])scan[1]).Length);
                // Commands that walk the whole keyspace are refused with an unsupported-command
                // error.
                Assert.StartsWith("-ERR unsupported command 'KEYS'", (string)c.Call("KEYS", "*"));
                Assert.StartsWith("-ERR unsupported command 'SCAN'", (string)c.Call("SCAN", "0"));
            }
        }

        [Fact]
        public void HashFieldsAreSetReadCountedAndDeleted()
        {
            string h = Key("hash");
            using (RespClient c = _server.Connect())
            {
                // HSET returns only the newly added fields: 2 at first, then 0 when age is
                // overwritten.
                Assert.Equal(2L, c.Call("HSET", h, "name", "ann", "age", "41"));
                Assert.Equal(0L, c.Call("HSET", h, "age", "42"));
                Assert.Equal("42", c.Call("HGET", h, "age"));
                // HINCRBY works on the stored text "42", giving 43.
                Assert.Equal(43L, c.Call("HINCRBY", h, "age", "1"));
                Assert.Equal(4, ((object[])c.Call("HGETALL", h)).Length);
                // Only existing fields are counted, so "missing" adds nothing.
                Assert.Equal(1L, c.Call("HDEL", h, "name", "missing"));
                Assert.Equal(1L, c.Call("HLEN", h));
                Assert.Null(c.Call("HGET", h, "name"));
            }
        }

        [Fact]
        public void ListsPushPopAndRangeFromBothEnds()
        {
            string l = Key("list");
            using (RespClient c = _server.Connect())
            {
                // LPUSH puts z before a, giving z a b c. Popping both ends leaves a b, where index
                // -1 is b.
                Assert.Equal(3L, c.Call("RPUSH", l, "a", "b", "c"));
                Assert.Equal(4L, c.Call("LPUSH", l, "z"));
                Assert.Equal(new object[] { "z", "a", "b", "c" }, c.Call("LRANGE", l, "0", "-1"));
                Assert.Equal("z", c.Call("LPOP", l));
                Assert.Equal("c", c.Call("RPOP", l));
                Assert.Equal("b", c.Call("LINDEX", l, "-1"));
                Assert.Equal(2L, c.Call("LLEN", l));
                // LPUSHX only pushes onto an existing list, so a fresh key gets 0.
                Assert.Equal(0L, c.Call("LPUSHX", Key("list"), "x"));
            }
        }

        [Fact]
        public void SetsKeepDistinctMembers()
        {
            string s = Key("set");
            using (RespClient c = _server.Connect())
            {
                // The repeated b is added once, so SADD reports 2; SREM likewise counts only a.
                Assert.Equal(2L, c.Call("SADD", s, "a", "b", "b"));
                Assert.Equal(1L, c.Call("SISMEMBER", s, "a"));
                Assert.Equal(0L, c.Call("SISMEMBER", s, "x"));
                Assert.Equal(1L, c.Call("SREM", s, "a", "x"));
                Assert.Equal(1L, c.Call("SCARD", s));
                Assert.Equal(new object[] { "b" }, c.Call("SMEMBERS", s));
            }
        }

        [Fact]
        public void CountersCountAndRefuseNonIntegers()
        {
            string n = Key("ctr"), text = Key("ctr");
            using (RespClient c = _server.Connect())
            {
                // The counts run 1, then 1 + 10 = 11, then 11 - 3 = 8, and GET returns the number
                // as text.
                Assert.Equal(1L, c.Call("INCR", n));
                Assert.Equal(11L, c.Call("INCRBY", n, "10"));
                Assert.Equal(8L, c.Call("DECRBY", n, "3"));
                Assert.Equal("8", c.Call("GET", n));
                c.Call("SET", text, "abc");
                // A non-numeric stored value and a non-numeric increment both give the same error.
                Assert.Equal("-ERR value is not an integer or out of range", c.Call("INCR", text));
                Assert.Equal("-ERR value is not an integer or out of range", c.Call("INCRBY", n, "x"));
            }
        }

        [Fact]
        public void WrongTypeIsRefused()
        {
            string k = Key("wt");
            using (RespClient c = _server.Connect())
            {
                c.Call("SET", k, "v");
                // A string key is refused by list and hash commands alike.
                Assert.StartsWith("-WRONGTYPE", (string)c.Call("LPUSH", k, "x"));
                Assert.StartsWith("-WRONGTYPE", (string)c.Call("HGET", k, "f"));
            }
        }

        [Fact]
        public void PublishReachesASubscriberOnAnotherConnection()
        {
            string channel = Key("chan");
            using (RespClient subscriber = _server.Connect())
            using (RespClient publisher = _server.Connect())
            {
                // The reply confirms the channel and that this connection now holds 1
                // subscription.
                Assert.Equal(new object[] { "subscribe", channel, 1L }, subscriber.Call("SUBSCRIBE", channel));
                // PUBLISH returns the number of receivers, 1 here; the message reaches the
                // subscriber as a push that Read picks up without sending anything.
                Assert.Equal(1L, publisher.Call("PUBLISH", channel, "hello"));
                Assert.Equal(new object[] { "message", channel, "hello" }, subscriber.Read());

                // In subscribe mode, ordinary commands such as GET are refused.
                Assert.StartsWith("-ERR Can't execute 'get'", (string)subscriber.Call("GET", "x"));
                Assert.Equal(new object[] { "unsubscribe", channel, 0L }, subscriber.Call("UNSUBSCRIBE", channel));
                // UNSUBSCRIBE drops the count to 0, so nobody receives and PUBLISH returns 0.
                Assert.Equal(0L, publisher.Call("PUBLISH", channel, "nobody"));
            }
        }

        [Fact]
        public void StreamsAddRangeAndRefuseOlderIds()
        {
            string st = Key("stream");
            using (RespClient c = _server.Connect())
            {
                Assert.Equal("5-1", c.Call("XADD", st, "5-1", "f", "a"));
                Assert.Equal("5-2", c.Call("XADD", st, "5-2", "f", "b"));
                // Repeating 5-2 is refused because IDs must grow, and the stream keeps its two
                // entries.
                Assert.StartsWith("-ERR The ID specified in XADD is equal or smaller", (string)c.Call("XADD", st, "5-2", "f", "c"));
                Assert.Equal(2L, c.Call("XLEN", st));
                // "-" and "+" span the whole stream, in ID order.
                object[] range = (object[])c.Call("XRANGE", st, "-", "+");
                Assert.Equal(new object[] { "5-1", new object[] { "f", "a" } }, range[0]);
                Assert.Equal(new object[] { "5-2", new object[] { "f", "b" } }, range[1]);
            }
        }

        [Fact]
        public void UnknownAndUnsupportedCommandsAreAnsweredWithErrors()
        {
            using (RespClient c = _server.Connect())
            {
                // An unknown command echoes its name and first argument; a known but unsupported
                // one gets a different error.
                Assert.Equal("-ERR unknown command 'FOO', with args beginning with: 'bar'", c.Call("FOO", "bar"));
                Assert.StartsWith("-ERR unsupported command 'ZADD'", (string)c.Call("ZADD", "z", "1", "m"));
                // PING after the errors shows the connection is still usable.
                Assert.Equal("+PONG", c.Call("PING"));
            }
        }

        [Fact]
        public void HandshakeCommandsFollowRedis()
        {
            using (RespClient c = _server.Connect())
            {
                // The HELLO reply is a flat list of name/value pairs, so "proto" sits at index 4
                // and its value 2 at index 5. SETNAME in the same call names the connection.
                object[] hello = (object[])c.Call("HELLO", "2", "SETNAME", "tester");
                Assert.Equal("proto", hello[4]);
                Assert.Equal(2L, hello[5]);
                Assert.Equal("tester", c.Call("CLIENT", "GETNAME"));
                // Only protocol 2 is accepted.
                Assert.Equal("-NOPROTO unsupported protocol version", c.Call("HELLO", "3"));
                Assert.Equal("-ERR Client names cannot contain spaces, newlines or special characters.", c.Call("CLIENT", "SETNAME", "a b"));
                Assert.Equal("+OK", c.Call("SELECT", "0"));
                // Only database 0 exists.
                Assert.Equal("-ERR DB index is out of range", c.Call("SELECT", "1"));
                // "po*" is a pattern that matches the port setting, reported as the fixture's RESP
                // port in text.
                Assert.Equal(new object[] { "port", _server.RespPort.ToString() }, c.Call("CONFIG", "GET", "po*"));
                Assert.Contains("name=tester", (string)c.Call("CLIENT", "INFO"));
                Assert.Equal("-ERR Client sent AUTH, but no password is set. Did you mean AUTH <username> <password>?", c.Call("AUTH", "pw"));

                // Send does not read a reply. With replies off, SET produces none, so the next
                // reply read is the +OK of CLIENT REPLY ON; a stray SET reply would turn up there
                // instead.
                c.Send("CLIENT", "REPLY", "OFF");
                c.Send("SET", "quiet", "1");
                Assert.Equal("+OK", c.Call("CLIENT", "REPLY", "ON"));
                // QUIT answers +OK, and then the server closes the connection.
                Assert.Equal("+OK", c.Call("QUIT"));
                Assert.True(c.IsClosedByServer());
            }
        }

        [Fact]
        public void ConfigGetAnswersForTheCachesOwnListenerWhileAnotherCachesListenerRuns()
        {
            // Adds a second resp-server entry, for another cache on its own free port. The
            // original text is restored in finally so later tests see the fixture's file
            // unchanged.
            string respConfig = System.IO.Path.Combine(_server.Dir, "config", "resp.ncconf");
            string original = System.IO.File.ReadAllText(respConfig);
            System.IO.File.WriteAllText(respConfig, original.Replace("</resp-servers>", "<resp-server cache-id=\"respOtherCache\" enabled=\"true\" port=\"" +
                RespServerFixture.FreePort() + "\" bind-ip=\"127.0.0.1\"/></resp-servers>"));
            int errorCode = 0;
            // With two listeners running, CONFIG GET on the fixture's connection must still report
            // the fixture's port and not the other one.
            SocketServer.Resp.RespListener other = SocketServer.Resp.RespListener.Start("respOtherCache", IPAddress.Loopback, null, ref errorCode);
            try
            {
                using (RespClient c = _server.Connect())
                    Assert.Equal(new object[] { "port", _server.RespPort.ToString() }, c.Call("CONFIG", "GET", "port"));
            }
            finally
            {
                other.Stop();
                System.IO.File.WriteAllText(respConfig, original);
            }
        }

        [Fact]
        public async Task HttpEndpointsAnswer()
        {
            using (HttpClient http = new HttpClient())
            {
                string url = "http://127.0.0.1:" + _server.HttpPort;
                HttpResponseMessage health = await http.GetAsync(url + "/health");
                // The monitor builds its reports on its own schedule, so /health is polled up to
                // 50 times, 100 ms apart, until it turns OK.
                for (int i = 0; i < 50 && health.StatusCode != HttpStatusCode.OK; i++)
                {
                    await Task.Delay(100);
                    health = await http.GetAsync(url + "/health");
                }
                Assert.Equal(HttpStatusCode.OK, health.StatusCode);
                // The health body names the cache from the fixture's report.
                Assert.Contains(RespServerFixture.CacheName, await health.Content.ReadAsStringAsync());

                HttpResponseMessage metrics = await http.GetAsync(url + "/metrics");
                Assert.Equal(HttpStatusCode.OK, metrics.StatusCode);
                Assert.StartsWith("text/plain", metrics.Content.Headers.ContentType.ToString());

                Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(url + "/livez")).StatusCode);
                // Paths that were never registered return 404.
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url + "/nowhere")).StatusCode);
            }
        }
    
        [Fact]
        public async Task HealthAndReadinessAreUnavailableWhileVerificationFailsOrNoCacheRuns()
        {
            int port = RespServerFixture.FreePort();
            // One monitor's probe always throws; the other reports healthy but lists no cache
            // hosts.
            using (HealthMonitor failing = new HealthMonitor(() => throw new InvalidOperationException("probe broke"), TimeSpan.FromSeconds(1)))
            using (HealthMonitor noCache = new HealthMonitor(() => new HealthCheckReport { Healthy = true, ObservedUtc = DateTime.UtcNow }, TimeSpan.FromSeconds(1)))
            using (ServiceHttpServer server = new ServiceHttpServer(port)
                .Register(new HealthCheckEndpoint(failing, false))
                .Register(new ReadinessEndpoint(noCache, true)))
            using (HttpClient http = new HttpClient())
            {
                failing.Start();
                noCache.Start();
                server.Start();
                string url = "http://127.0.0.1:" + port;
                string health = null, ready = null;
                // Every response must be 503 from the first request on; the loop only waits, up to
                // 50 rounds, for the bodies to show the reasons. ready is set together with
                // health, so it is never null where it is checked.
                for (int i = 0; i < 50 && (health == null || !health.Contains("probe broke") || !ready.Contains("no cache host")); i++)
                {
                    // There is no delay before the first round.
                    if (health != null) await Task.Delay(100);
                    HttpResponseMessage h = await http.GetAsync(url + "/health");
                    HttpResponseMessage r = await http.GetAsync(url + "/readyz");
                    Assert.Equal(HttpStatusCode.ServiceUnavailable, h.StatusCode);
                    Assert.Equal(HttpStatusCode.ServiceUnavailable, r.StatusCode);
                    health = await h.Content.ReadAsStringAsync();
                    ready = await r.Content.ReadAsStringAsync();
                }
                Assert.Contains("Health verification failed: probe broke", health);
                Assert.Contains("no cache host is running on this node", ready);
            }
        }

        [Fact]
        public void IncrByFloatOnACounterKeepsTheCounterOnOverflowAndItsExpiry()
        {
            string n = Key("ctr");
            using (RespClient c = _server.Connect())
            {
                Assert.Equal(1L, c.Call("INCR", n));
                // EXPIRE returns 1 because the key exists, and its TTL must survive the float
                // update below.
                Assert.Equal(1L, c.Call("EXPIRE", n, "100"));
                // An infinite increment is refused, and the counter keeps its value 1.
                Assert.Equal("-ERR increment would produce NaN or Infinity", c.Call("INCRBYFLOAT", n, "inf"));
                Assert.Equal("1", c.Call("GET", n));
                // 1 + 1.5 gives 2.5, and TTL afterwards is still between 1 and 100, so the expiry
                // was kept.
                Assert.Equal("2.5", c.Call("INCRBYFLOAT", n, "1.5"));
                Assert.InRange((long)c.Call("TTL", n), 1L, 100L);
            }
        }

        [Fact]
        public void SetRangeKeepsTheExpiry()
        {
            string k = Key("str");
            using (RespClient c = _server.Connect())
            {
                Assert.Equal("+OK", c.Call("SET", k, "hello", "EX", "100"));
                // Overwriting offset 0 with one byte keeps the length at 5 and turns hello into
                // Jello; the 100 s expiry stays.
                Assert.Equal(5L, c.Call("SETRANGE", k, "0", "J"));
                Assert.Equal("Jello", c.Call("GET", k));
                Assert.InRange((long)c.Call("TTL", k), 1L, 100L);
            }
        }

        [Fact]
        public void RenamingAStringOntoAStreamLeavesNoStreamBehind()
        {
            string s = Key("str"), st = Key("stream");
            using (RespClient c = _server.Connect())
            {
                c.Call("SET", s, "v");
                Assert.Equal("1-1", c.Call("XADD", st, "1-1", "f", "a"));
                // RENAME replaces the stream at st with the string.
                Assert.Equal("+OK", c.Call("RENAME", s, st));
                Assert.Equal("v", c.Call("GETDEL", st));
                // RPUSH returns 1 and TYPE says list, so after GETDEL nothing of the old stream
                // remained under st.
                Assert.Equal(1L, c.Call("RPUSH", st, "x"));
                Assert.Equal("+list", c.Call("TYPE", st));
            }
        }
    }
}
