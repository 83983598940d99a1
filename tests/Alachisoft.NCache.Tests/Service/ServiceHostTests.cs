/*
 * Integration tests that set up caches through ServiceInstall, start the hosting service and drive
 * it from outside: RESP over TCP (plain and TLS), management RPC calls, the monitor server and the
 * HTTP health and metrics endpoints. Each test starts either an NCacheService or a ServiceHost
 * after ServiceConfiguration.Load, and stops it in a finally block before the install is disposed.
 * Health reports and counters come from timers, so the tests poll in bounded loops with short
 * delays rather than trusting a first read. The licence and billing tests call their monitors
 * directly and then check that caches stop and that management starts are refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Licensing.RegistryUtil;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.Tests.Common;
using Alachisoft.NCache.Hosting.Service;
using Alachisoft.NCache.Hosting.Service.Metering;
using Alachisoft.NCache.Hosting.Service.Metering.Billing;
using Alachisoft.NCache.Hosting.Service.Metering.Providers;
using Alachisoft.NCache.Hosting.Service.Metering.Testing;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Model.Management.RPC;
using Alachisoft.NCache.SocketServer;
using Xunit;

namespace Alachisoft.NCache.Tests.Service
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel, which matters here because they
    /// share process-wide state: ServiceConfiguration, CacheProvider.Provider, RegUtil and
    /// environment variables.
    /// </summary>
    [Collection("Service install")]
    public class ServiceHostTests
    {
        [Fact]
        public async Task ServiceServesItsCacheOverRespAndAnswersHealth()
        {
            // The port is chosen before the install so that the cache's RESP listener is set up on
            // it and the client below knows where to connect.
            int respPort = ServiceInstall.FreePort();
            // Each tuple gives a cache name, whether it is started with the service, and its RESP
            // port.
            using (ServiceInstall install = new ServiceInstall(("demoCache", true, respPort)))
            {
                NCacheService service = new NCacheService();
                await service.StartAsync(CancellationToken.None);
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, respPort);
                        NetworkStream stream = client.GetStream();
                        // The replies are raw RESP: "+PONG" is a simple string, and the GET reply
                        // is a bulk string whose header $5 is the byte length of "hello".
                        Assert.Equal("+PONG\r\n", ServiceInstall.Resp(stream, "PING"));
                        Assert.Equal("+OK\r\n", ServiceInstall.Resp(stream, "SET", "greeting", "hello"));
                        Assert.Equal("$5\r\nhello\r\n", ServiceInstall.Resp(stream, "GET", "greeting"));
                    }

                    // The health report comes from a timer's verification, so the first may not be in yet.
                    using (HttpClient http = new HttpClient())
                    {
                        HttpResponseMessage health = null;
                        // At most 50 requests with 100 ms between them, about five seconds; any
                        // status other than OK, such as a report not yet taken, keeps the loop
                        // going.
                        for (int i = 0; i < 50 && (health == null || health.StatusCode != HttpStatusCode.OK); i++)
                        {
                            // No delay before the first request, only between retries.
                            if (health != null) await Task.Delay(100);
                            health = await http.GetAsync("http://127.0.0.1:" + install.HttpPort + "/health");
                        }
                        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
                        string report = await health.Content.ReadAsStringAsync();
                        Assert.Contains("demoCache", report);
                        // The trailing comma pins the whole port number, so a port that merely
                        // begins with the same digits would not match.
                        Assert.Contains("\"managementPort\": " + ServiceConfiguration.ManagementPort + ",", report);
                    }
                }
                finally
                {
                    // The service is stopped before it is disposed, and both happen before the
                    // install's using block ends.
                    await service.StopAsync(CancellationToken.None);
                    service.Dispose();
                }
            }
        }

        /// <summary>
        /// A cache stopped over the management calls leaves the node healthy and is no longer
        /// listed; a cache started there later is listed and its counters are published.
        /// </summary>
        [Fact]
        public async Task HealthAndMetricsFollowCachesStoppedAndStartedLater()
        {
            // Only firstCache starts with the service; laterCache is started over the management
            // port below.
            using (ServiceInstall install = new ServiceInstall(("firstCache", true, ServiceInstall.FreePort()), ("laterCache", false, ServiceInstall.FreePort())))
            {
                // Here configuration is loaded explicitly, then a ServiceHost is built and
                // started, with no NCacheService around it.
                ServiceConfiguration.Load();
                ServiceHost host = new ServiceHost();
                host.Start();
                try
                {
                    // The same management calls a remote tool would make: stop the running cache,
                    // then start the one not marked for start, each on 127.0.0.1.
                    using (ICacheServer server = new NCacheRPCService("127.0.0.1").GetCacheServer(TimeSpan.FromSeconds(30)))
                    {
                        server.StopCache("firstCache", null, null, false, false);
                        server.StartCache("laterCache", "127.0.0.1", null, null, null);
                    }
                    using (HttpClient http = new HttpClient())
                    {
                        // The health report is taken every five seconds, the counters sent every second.
                        string url = "http://127.0.0.1:" + install.HttpPort;
                        HttpResponseMessage health = null;
                        string report = null, metrics = null;
                        // The && chain stops at the null check of health on the first pass, so
                        // report and metrics are never read while still null. 120 tries of 100 ms,
                        // about twelve seconds, cover two five-second health rounds.
                        for (int i = 0; i < 120 && !(health?.StatusCode == HttpStatusCode.OK && report.Contains("laterCache") && metrics.Contains("\"cacheName\": \"laterCache\"")); i++)
                        {
                            if (health != null) await Task.Delay(100);
                            health = await http.GetAsync(url + "/health");
                            report = await health.Content.ReadAsStringAsync();
                            metrics = await http.GetStringAsync(url + "/metrics/json");
                        }
                        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
                        Assert.Contains("\"cacheId\": \"laterCache\"", report);
                        // The stopped cache must be gone from the report entirely, not only from
                        // its cacheId entries.
                        Assert.DoesNotContain("firstCache", report);
                        Assert.Contains("\"cacheName\": \"laterCache\"", metrics);
                        // A node whose only cache was stopped must still count as ready.
                        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(url + "/readyz")).StatusCode);
                    }
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        [Fact]
        public void MonitorReadsTheRunningCacheFromTheService()
        {
            using (ServiceInstall install = new ServiceInstall(("demoCache", true, ServiceInstall.FreePort())))
            {
                ServiceConfiguration.Load();
                ServiceHost host = new ServiceHost();
                host.Start();
                // The monitor server is reached on its own port from the install, not over the
                // management port.
                RemoteMonitorServer remote = new RemoteMonitorServer("127.0.0.1", install.MonitorPort);
                try
                {
                    // The service is initialised first and the cache second; only one cache is
                    // installed, so its statistics are read at index 0.
                    remote.InitializeService(null);
                    remote.Initialize("demoCache");
                    Assert.Equal(CacheNodeStatus.Running, remote.GetCacheStatistics()[0].Status);
                }
                finally
                {
                    remote.Dispose();
                    host.Stop();
                }
            }
        }

        [Fact]
        public async Task PrometheusMetricsShowTheRunningCachesCount()
        {
            // The whole Prometheus line is matched, labels and value, so the count must be exactly
            // 2, one per SET made by the helper.
            await MetricsAfterTwoWrites("svcPromCache", "/metrics", "ncache_count{cache_id=\"svcPromCache\",config_id=\"svcPromCache\",server=\"127.0.0.1\",is_mirror=\"False\"} 2");
        }

        /// <summary>
        /// The socket server's counters of a cache, which the cache's OpenTelemetry collector reads
        /// through its renderer, follow its RESP and client API clients.
        /// </summary>
        [Fact]
        public void SocketServerCountersOfACacheFollowItsClients()
        {
            int respPort = ServiceInstall.FreePort();
            using (ServiceInstall install = new ServiceInstall(("countedCache", true, respPort)))
            {
                ServiceConfiguration.Load();
                ServiceHost host = new ServiceHost();
                host.Start();
                try
                {
                    // The renderer is taken from the cache's context inside this process, so
                    // counters are read directly rather than through an exporter.
                    Caching.CacheRenderer renderer = CacheServer.Instance.GetCacheInstanceIgnoreReplica("countedCache", null, null, false, false, false, null, false).Context.Render;
                    using (TcpClient resp = new TcpClient())
                    using (Alachisoft.NCache.Client.ICache client = Alachisoft.NCache.Client.CacheManager.GetCache("countedCache", new Alachisoft.NCache.Client.CacheConnectionOptions
                    {
                        ServerList = new System.Collections.Generic.List<Alachisoft.NCache.Client.ServerInfo> { new Alachisoft.NCache.Client.ServerInfo("127.0.0.1", ServiceConfiguration.Port) }
                    }))
                    {
                        resp.Connect(IPAddress.Loopback, respPort);
                        // The rates are of the last full second, and the listener counts a connection
                        // after it has begun serving it, so the writes go on until both show.
                        string[] rates = { "Requests/sec", "Responses/sec", "Client bytes received/sec", "Client bytes sent/sec" };
                        // Each pass writes once through each client and waits 100 ms, for at most
                        // 50 passes. The loop ends when all four rates are positive and exactly
                        // two clients are counted, one RESP and one client API.
                        for (int i = 0; i < 50 && (rates.Any(name => renderer.GetCounterValue(name) <= 0) || renderer.GetCounterValue("# Clients") != 2); i++)
                        {
                            // Keys change per pass (a0, a1, …) so every pass is a fresh write.
                            ServiceInstall.Resp(resp.GetStream(), "SET", "a" + i, "1");
                            client.Insert("b" + i, "2");
                            Thread.Sleep(100);
                        }

                        // The counter's name is the failure message, so a failure shows which rate
                        // stayed at zero.
                        Assert.All(rates, name => Assert.True(renderer.GetCounterValue(name) > 0, name));
                        // Two connected clients, one from each protocol; a count above 2 fails as
                        // well.
                        Assert.Equal(2, renderer.GetCounterValue("# Clients"));
                    }
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        [Fact]
        public async Task JsonMetricsShowTheRunningCachesCount()
        {
            // In the JSON form the count is a quoted string, and the cache is named by cacheName.
            string text = await MetricsAfterTwoWrites("jsonCache", "/metrics/json", "\"Count\": \"2\"");
            Assert.Contains("\"cacheName\": \"jsonCache\"", text);
        }

        /// <summary>Writes two keys over RESP, then reads the endpoint until the text shows what is awaited (the publisher sends every second).</summary>
        private static async Task<string> MetricsAfterTwoWrites(string cacheName, string path, string awaited)
        {
            // Each call of the helper uses its own cache name and a fresh port, so two metrics
            // tests never share a cache.
            int respPort = ServiceInstall.FreePort();
            using (ServiceInstall install = new ServiceInstall((cacheName, true, respPort)))
            {
                ServiceConfiguration.Load();
                ServiceHost host = new ServiceHost();
                host.Start();
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, respPort);
                        // Two distinct keys, so the cache's count becomes 2, the value both
                        // callers wait for.
                        ServiceInstall.Resp(client.GetStream(), "SET", "a", "1");
                        ServiceInstall.Resp(client.GetStream(), "SET", "b", "2");
                    }
                    using (HttpClient http = new HttpClient())
                    {
                        string text = null;
                        // Polls for about five seconds at most, returning the first text that
                        // contains the awaited fragment; the assertion below reports the last text
                        // if none did.
                        for (int i = 0; i < 50 && (text == null || !text.Contains(awaited)); i++)
                        {
                            if (text != null) await Task.Delay(100);
                            text = await http.GetStringAsync("http://127.0.0.1:" + install.HttpPort + path);
                        }
                        Assert.Contains(awaited, text);
                        return text;
                    }
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        [Fact]
        public async Task PrometheusMetricsShowExpirationsAndTheNodesUsage()
        {
            // The label used to pick this cache's lines out of the Prometheus text.
            const string Cache = "cache_id=\"expiringCache\"";
            int respPort = ServiceInstall.FreePort();
            using (ServiceInstall install = new ServiceInstall(("expiringCache", true, respPort)))
            {
                ServiceConfiguration.Load();
                ServiceHost host = new ServiceHost();
                host.Start();
                try
                {
                    using (HttpClient http = new HttpClient())
                    using (TcpClient client = new TcpClient())
                    {
                        string url = "http://127.0.0.1:" + install.HttpPort + "/metrics";
                        // The cache's counters are published once a second, from the first on.
                        string text = await http.GetStringAsync(url);
                        // Value returns NaN until the cache's first counters are published, so
                        // this waits for publishing to have begun before the expiry is made.
                        for (int i = 0; i < 50 && double.IsNaN(Value(text, "ncache_count", Cache)); i++)
                        {
                            await Task.Delay(100);
                            text = await http.GetStringAsync(url);
                        }
                        client.Connect(IPAddress.Loopback, respPort);
                        // PX gives the key a 100 ms lifetime.
                        ServiceInstall.Resp(client.GetStream(), "SET", "short", "1", "PX", "100");
                        // 300 ms is well past the 100 ms lifetime, so the GET below finds the key
                        // expired.
                        await Task.Delay(300);
                        // Read after its expiry, the key is removed as expired.
                        Assert.Equal("$-1\r\n", ServiceInstall.Resp(client.GetStream(), "GET", "short"));
                        // Written as !(x > 0) so that NaN, a line not yet published, also keeps
                        // the loop going.
                        for (int i = 0; i < 50 && !(Value(text, "ncache_expirations_per_sec", Cache) > 0); i++)
                        {
                            await Task.Delay(100);
                            text = await http.GetStringAsync(url);
                        }
                        Assert.True(Value(text, "ncache_expirations_per_sec", Cache) > 0, text);
                        // Exactly zero: nothing was evicted, and a single node makes no cluster
                        // operations. A missing line would give NaN and fail too.
                        Assert.Equal(0, Value(text, "ncache_evictions_per_sec", Cache));
                        Assert.Equal(0, Value(text, "ncache_cluster_ops_per_sec", Cache));
                        // Node-wide metrics are matched by the server_ip label rather than the
                        // cache's. Memory in use must be above zero, while CPU and network may
                        // read zero on an idle node.
                        Assert.True(Value(text, "ncache_cpu_usage", "server_ip=") >= 0 && Value(text, "ncache_memory_usage", "server_ip=") > 0 && Value(text, "ncache_network_usage", "server_ip=") >= 0, text);
                    }
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        /// <summary>The value of the metric's line with the label in the Prometheus text; NaN when it has none.</summary>
        private static double Value(string text, string metric, string label)
        {
            // Only the first matching line counts. Requiring "{" right after the name keeps
            // ncache_count from matching longer names that start with it.
            foreach (string line in text.Split('\n'))
                if (line.StartsWith(metric + "{") && line.Contains(label))
                    return double.Parse(line.Substring(line.LastIndexOf(' ') + 1), System.Globalization.CultureInfo.InvariantCulture);
            return double.NaN;
        }

        [Fact]
        public void RespServesTlsOnceTheLeafIsProvisionedAndPlaintextAfterTlsIsTurnedOffAndTheCacheRestarted()
        {
            int respPort = ServiceInstall.FreePort();
            // The fixture is disposed after the install, since the using blocks close in reverse
            // order.
            using (SigningServiceFixture signing = new SigningServiceFixture())
            using (ServiceInstall install = new ServiceInstall(("tlsCache", true, respPort)))
            {
                // TLS is on, the node trusts the signing stand-in's root and has a registered email,
                // and no leaf is there yet.
                Directory.CreateDirectory(AppUtil.RootsDir);
                // Placing the fixture's root certificate under the expected file name in the roots
                // directory makes the node trust certificates it signs.
                File.Copy(signing.RootCrtPath, Path.Combine(AppUtil.RootsDir, AppUtil.ROOT_CRT));
                // The registration file and the TLS setting are written before RegUtil and
                // ServiceConfiguration load, so both loads see them.
                File.WriteAllText(Path.Combine(install.Dir, "config", "registration.xml"), "<?xml version=\"1.0\"?><LicenseProperties><UserInfo><Email>ops@example.com</Email></UserInfo></LicenseProperties>");
                File.WriteAllText(Path.Combine(install.Dir, "config", "tls.ncconf"), "<tls-configuration><Enable>True</Enable></tls-configuration>");
                // Points the node's service requests, such as obtaining its certificate, at the
                // fixture's URL.
                Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", signing.Url);
                RegUtil.LoadRegistry();
                ServiceConfiguration.Load();
                ServiceHost host = new ServiceHost();
                host.Start();
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, respPort);
                        // The callback accepts any server certificate, so the handshake checks
                        // only that the port serves TLS, not the certificate chain.
                        using (SslStream tls = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
                        {
                            // Without completing the handshake, the PING below could not be read
                            // as plain RESP.
                            tls.AuthenticateAsClient("127.0.0.1");
                            Assert.Equal("+PONG\r\n", ServiceInstall.Resp(tls, "PING"));
                        }
                    }

                    // What Disable-NCacheTLS does on the node, then a restart of the cache over the management port.
                    TLSRegistrationHelper.UnRegisterTLS();
                    using (ICacheServer server = new NCacheRPCService("127.0.0.1").GetCacheServer(TimeSpan.FromSeconds(30)))
                    {
                        // Stop then start over the management port, so the cache listens again on
                        // the same port, now without TLS.
                        server.StopCache("tlsCache", null, null, false, false);
                        server.StartCache("tlsCache", "127.0.0.1", null, null, null);
                    }
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, respPort);
                        // The same port now answers plain RESP, which shows the TLS setting was
                        // read again on restart.
                        Assert.Equal("+PONG\r\n", ServiceInstall.Resp(client.GetStream(), "PING"));
                    }
                }
                finally
                {
                    host.Stop();
                    // Process-wide settings are reset so later tests in the collection do not
                    // inherit the fixture's URL or these licence properties.
                    Environment.SetEnvironmentVariable("NCACHE_SERVICES_HOST", null);
                    RegUtil.LicenseProperties = null;
                }
            }
        }

        [Fact]
        public void CacheNotMarkedForStartIsNotStarted()
        {
            int idlePort = ServiceInstall.FreePort();
            using (new ServiceInstall(("started", true, ServiceInstall.FreePort()), ("idle", false, idlePort)))
            {
                ServiceConfiguration.Load();
                ServiceHost host = new ServiceHost();
                host.Start();
                try
                {
                    // Only the cache marked for start runs; the list must match exactly, so an
                    // extra "idle" entry fails.
                    Assert.Equal(new[] { "started" }, CacheProvider.Provider.RunningCaches);
                    using (TcpClient client = new TcpClient())
                        Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, idlePort));
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        [Fact]
        public void LicenceMonitorsStopIsKeptAgainstAManagementStart()
        {
            using (new ServiceInstall(("demoCache", true, ServiceInstall.FreePort())))
            {
                ServiceConfiguration.Load();
                ServiceHost host = new ServiceHost();
                host.Start();
                // A licence monitor of its own, its hourly check run at once on this install that is not activated.
                object monitor = Activator.CreateInstance(typeof(LicenseMonitor), nonPublic: true);
                ((IDisposable)typeof(LicenseMonitor).GetField("_notificationTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor)).Dispose();
                try
                {
                    Assert.Equal(new[] { "demoCache" }, CacheProvider.Provider.RunningCaches);
                    // Called as a timer callback would call it, with null sender and arguments; on
                    // this install that is not activated it stops the running caches.
                    typeof(LicenseMonitor).GetMethod("OnNotifyUser", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(monitor, new object[] { null, null });
                    Assert.Empty(CacheProvider.Provider.RunningCaches);
                    using (ICacheServer server = new NCacheRPCService("127.0.0.1").GetCacheServer(TimeSpan.FromSeconds(30)))
                        Assert.Contains("the licence has expired", Assert.ThrowsAny<Exception>(() => server.StartCache("demoCache", "127.0.0.1", null, null, null)).Message);
                    // A refused start must not leave the cache running.
                    Assert.Empty(CacheProvider.Provider.RunningCaches);
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        [Fact]
        public async Task HourlyServiceWithoutEntitlementStartsNoCacheAndRefusesAManagementStart()
        {
            int respPort = ServiceInstall.FreePort();
            // Both variables are set before NCacheService is created and started, so it starts in
            // hourly mode with the mock install type.
            Environment.SetEnvironmentVariable("NC_IS_HOURLY", "true");
            Environment.SetEnvironmentVariable("NC_INSTALL_TYPE", "mock");
            using (new ServiceInstall(("demoCache", true, respPort)))
            {
                NCacheService service = new NCacheService();
                try
                {
                    await service.StartAsync(CancellationToken.None);
                    // The cache is marked for start, yet none runs without entitlement.
                    Assert.Empty(CacheProvider.Provider.RunningCaches);
                    // A management start (the web manager's Start takes the same call) is refused with the reason.
                    using (ICacheServer server = new NCacheRPCService("127.0.0.1").GetCacheServer(TimeSpan.FromSeconds(30)))
                        Assert.Contains("billing safety-net", Assert.ThrowsAny<Exception>(() => server.StartCache("demoCache", "127.0.0.1", null, null, null)).Message);
                    Assert.Empty(CacheProvider.Provider.RunningCaches);
                    using (TcpClient client = new TcpClient())
                        Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, respPort));
                }
                finally
                {
                    // Cleared before the service stops so later tests do not start in hourly mode.
                    Environment.SetEnvironmentVariable("NC_IS_HOURLY", null);
                    Environment.SetEnvironmentVariable("NC_INSTALL_TYPE", null);
                    await service.StopAsync(CancellationToken.None);
                    service.Dispose();
                }
            }
        }

        [Fact]
        public void NoPaidHourWithinTheGraceWindowStopsTheCaches()
        {
            using (new ServiceInstall(("demoCache", true, ServiceInstall.FreePort())))
            {
                ServiceConfiguration.Load();
                ServiceHost host = new ServiceHost();
                host.Start();
                // The Clock lambda captures the variable now, not its value, so reassigning now
                // below moves the billing clock.
                DateTime now = DateTime.UtcNow;
                // Entitled at start (the probe answers paid), but no hour is ever billed.
                MockMarketplaceMetering metering = new MockMarketplaceMetering
                {
                    DefaultOutcome = MeterOutcome.Success,
                    OnMeterUsage = request => request.DryRun ? null : new MeterResult { Status = MeterOutcome.Fatal, Message = "unpaid" }
                };
                BillingManager billing = new BillingManager
                {
                    BillingConfig = new BillingConfig { IsHourly = true, InstallType = "mock" },
                    BillingProvider = new AwsBillingProvider { Metering = metering },
                    ConfigMapStore = new MockUsageReportingStore(),
                    Clock = () => now
                };
                // Subscribed before Start so that a halt stops the host's caches.
                billing.StopCachesRequested += host.StopAllCaches;
                try
                {
                    billing.Start();
                    // At the start time nothing is overdue yet, so the cache keeps running.
                    billing.ForceTick();
                    Assert.Equal(new[] { "demoCache" }, CacheProvider.Provider.RunningCaches);

                    // Seven hours later, with no hour ever billed, the test expects the grace
                    // window to have run out: billing halts and the event stops every cache.
                    now = now.AddHours(7);
                    billing.ForceTick();
                    Assert.True(billing.IsBillingHalted);
                    Assert.Empty(CacheProvider.Provider.RunningCaches);
                }
                finally
                {
                    // Billing is stopped before the host, so no tick runs against a stopped host.
                    billing.Stop();
                    host.Stop();
                }
            }
        }
    }
}
