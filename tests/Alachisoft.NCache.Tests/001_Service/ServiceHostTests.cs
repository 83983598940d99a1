using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Util;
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
    [Collection("Service install")]
    public class ServiceHostTests
    {
        [Fact]
        public async Task ServiceServesItsCacheOverRespAndAnswersHealth()
        {
            int respPort = ServiceInstall.FreePort();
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
                        Assert.Equal("+PONG\r\n", ServiceInstall.Resp(stream, "PING"));
                        Assert.Equal("+OK\r\n", ServiceInstall.Resp(stream, "SET", "greeting", "hello"));
                        Assert.Equal("$5\r\nhello\r\n", ServiceInstall.Resp(stream, "GET", "greeting"));
                    }

                    // The health report comes from a timer's verification, so the first may not be in yet.
                    using (HttpClient http = new HttpClient())
                    {
                        HttpResponseMessage health = null;
                        for (int i = 0; i < 50 && (health == null || health.StatusCode != HttpStatusCode.OK); i++)
                        {
                            if (health != null) await Task.Delay(100);
                            health = await http.GetAsync("http://127.0.0.1:" + install.HttpPort + "/health");
                        }
                        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
                        Assert.Contains("demoCache", await health.Content.ReadAsStringAsync());
                    }
                }
                finally
                {
                    await service.StopAsync(CancellationToken.None);
                    service.Dispose();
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
                RemoteMonitorServer remote = new RemoteMonitorServer("127.0.0.1", install.MonitorPort);
                try
                {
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
            await MetricsAfterTwoWrites("svcPromCache", "/metrics", "ncache_count{cache_id=\"svcPromCache\",config_id=\"svcPromCache\",server=\"127.0.0.1\",is_mirror=\"False\"} 2");
        }

        [Fact]
        public async Task JsonMetricsShowTheRunningCachesCount()
        {
            string text = await MetricsAfterTwoWrites("jsonCache", "/metrics/json", "\"Count\": \"2\"");
            Assert.Contains("\"cacheName\": \"jsonCache\"", text);
        }

        /// <summary>Writes two keys over RESP, then reads the endpoint until the text shows what is awaited (the publisher sends every second).</summary>
        private static async Task<string> MetricsAfterTwoWrites(string cacheName, string path, string awaited)
        {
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
                        ServiceInstall.Resp(client.GetStream(), "SET", "a", "1");
                        ServiceInstall.Resp(client.GetStream(), "SET", "b", "2");
                    }
                    using (HttpClient http = new HttpClient())
                    {
                        string text = null;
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
        public void LicenceExpiryStopsTheCaches()
        {
            using (new ServiceInstall(("demoCache", true, ServiceInstall.FreePort())))
            {
                ServiceConfiguration.Load();
                ServiceHost host = new ServiceHost();
                host.Start();
                try
                {
                    Assert.Equal(new[] { "demoCache" }, CacheProvider.Provider.RunningCaches);
                    // What the licence monitor calls when it finds the licence expired.
                    LicenseManager.OnLicenseExpiration.Invoke();
                    Assert.Empty(CacheProvider.Provider.RunningCaches);
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        [Fact]
        public async Task HourlyServiceWithoutEntitlementStartsNoCache()
        {
            int respPort = ServiceInstall.FreePort();
            Environment.SetEnvironmentVariable("NC_IS_HOURLY", "true");
            Environment.SetEnvironmentVariable("NC_INSTALL_TYPE", "mock");
            using (new ServiceInstall(("demoCache", true, respPort)))
            {
                NCacheService service = new NCacheService();
                try
                {
                    await service.StartAsync(CancellationToken.None);
                    Assert.Empty(CacheProvider.Provider.RunningCaches);
                    using (TcpClient client = new TcpClient())
                        Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, respPort));
                }
                finally
                {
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
                billing.StopCachesRequested += _ => host.StopAllCaches();
                try
                {
                    billing.Start();
                    billing.ForceTick();
                    Assert.Equal(new[] { "demoCache" }, CacheProvider.Provider.RunningCaches);

                    now = now.AddHours(7);
                    billing.ForceTick();
                    Assert.True(billing.IsBillingHalted);
                    Assert.Empty(CacheProvider.Provider.RunningCaches);
                }
                finally
                {
                    billing.Stop();
                    host.Stop();
                }
            }
        }
    }
}
