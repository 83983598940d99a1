/*
 * Builds a throwaway install folder in the temp directory with service, cache and RESP config
 * files, and points the process at it through NCACHE_INSTALL_DIR. It then starts one local cache
 * through CacheServer, a RESP listener for that cache on the loopback address, and HTTP health,
 * liveness and metrics endpoints. The constructor order matters: the files exist before
 * configuration loads, and the provider is set before the cache starts. Tests reach the cache
 * through Connect and the exposed ports. Dispose stops everything in reverse order and clears the
 * process-wide settings so they don't leak into later tests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.SocketServer.HealthCheck;
using Alachisoft.NCache.SocketServer.Http;
using Alachisoft.NCache.SocketServer.Http.Endpoints;
using Alachisoft.NCache.SocketServer.Resp;
using Xunit;

namespace Alachisoft.NCache.Tests.Resp
{
    /// <summary>The fixture sets the process's install folder and cache provider, so its tests run alone.</summary>
    [CollectionDefinition("RESP server", DisableParallelization = true)]
    public class RespServerCollection : ICollectionFixture<RespServerFixture>
    {
    }

    /// <summary>
    /// One local cache started the way the service starts it (CacheServer from config.ncconf,
    /// handed out by CacheProvider), its RESP listener from resp.ncconf on a free port, and the
    /// service HTTP endpoints.
    /// </summary>
    public sealed class RespServerFixture : IDisposable
    {
        public const string CacheName = "respCache";

        /// <summary>
        /// Each fixture gets its own folder named from a fresh GUID, so two runs don't share files.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ncache-resp-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both ports are fixed when the fixture is built: RespPort is written into resp.ncconf,
        /// and HttpPort goes into the service settings and into the HTTP server.
        /// </summary>
        public int RespPort { get; } = FreePort();
        public int HttpPort { get; } = FreePort();
        public CacheServer Server { get; } = new CacheServer();

        private readonly RespListener _listener;
        private readonly HealthMonitor _monitor;
        private readonly ServiceHttpServer _http;

        public RespServerFixture()
        {
            // The files must exist, and the variable must name their folder, before
            // ServiceConfiguration.Load runs.
            WriteInstall(Dir, CacheName, RespPort, HttpPort);
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", Dir);
            ServiceConfiguration.Load();

            // The provider is set to this server before the cache starts and is cleared again in
            // Dispose.
            CacheProvider.Provider = Server;
            Caching.Cache cache = Server.StartCache(Path.Combine(Dir, "config", "config.ncconf"), CacheName);

            int errorCode = 0;
            // The listener starts only after the cache is running; errorCode is passed by
            // reference for the call to fill in.
            _listener = RespListener.Start(CacheName, IPAddress.Loopback, null, ref errorCode);

            // Each report marks the host healthy only while the cache captured above is running,
            // so the health endpoint follows cache.IsRunning; the second argument is a one-second
            // TimeSpan.
            _monitor = new HealthMonitor(() => new HealthCheckReport
            {
                Healthy = cache.IsRunning,
                ObservedUtc = DateTime.UtcNow,
                CacheHosts = { new CacheHostHealth { CacheId = CacheName, ProcessRunning = true, ManagementPortHealthy = true, CacheRunning = cache.IsRunning } }
            }, TimeSpan.FromSeconds(1));
            _monitor.Start();
            // Register returns the server, so all three endpoints are chained on before Start.
            _http = new ServiceHttpServer(HttpPort)
                .Register(new HealthCheckEndpoint(_monitor, true))
                .Register(new LivenessEndpoint())
                .Register(new PrometheusMetricsEndpoint());
            _http.Start();
        }

        /// <summary>
        /// Each call opens a new connection to the RESP port, and the caller disposes it.
        /// </summary>
        internal RespClient Connect()
        {
            return new RespClient(RespPort);
        }

        /// <summary>An install folder with one auto-started local cache, its RESP entry and the service settings.</summary>
        public static void WriteInstall(string dir, string cacheName, int respPort, int httpPort)
        {
            Directory.CreateDirectory(Path.Combine(dir, "bin", "service"));
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "bin", "service", "Alachisoft.NCache.Daemon.dll.config"),
                "<configuration><appSettings>" +
                "<add key=\"NCacheServer.EnableRespServer\" value=\"true\"/>" +
                "<add key=\"NCacheServer.ServiceHttpPort\" value=\"" + httpPort + "\"/>" +
                "</appSettings></configuration>");
            File.WriteAllText(Path.Combine(dir, "config", "config.ncconf"),
                "<configuration><cache-config cache-name=\"" + cacheName + "\">" +
                "<cache-settings inproc=\"False\" auto-start=\"True\"><logging enabled=\"False\"/><cleanup interval=\"1\"/>" +
                "<storage type=\"heap\" cache-size=\"64\"/><cache-topology topology=\"local-cache\"/></cache-settings>" +
                "</cache-config></configuration>");
            File.WriteAllText(Path.Combine(dir, "config", "resp.ncconf"),
                "<configuration><resp-servers><resp-server cache-id=\"" + cacheName + "\" enabled=\"true\" port=\"" + respPort +
                "\" bind-ip=\"127.0.0.1\"/></resp-servers></configuration>");
        }

        /// <summary>A free port that no other test is handed (see <see cref="Cluster.PartitionOfReplicasTests.FreePortPair"/>).</summary>
        public static int FreePort() => Cluster.PartitionOfReplicasTests.FreePortPair();

        /// <summary>
        /// Stops the pieces in reverse order of their start: HTTP first, then the monitor, the
        /// listener and finally the caches.
        /// </summary>
        public void Dispose()
        {
            _http.Stop();
            _monitor.Stop();
            // The null check lets Dispose go on if no listener was created.
            _listener?.Stop();
            Server.StopAllCaches();
            // The provider and the install variable are process-wide, so both are reset for
            // whatever runs next.
            CacheProvider.Provider = null;
            Environment.SetEnvironmentVariable("NCACHE_INSTALL_DIR", null);
            // Deleting the temp folder is best effort; an IOException, for example from a file
            // still held open, is ignored.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
