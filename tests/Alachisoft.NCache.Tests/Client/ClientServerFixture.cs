/*
 * Brings up one cache the way the service runs it, for the tests in the "Client API" collection.
 * The constructor writes an install folder under a fresh temp directory and points
 * NCACHE_INSTALL_DIR at it. It then loads the service configuration, makes a CacheServer the
 * process's cache provider and starts the cache from that folder's config.ncconf. Last, it starts
 * a RESP listener and the client connection listener on loopback. Open connects a client to the
 * connection listener's port and Resp connects to the RESP port. Dispose undoes these steps in
 * reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.SocketServer.Resp;
using Alachisoft.NCache.Tests.Resp;
using Xunit;

namespace Alachisoft.NCache.Tests.Client
{
    /// <summary>The fixture sets the process's install folder and cache provider, so its tests run alone.</summary>
    [CollectionDefinition("Client API", DisableParallelization = true)]
    public class ClientApiCollection : ICollectionFixture<ClientServerFixture>
    {
    }

    /// <summary>
    /// One local cache as the service runs it: started by CacheServer from config.ncconf, with its
    /// RESP listener and the client listener (ConnectionManager) on free loopback ports.
    /// </summary>
    public sealed class ClientServerFixture : IDisposable
    {
        public const string CacheName = "clientCache";

        /// <summary>
        /// A GUID makes the folder unique to each fixture instance, and Dispose deletes it.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ncache-client-" + Guid.NewGuid().ToString("N"));
        public int RespPort { get; } = RespServerFixture.FreePort();
        public ConnectionManager Connections { get; } = new ConnectionManager();

        private readonly CacheServer _server = new CacheServer();
        private readonly RespListener _respListener;

        public ClientServerFixture()
        {
            // The install folder is written first because StartCache below reads config.ncconf
            // from inside it.
            RespServerFixture.WriteInstall(Dir, CacheName, RespPort, RespServerFixture.FreePort());
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", Dir);
            ServiceConfiguration.Load();

            // Other test classes start and stop their own caches through CacheProvider.Provider,
            // so it points at this server for the fixture's whole lifetime.
            CacheProvider.Provider = _server;
            _server.StartCache(Path.Combine(Dir, "config", "config.ncconf"), CacheName);
            int errorCode = 0;
            // errorCode is a required ref argument, and its value after the call is not checked
            // here.
            _respListener = RespListener.Start(CacheName, IPAddress.Loopback, null, ref errorCode);
            // Port 0 lets the system choose a free port, and Open reads the chosen port back from
            // Connections.Port.
            Connections.Start(IPAddress.Loopback, 0);
        }

        public ICache Open(string cacheName = CacheName)
        {
            return CacheManager.GetCache(cacheName, new CacheConnectionOptions
            {
                ServerList = new List<ServerInfo> { new ServerInfo("127.0.0.1", Connections.Port) }
            });
        }

        internal RespClient Resp()
        {
            return new RespClient(RespPort);
        }

        public void Dispose()
        {
            Connections.Stop();
            _respListener?.Stop();
            _server.StopAllCaches();
            CacheProvider.Provider = null;
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", null);
            // An IOException, for example from a file still held open, is swallowed so that
            // teardown can finish.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
