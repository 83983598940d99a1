/*
 * Serves a persistent local cache over RESP: it writes an install with RespServerFixture, adds a
 * LiteDB data-persistence element to its config.ncconf, loads the service configuration and
 * installs a CacheServer as CacheProvider.Provider. The local function Serve starts the cache and
 * a RESP listener, sends the given commands, waits for the store write, reads key c, then stops
 * the listener and the cache. Serve is called twice: once to build the counter, and once with no
 * commands to read it back after the restart.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.SocketServer.Resp;
using Alachisoft.NCache.Tests.Resp;
using Xunit;

namespace Alachisoft.NCache.Tests.Persistence
{
    /// <summary>A persistent cache served over RESP the way the service serves it (CacheServer, RespListener of resp.ncconf).</summary>
    public partial class PersistentCacheTests
    {
        [Fact]
        public void CounterMadeOverResp_IsThereAfterTheCacheRestarts()
        {
            string install = Path.Combine(_root, "install");
            int port = RespServerFixture.FreePort();
            RespServerFixture.WriteInstall(install, "prcache", port, RespServerFixture.FreePort());
            string config = Path.Combine(install, "config", "config.ncconf");
            // The persistence element is inserted just before the closing cache-settings tag, with
            // a store created for "prcache".
            File.WriteAllText(config, File.ReadAllText(config).Replace("</cache-settings>",
                "<data-persistence store-name=\"store\"><provider-settings provider-type=\"LiteDB\" connection-string=\"" + CreateStore("prcache") +
                "\"/><operation-setting persistence-interval=\"100\"/></data-persistence></cache-settings>"));
            ServiceConfiguration.Load();
            CacheServer server = new CacheServer();
            CacheProvider.Provider = server;
            try
            {
                string Serve(params string[][] commands)
                {
                    server.StartCache(config, "prcache");
                    int errorCode = 0;
                    // errorCode is passed by reference; the test does not read it.
                    RespListener listener = RespListener.Start("prcache", IPAddress.Loopback, null, ref errorCode);
                    try
                    {
                        using RespClient client = new RespClient(port);
                        foreach (string[] command in commands) client.Call(command);
                        // The 1000 ms sleep exceeds the interval of 100, so the counter reaches
                        // the store before the stop.
                        Thread.Sleep(1000);
                        return (string)client.Call("GET", "c");
                    }
                    finally
                    {
                        listener.Stop();
                        server.StopCache("prcache");
                    }
                }

                // INCR gives 1, INCRBY 12 gives 13, and DECR gives 12, so GET answers "12".
                Assert.Equal("12", Serve(new[] { "INCR", "c" }, new[] { "INCRBY", "c", "12" }, new[] { "DECR", "c" }));
                // With no commands, "12" can only come from what the store loaded at start.
                Assert.Equal("12", Serve());
            }
            finally
            {
                // The provider is cleared even when an assertion fails.
                CacheProvider.Provider = null;
            }
        }
    }
}
