using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Xml;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.RPCFramework.DotNetRPC;
using Alachisoft.NCache.Common.TLS;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.SocketServer;
using Alachisoft.NCache.SocketServer.HealthCheck;
using Alachisoft.NCache.SocketServer.Http;
using Alachisoft.NCache.SocketServer.Http.Endpoints;
using Alachisoft.NCache.SocketServer.Resp;

namespace Alachisoft.NCache.Hosting.Service
{
    /// <summary>
    /// What the cache service runs: the caches config.ncconf starts with the service
    /// (cache-settings auto-start="True"), a RESP listener for each of them that resp.ncconf
    /// enables, the HTTP endpoints, the monitoring calls and, when the settings enable Prometheus or
    /// SNMP monitoring, the metric server the caches' counters are published to. Stop ends them in
    /// reverse order.
    /// </summary>
    public class ServiceHost
    {
        private static readonly TimeSpan HealthInterval = TimeSpan.FromSeconds(5);

        private readonly CacheServer _cacheServer = new CacheServer();
        private readonly List<RespListener> _respListeners = new List<RespListener>();
        private HealthMonitor _healthMonitor;
        private ServiceHttpServer _httpServer;
        private readonly ConnectionManager _connectionManager = new ConnectionManager();
        private RPCService<MonitorServer> _monitorService;
        private Alachisoft.NCache.MetricServer.MetricServer _metricServer;
        private readonly Dictionary<string, MetricsPublisher> _publishers = new Dictionary<string, MetricsPublisher>(StringComparer.OrdinalIgnoreCase);

        public static string ConfigFile => Path.Combine(AppUtil.InstallDir, "config", "config.ncconf");

        public void Start()
        {
            // The licence monitor runs on server installations and stops the caches once the licence has expired.
            LicenseManager.OnLicenseExpiration = () => StopAllCaches("the licence has expired");
            LicenseMonitor.VerifyLicenseMonitoring();

            CacheProvider.Provider = _cacheServer;
            CacheServer.Instance = _cacheServer;
            _cacheServer.StartPerfmonLogger();
            _cacheServer.CacheStarted += StartPublisher;
            if (ServiceConfiguration.EnablePrometheusMonitoring || ServiceConfiguration.EnableSnmpMonitoring)
                _metricServer = new Alachisoft.NCache.MetricServer.MetricServer();
            // The caches' RESP listeners serve TLS with the node's leaf, so a node with TLS on and no
            // custom certificate gets its leaf before they start.
            if (SslConfiguration.SslConnectionEnabled && !SslConfiguration.IsConfiguredPath(SslConfiguration.LeafCertPath))
            {
                try { TlsInitializationService.InitializeTlsCertificates(); }
                catch (Exception e) { AppUtil.LogEvent("NCacheSvc", "ServiceHost.Start: TLS certificate: " + e.Message, EventLogEntryType.Error, EventCategories.Error, EventID.NCacheGeneral); }
            }
            if (_cacheServer.StopReason == null)
                StartCaches();

            _healthMonitor = new HealthMonitor(Verify, HealthInterval);
            _healthMonitor.Start();
            _httpServer = new ServiceHttpServer(ServiceConfiguration.ServiceHttpPort)
                .Register(new HealthCheckEndpoint(_healthMonitor, false))
                .Register(new LivenessEndpoint())
                .Register(new ReadinessEndpoint(_healthMonitor, false))
                .Register(new PrometheusMetricsEndpoint())
                .Register(new MetricsJsonEndpoint());
            _httpServer.Start();
            _connectionManager.Start(ServiceConfiguration.BindToClusterIP, ServiceConfiguration.Port);
            _cacheServer.StartManagement(ServiceConfiguration.LoadBindToClusterIp(), ServiceConfiguration.ManagementPort);
            _monitorService = MonitorServer.Start(_cacheServer, ServiceConfiguration.BindToClusterIP ?? IPAddress.Loopback, ServiceConfiguration.MonitorServerPort);
        }

        public void Stop()
        {
            _monitorService?.Stop();
            _cacheServer.StopManagement();
            _connectionManager.Stop();
            _httpServer?.Stop();
            _healthMonitor?.Stop();
            lock (_respListeners)
            {
                for (int i = _respListeners.Count - 1; i >= 0; i--)
                    _respListeners[i].Stop();
                _respListeners.Clear();
            }
            StopPublishers();
            _cacheServer.StopAllCaches();
            _cacheServer.StopPerfmonLogger();
            if (ReferenceEquals(CacheServer.Instance, _cacheServer))
                CacheServer.Instance = null;
            _metricServer?.Dispose();
            _metricServer = null;
            if (ReferenceEquals(CacheProvider.Provider, _cacheServer))
                CacheProvider.Provider = null;
        }

        /// <summary>Stops every cache, for good: the service keeps running without them and refuses every start with the reason.</summary>
        public void StopAllCaches(string reason)
        {
            StopPublishers();
            _cacheServer.StopAllCaches(reason);
        }

        private void StopPublishers()
        {
            lock (_publishers)
            {
                foreach (MetricsPublisher publisher in _publishers.Values)
                    publisher.Dispose();
                _publishers.Clear();
            }
        }

        private void StartCaches()
        {
            foreach (string cacheName in CachesToStart(ConfigFile))
            {
                try
                {
                    Caching.Cache cache = _cacheServer.StartCache(ConfigFile, cacheName);

                    int errorCode = 0;
                    RespListener listener = RespListener.Start(cacheName, ServiceConfiguration.BindToClusterIP, SocketServer.Statistics.SocketServerRenderer.StatsOf(cache), ref errorCode);
                    if (listener != null)
                        lock (_respListeners) _respListeners.Add(listener);
                }
                catch (Exception e)
                {
                    AppUtil.LogEvent("NCacheSvc", "ServiceHost.Start: cache '" + cacheName + "': " + e.Message, EventLogEntryType.Error, EventCategories.Error, EventID.NCacheGeneral);
                }
            }
        }

        /// <summary>
        /// Publishes the cache's counters every second, to the metric server when there is one and
        /// to the snapshots /metrics/json reads; once per cache, for its runs from then on.
        /// </summary>
        private void StartPublisher(string cacheName)
        {
            lock (_publishers)
                if (_publishers.ContainsKey(cacheName)) return;
            Func<Caching.Cache> running = () => _cacheServer.GetCacheInstanceIgnoreReplica(cacheName, null, null, false, false, false, string.Empty, false);
            if (running() == null) return;
            CacheCounters counters = new CacheCounters(running);
            string server = (ServiceConfiguration.BindToClusterIP ?? IPAddress.Loopback).ToString();
            MetricsPublisher publisher = new MetricsPublisher(_metricServer, () => new CacheMetaData
            {
                Identifier = new CacheIdentifier { CacheId = cacheName, ConfigId = cacheName },
                ClusterIP = server,
                ClientServerIP = server,
                ClientServerPort = ServiceConfiguration.Port,
                Topology = "local-cache",
                ConfiguredServers = server,
                ConfiguredServersCount = 1,
                CacheSize = running()?.Statistics.MaxSize ?? 0,
                InstallationType = "server"
            }, CacheCounters.Metadata(cacheName), counters.Values, TimeSpan.FromSeconds(1))
            {
                SessionId = server + ":" + cacheName + ":NCache"
            };
            publisher.Initialize();
            lock (_publishers) _publishers[cacheName] = publisher;
        }

        /// <summary>
        /// A cache's count, size and operations per second since the last read, of the instance that
        /// runs under its name now (a management stop and start makes a new one); zero while stopped.
        /// Expirations are the removals the cache reports as expired; the engine evicts nothing (a
        /// full cache refuses new items) and a local cache makes no cluster operations, so those
        /// two are zero; CPU, memory and network are this service process's and its network
        /// interface's.
        /// </summary>
        private sealed class CacheCounters
        {
            private static readonly string[] Rates = { "Additions/sec", "Updates/sec", "Deletes/sec", "Hits/sec", "Misses/sec", "Expirations/sec" };
            private readonly Func<Caching.Cache> _running;
            private Caching.Cache _cache;
            private long _additions, _updates, _deletes, _expirations;
            private long[] _last = new long[6];
            private DateTime _lastRead = DateTime.UtcNow;
            private TimeSpan _lastCpu = Process.GetCurrentProcess().TotalProcessorTime;
            private long _lastNetwork = NetworkBytes();

            public CacheCounters(Func<Caching.Cache> running)
            {
                _running = running;
            }

            private Caching.Cache Current()
            {
                Caching.Cache cache = _running();
                if (cache != null && cache != _cache)
                {
                    cache.ItemAdded += (key, context) => Interlocked.Increment(ref _additions);
                    cache.ItemUpdated += (key, context) => Interlocked.Increment(ref _updates);
                    cache.ItemRemoved += (key, value, reason, flag, context) =>
                    {
                        Interlocked.Increment(ref _deletes);
                        if (reason == ItemRemoveReason.Expired) Interlocked.Increment(ref _expirations);
                    };
                    _last[3] = _last[4] = 0;
                }
                return _cache = cache;
            }

            public static CounterMetadataCollection Metadata(string cacheName)
            {
                CounterMetadataCollection metadata = new CounterMetadataCollection { Category = Publisher.Cache, InstanceName = cacheName };
                foreach (string name in new[] { "Count", "Cache Size", "CPU Usage", "Memory Usage", "Network Usage" })
                    metadata.Counters.Add(new CounterMetadata { Name = name, Description = name, Type = CounterType.NumberOfItems64, Category = Publisher.Cache });
                foreach (string name in new List<string>(Rates) { "Fetches/sec", "Requests/sec", "Evictions/sec", "Cluster ops/sec" })
                    metadata.Counters.Add(new CounterMetadata { Name = name, Description = name, Type = CounterType.RateOfCountsPerSecond, Category = Publisher.Cache });
                return metadata;
            }

            public IDictionary<string, double> Values()
            {
                Caching.Cache cache = Current();
                long[] totals = { Interlocked.Read(ref _additions), Interlocked.Read(ref _updates), Interlocked.Read(ref _deletes), cache?.Statistics.HitCount ?? _last[3], cache?.Statistics.MissCount ?? _last[4], Interlocked.Read(ref _expirations) };
                DateTime now = DateTime.UtcNow;
                double seconds = Math.Max(0.001, (now - _lastRead).TotalSeconds);
                Dictionary<string, double> values = new Dictionary<string, double> { ["Count"] = cache?.Count ?? 0, ["Cache Size"] = cache?.Size ?? 0 };
                double requests = 0;
                for (int i = 0; i < totals.Length; i++)
                {
                    values[Rates[i]] = (totals[i] - _last[i]) / seconds;
                    if (i < 5) requests += values[Rates[i]];
                }
                values["Fetches/sec"] = values["Hits/sec"] + values["Misses/sec"];
                values["Requests/sec"] = requests;
                values["Evictions/sec"] = 0;
                values["Cluster ops/sec"] = 0;

                // The process's share of all processors, its working set's share of the memory it
                // may use, and the bytes per second through the service's network interface.
                Process process = Process.GetCurrentProcess();
                TimeSpan cpu = process.TotalProcessorTime;
                values["CPU Usage"] = 100.0 * (cpu - _lastCpu).TotalMilliseconds / (seconds * 1000) / Environment.ProcessorCount;
                values["Memory Usage"] = 100.0 * process.WorkingSet64 / Math.Max(1, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
                long network = NetworkBytes();
                values["Network Usage"] = Math.Max(0, network - _lastNetwork) / seconds;
                _lastCpu = cpu;
                _lastNetwork = network;
                _last = totals;
                _lastRead = now;
                return values;
            }

            /// <summary>Bytes sent and received so far by the interface of the service's address (all interfaces when it binds to none).</summary>
            private static long NetworkBytes()
            {
                IPAddress bound = ServiceConfiguration.BindToClusterIP;
                long bytes = 0;
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (bound != null && !nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(bound)))
                        continue;
                    IPInterfaceStatistics statistics = nic.GetIPStatistics();
                    bytes += statistics.BytesReceived + statistics.BytesSent;
                }
                return bytes;
            }
        }

        /// <summary>The names of the caches the configuration file marks to start with the service.</summary>
        private static List<string> CachesToStart(string configFile)
        {
            List<string> names = new List<string>();
            if (!File.Exists(configFile))
            {
                AppUtil.LogEvent("NCacheSvc", "ServiceHost.Start: no cache configuration at " + configFile + "; no cache is started.", EventLogEntryType.Warning, EventCategories.Information, EventID.NCacheGeneral);
                return names;
            }

            XmlDocument document = new XmlDocument { XmlResolver = null };
            document.Load(configFile);
            foreach (XmlElement cache in document.GetElementsByTagName("cache-config"))
            {
                XmlElement settings = cache["cache-settings"];
                string name = cache.HasAttribute("cache-name") ? cache.GetAttribute("cache-name") : cache.GetAttribute("name");
                if (settings != null && bool.TryParse(settings.GetAttribute("auto-start"), out bool autoStart) && autoStart && name.Length > 0)
                    names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// The health of the caches this service holds now; they run in this process, so the process
        /// and its management side are this service, and each cache is healthy while it runs. A cache
        /// stopped on purpose is held no more and, as a cache host without a process, not reported.
        /// </summary>
        private HealthCheckReport Verify()
        {
            Stopwatch timer = Stopwatch.StartNew();
            HealthCheckReport report = new HealthCheckReport { ObservedUtc = DateTime.UtcNow, Healthy = true };
            foreach (string name in _cacheServer.GetCaches(false))
            {
                Caching.Cache cache = _cacheServer.GetCacheInstanceIgnoreReplica(name, null, null, false, false, false, string.Empty, false);
                if (cache == null) continue;
                CacheHostHealth health = new CacheHostHealth
                {
                    CacheId = name,
                    ProcessId = Environment.ProcessId,
                    ManagementPort = ServiceConfiguration.ManagementPort,
                    ProcessRunning = true,
                    ManagementPortHealthy = true,
                    CacheRunning = cache != null && cache.IsRunning
                };
                if (!health.CacheRunning)
                {
                    health.Error = "the cache is not running";
                    if (report.Healthy) report.Error = name + " : " + health.Error;
                    report.Healthy = false;
                }
                report.CacheHosts.Add(health);
            }
            report.ProbeMs = timer.ElapsedMilliseconds;
            return report;
        }
    }
}
