/*
 * Backs the cache monitoring page. OnGet resolves the cache manager for a configuration ID,
 * loading a cache by name first when only a name is given, then fills the display properties and
 * loads the monitor settings. The other handlers serve JSON to the page's scripts. Each counter
 * handler looks up the session's local or cluster manager by configId, refreshes the static
 * settings through FetchDataFromStorage, and passes them to GetMonitor, so the monitor is obtained
 * with the current interval and API logging options. Dashboard layouts are stored in manager
 * settings under keys scoped by StateId and configId, and node labels replace IPs with node names
 * while DisplayNodeNameEnabled is on.
 */
using Alachisoft.NCache.PremiseProvider;

using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.State.Management;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Alachisoft.NCache.WebManager.Pages;
using System;
using System.Threading.Tasks;
using Alachisoft.NCache.WebManager.Exceptions;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.Caching;
using NosNCache = Alachisoft.NCache.Web.Caching;
using Alachisoft.NCache.Web;
using Alachisoft.NCache.Common.DataStructures;
using System.Collections.Generic;
using System.Collections;
using QuaroTix.DataSource.Models;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Principal;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.PremiseProvider.Monitor;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.Runtime.Exceptions;
using System.Linq;
using System.Threading;

namespace QuaroTix.Pages.Monitor
{
    /// <summary>
    /// Razor Pages creates a new page model for each request, but the settings and CacheNode below
    /// are static, so a value written by one request stays visible to every later request.
    /// </summary>
    public class IndexModel : AbstractPageModel
    {
        private readonly ILogger _logger;

        public const int ClientCacheReportIntervalMs = 2000;

        // Server configurations
        public static int MonitorDuration { get; set; }
        /// <summary>
        /// These static settings are overwritten each time FetchDataFromStorage runs, and readers
        /// see whatever the latest call stored.
        /// </summary>
        public static int MonitorUpdateInterval { get; set; }
        public static int MonitorAPILoggingMaxEntries { get; set; }
        public static int MonitorAPILoggingMaxDuration { get; set; }
        public static bool MonitorAPILoggingFileEnabled { get; set; }
        public static string MonitorAPILoggingFilePath { get; set; }
        public static int MonitorEventLogsMaxEntries { get; set; }
        public static int EventLogsMaxEntries { get; set; }
        public static List<string> EventLogsSources { get; set; }
        public static bool DisplayNodeNameEnabled { get; set; }

        public string ConfigId { get; set; }
        public string StoreType { get; set; }
        public string CacheName { get; set; }
        public bool IsLocal { get; set; }

        public bool HasClientCache { get; set; }

        /// <summary>
        /// Static, unlike the other per-page properties, so each handler that sets it replaces the
        /// value for all requests.
        /// </summary>
        public static string CacheNode { get; set; }
        public long MaxCacheSize { get; set; }
        public string CacheStoreDisplayName { get; set; }

        public IndexModel(ILogger<IndexModel> logger, IDependencyInverter inverter)
            : base(inverter)
        {
            _logger = logger;
        }

        /// <summary>
        /// Reads the monitor settings into the static properties in the order written. A conversion
        /// or lookup failure stops the remaining assignments and is swallowed, so the properties
        /// after it keep their previous values, or their defaults on first use.
        /// </summary>
        internal void FetchDataFromStorage()
        {
            try
            {
                MonitorDuration = Convert.ToInt32(DataContext.GetManagerSettings("MonitorDuration"));
                MonitorUpdateInterval = Convert.ToInt32(DataContext.GetManagerSettings("MonitorUpdateInterval"));
                MonitorAPILoggingMaxEntries = Convert.ToInt32(DataContext.GetManagerSettings("MonitorAPILoggingMaxEntries"));
                MonitorAPILoggingMaxDuration = Convert.ToInt32(DataContext.GetManagerSettings("MonitorAPILoggingMaxDuration"));
                EventLogsMaxEntries = Convert.ToInt32(DataContext.GetManagerSettings("EventLogsMaxEntries"));
                MonitorAPILoggingFileEnabled = Convert.ToBoolean(DataContext.GetManagerSettings("MonitorAPILoggingFileEnabled"));
                MonitorAPILoggingFilePath = DataContext.GetManagerSettings("MonitorAPILoggingFilePath");
                // The setting holds a JSON array of strings, which OnPostAllCounters later passes
                // to RegisterEventSources.
                EventLogsSources = JsonConvert.DeserializeObject<List<string>>(DataContext.GetManagerSettings("EventLogsSources"));
                DisplayNodeNameEnabled = Convert.ToBoolean(DataContext.GetManagerSettings("DisplayNodeNameEnabled"));
            }
            catch (Exception ex)
            {
            }
        }

        public void OnGet()
        {
            var configId = (string)Request.Query["configId"];
            var cacheName = (string)Request.Query["cacheName"];

            // When the request names a cache, it is found and registered with the session before
            // its configuration ID is resolved. If no cache matches,
            // CacheRemovedCompletelyException is thrown instead of rendering the page.
            if (string.IsNullOrEmpty(ConfigId) && !string.IsNullOrEmpty(cacheName))
            {
                var loaderResult = LoadRequestedCache(this.SessionCacheManager, cacheName);
                if (!loaderResult)
                    throw new CacheRemovedCompletelyException(cacheName);

                configId = this.SessionCacheManager.GetConfigIdCacheName(cacheName);
            }

            // The cluster cast is tried first. A null result, from a non-cluster manager or from
            // no manager for configId, falls back to the local manager and marks the page as
            // local.
            CacheManagerBase cacheManager = this.SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            if (cacheManager == null)
            {
                IsLocal = true;
                cacheManager = this.SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            }
            else
            {
                // Blocks until the cluster configuration is synchronized to the latest version. A
                // failure is only logged, and the page goes on with the settings the manager
                // already holds.
                try
                {
                    ((ClusterCacheManager)cacheManager).SynchronizeConfiguration(securityModel, default(CancellationToken), ConfigurationVersionOption.Latest).Wait();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception occurred while refreshing cache against configID {0}", configId);
                }
            }

            StoreType = cacheManager.StoreType.ToString();
            ConfigId = configId;
            CacheName = cacheManager.CacheName;
            // Starts as the configured storage size and is adjusted below only for the
            // partitioned-replica topology.
            MaxCacheSize = cacheManager.CacheSettings.CacheSettings.Storage.Size;

            // For partitioned-replica, the reported maximum is doubled when just one server is
            // listed or just one server reports Connected. For example, a Storage.Size of 1024
            // becomes 2048.
            if (cacheManager.CacheSettings.CacheSettings.CacheTopology.Topology == "partitioned-replica")
            {
                if (cacheManager.CacheSettings.CacheDeployment.Servers.ServerNodeList.Length == 1)
                {
                    MaxCacheSize = cacheManager.CacheSettings.CacheSettings.Storage.Size * 2;
                }
                else
                {
                    // The cast is safe in this branch because only cluster managers reach it,
                    // since IsLocal was false when the topology was read from cluster settings.
                    ArrayList arrServerStatus = (cacheManager as ClusterCacheManager).GetServerStatus(true);
                    int runningNodes = 0;
                    for (int i = 0; i < arrServerStatus.Count; i++)
                    {
                        // A node counts as running when its status is "Connected", the status
                        // GetServerStatus gives a node running the cache ("NotConnected" also contains it).
                        if (((ServerStatus)arrServerStatus[i]).NodeStatus == "Connected")
                            runningNodes++;
                    }
                    // Zero running nodes, or more than one, keep the configured size unchanged.
                    if (runningNodes == 1)
                        MaxCacheSize = cacheManager.CacheSettings.CacheSettings.Storage.Size * 2;
                }
            }

            // A local cache reports its own server IP, and a cluster reports the IP of the first
            // server in the deployment list.
            CacheNode = (IsLocal) ? (cacheManager as LocalCacheManager).ServerIP : cacheManager.CacheSettings.CacheDeployment.Servers.ServerNodeList[0].IP;
            // Local caches never report a client cache. A cluster does so only when its settings
            // carry a non-empty client cache name, and the null-conditional chain turns any
            // missing level into false.
            HasClientCache = !IsLocal && !string.IsNullOrEmpty(cacheManager.CacheSettings?.CacheSettings?.ClientCache?.Name);
            CacheStoreDisplayName = Helper.GetStoreTypeDisplayName(cacheManager.StoreType, cacheManager.CacheSettings.CacheSettings);
            // Runs last, so the static monitor settings are fresh for the page and for the
            // handlers the page calls next.
            FetchDataFromStorage();

            return;
        }

        /// <summary>
        /// Registers a cluster cache manager for the first cache whose name matches. It returns
        /// false when Helper.GetBindedIPAddressNode gives no node or no cache name matches.
        /// GetCachesAsync is waited on synchronously through Result.
        /// </summary>
        public bool LoadRequestedCache(SessionCacheManager sessionCacheManager, string cacheName)
        {
            var cacheNode = Helper.GetBindedIPAddressNode();

            if (cacheNode != null)
            {
                var caches = cacheNode.GetCachesAsync((CacheTopology)7).Result;
                foreach (var cacheDescriptor in caches)
                {
                    // The names are compared case-insensitively by lowercasing both sides, so
                    // "Demo" matches "demo".
                    if (cacheDescriptor.Value.Name.ToLower().Equals(cacheName.ToLower()))
                    {
                        var managerParams = new CacheManagerParams { Logger = _logger, CacheConfig = cacheDescriptor.Value };
                        sessionCacheManager.CreateOrGetClusterCacheManager(managerParams);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Stores both JSON strings verbatim under keys scoped by the session state and the
        /// configuration, and always answers true.
        /// </summary>
        public JsonResult OnPostDashboards(string dashboardJson, string dashboardArrangementJson, string configId)
        {
            DataContext.InsertManagerSettings(GetMonitorSettingKey(configId, "DashboardJson"), dashboardJson);
            DataContext.InsertManagerSettings(GetMonitorSettingKey(configId, "DashboardArrangementJson"), dashboardArrangementJson);
            return new JsonResult(true);
        }

        public JsonResult OnGetDashboards(string configId)
        {
            var dashboardjson = DataContext.GetManagerSettings(GetMonitorSettingKey(configId, "DashboardJson"));
            var dashboardArrangementJson = DataContext.GetManagerSettings(GetMonitorSettingKey(configId, "DashboardArrangementJson"));

            // An empty stored value, as for a configuration that never saved a dashboard, is sent
            // as the empty JSON array "[]".
            return new JsonResult(new Dictionary<string, string>{
                { "dashboardJson", (dashboardjson.Equals(String.Empty) ? "[]" : dashboardjson) },
                { "dashboardArrangementJson", (dashboardArrangementJson.Equals(String.Empty) ? "[]" :dashboardArrangementJson) }
            });
        }

        /// <summary>
        /// Only "server" and "client" load a screen definition file. Any other value leaves screens
        /// null, and the result serializes as JSON null.
        /// </summary>
        public JsonResult OnGetScreensData(string screensType)
        {
            JObject screens = null;
            switch (screensType)
            {
                case "server":
                    screens = Helper.ParseJsonObject("Resources/monitor.json");
                    break;
                case "client":
                    screens = Helper.ParseJsonObject("Resources/ClientDashboardScreens.json");
                    break;
            }

            return new JsonResult(screens);
        }

        // The Client Cache Report's columns and the perfmon counters behind them.
        public static readonly KeyValuePair<string, string>[] ClientCacheReportColumns = new[] {
            new KeyValuePair<string, string>("Count", "Count"),
            new KeyValuePair<string, string>("Requests/Sec", "Requests/sec"),
            new KeyValuePair<string, string>("Gets/Sec", "Fetches/sec"),
            new KeyValuePair<string, string>("Adds/Sec", "Additions/sec"),
            new KeyValuePair<string, string>("Updates/Sec", "Updates/sec"),
            new KeyValuePair<string, string>("Deletes/Sec", "Deletes/sec"),
            new KeyValuePair<string, string>("Queries/Sec", "Queries/sec"),
            new KeyValuePair<string, string>("Size (MB)", "Cache Size"),
            new KeyValuePair<string, string>("Evictions/Sec", "Evictions/sec"),
            new KeyValuePair<string, string>("Expirations/Sec", "Expirations/sec"),
            new KeyValuePair<string, string>("#Clients", "# Clients")
        };

        /// <summary>
        /// Returns one snapshot of server and client statistics, each keyed by node and labeled via
        /// GetNodeLabel, together with the polling interval and the server's current time.
        /// </summary>
        public JsonResult OnGetCounter(string configId, bool isLocal = false)
        {
            try
            {
                CacheManagerBase cacheManager = null;

                if (isLocal)
                {
                    cacheManager = this.SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
                }
                else
                {
                    cacheManager = this.SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                }

                ConfigId = configId;
                CacheName = cacheManager.CacheName;
                CacheNode = (isLocal) ? (cacheManager as LocalCacheManager).ServerIP : cacheManager.CacheSettings.CacheDeployment.Servers.ServerNodeList[0].IP;
                FetchDataFromStorage();

                Dictionary<string, object> monitorJson = new Dictionary<string, object>();
                // GetMonitor receives the settings just refreshed, so the interval and API logging
                // options come from the latest stored values.
                Dictionary<string, MonitorStatistics> values = cacheManager.GetMonitor(MonitorUpdateInterval, MonitorAPILoggingFileEnabled, MonitorAPILoggingFilePath, MonitorAPILoggingMaxDuration).GetServerStats();
                //get node labels...if exist
                foreach (var item in values)
                {
                    // NodeLabel falls back to the key itself when node names are disabled or
                    // cannot be fetched.
                    item.Value.NodeLabel = GetNodeLabel(item.Key);
                }

                
                monitorJson.Add("server", values);

                values = cacheManager.GetMonitor(MonitorUpdateInterval, MonitorAPILoggingFileEnabled, MonitorAPILoggingFilePath, MonitorAPILoggingMaxDuration).GetClientStats();
                //get node labels...if exist
                foreach (var item in values)
                {
                    item.Value.NodeLabel = GetNodeLabel(item.Key);
                }
                monitorJson.Add("client", values);

                // The interval is sent back so the page can match its polling to
                // MonitorUpdateInterval, and servertime uses local server time.
                monitorJson.Add("interval", MonitorUpdateInterval);
                monitorJson.Add("servertime", DateTime.Now);
                return new JsonResult(monitorJson);
            }
            catch (Exception e)
            {
                // A failure is returned as a plain JSON string holding the message and stack trace
                // instead of the dictionary, still with a success status.
                return new JsonResult(e.Message + "\n" + e.StackTrace);
            }

        }

        /// <summary>
        /// Registers a single counter with the monitor for this configuration and returns the bool
        /// from RegisterCounter.
        /// </summary>
        public JsonResult OnPostCounter(string screenType, string monitorId, string configId, bool isLocal = false)
        {
            CacheManagerBase cacheManager = null;

            if (isLocal)
            {
                cacheManager = this.SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            }
            else
            {
                cacheManager = this.SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            }

            ConfigId = configId;
            CacheName = cacheManager.CacheName;
            CacheNode = (isLocal) ? (cacheManager as LocalCacheManager).ServerIP : cacheManager.CacheSettings.CacheDeployment.Servers.ServerNodeList[0].IP;
            FetchDataFromStorage();

            return new JsonResult(cacheManager
                .GetMonitor(MonitorUpdateInterval, MonitorAPILoggingFileEnabled, MonitorAPILoggingFilePath, MonitorAPILoggingMaxDuration)
                .RegisterCounter(monitorId));
        }

        /// <summary>
        /// Registers each counter in turn, then registers the configured event log sources.
        /// </summary>
        public JsonResult OnPostAllCounters(List<string> monitorId, string configId, bool isLocal = false)
        {
            CacheManagerBase cacheManager = null;

            if (isLocal)
            {
                cacheManager = this.SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            }
            else
            {
                cacheManager = this.SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            }

            ConfigId = configId;
            CacheName = cacheManager.CacheName;
            CacheNode = (isLocal) ? (cacheManager as LocalCacheManager).ServerIP : cacheManager.CacheSettings.CacheDeployment.Servers.ServerNodeList[0].IP;

            bool returnValue = false;
            FetchDataFromStorage();
            try
            {
                foreach (string item in monitorId)
                {
                    // Each call overwrites returnValue, so the result reflects only the last
                    // counter registered. An empty list leaves it false.
                    returnValue = cacheManager.GetMonitor(MonitorUpdateInterval, MonitorAPILoggingFileEnabled, MonitorAPILoggingFilePath, MonitorAPILoggingMaxDuration).RegisterCounter(item);
                }
            }
            catch (Exception)
            {
                // The first exception stops the loop, so later counters in the list are not
                // registered.
                returnValue = false;
            }

            // Runs even when counter registration failed. It is not inside the try, so an
            // exception here propagates.
            cacheManager.GetMonitor(MonitorUpdateInterval, MonitorAPILoggingFileEnabled, MonitorAPILoggingFilePath, MonitorAPILoggingMaxDuration).RegisterEventSources(EventLogsSources);

            return new JsonResult(returnValue);
        }

        public JsonResult OnDeleteCounter(string screenType, string monitorId)
        {
            return new JsonResult(true);
        }

        /// <summary>
        /// Always answers true, and silently does nothing when the session has no manager for
        /// configId.
        /// </summary>
        public JsonResult OnPostStopMonitor(string configId)
        {
            var cacheManager = this.SessionCacheManager.GetCacheManager(configId);
            if (cacheManager != null)
            {
                cacheManager.StopMonitor();
            }

            return new JsonResult(true);
        }

        /// <summary>
        /// Switches API logging on or off through the monitor, built with the refreshed logging
        /// file settings, and returns its result.
        /// </summary>
        public JsonResult OnPostAPILogging(bool status, string configId, bool isLocal = false)
        {
            CacheManagerBase cacheManager = null;

            if (isLocal)
            {
                cacheManager = this.SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            }
            else
            {
                cacheManager = this.SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            }

            ConfigId = configId;
            CacheName = cacheManager.CacheName;
            CacheNode = (isLocal) ? (cacheManager as LocalCacheManager).ServerIP : cacheManager.CacheSettings.CacheDeployment.Servers.ServerNodeList[0].IP;
            FetchDataFromStorage();

            return new JsonResult(cacheManager.GetMonitor(MonitorUpdateInterval, MonitorAPILoggingFileEnabled, MonitorAPILoggingFilePath, MonitorAPILoggingMaxDuration).ChangeAPILoggingStatus(status));
        }

        /// <summary>
        /// Scopes a setting to the current state and configuration. For example, StateId "s1",
        /// configId "c9" and "DashboardJson" give "s1:c9:DashboardJson".
        /// </summary>
        private string GetMonitorSettingKey(string configId, string setting)
        {
            return $"{StateId}:{configId}:{setting}";
        }

        /// <summary>
        /// Returns the IP unchanged while node names are disabled. Unlike GetNodeLabel, it neither
        /// splits off a port nor falls back when the name is empty.
        /// </summary>
        public string GetNodeName(string ip)
        {
            if (!Convert.ToBoolean(DataContext.GetManagerSettings("DisplayNodeNameEnabled")))
                return ip;

            CacheNode node = NodeManager.Instance.CreateOrGet(ip, null, 60);
            return node.Name;
        }

        /// <summary>
        /// Builds one row per client cache node connected to the cluster. A failure reading one
        /// node's counters is stored in that row instead of failing the whole report.
        /// </summary>
        public async Task<JsonResult> OnGetClientCacheReport(string configId)
        {
            try
            {
                var cacheManager = this.SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                if (cacheManager == null)
                {
                    // Local caches and unknown configIds give an empty list, not an error.
                    return new JsonResult(new List<object>());
                }

                var clientCacheNodes = await cacheManager.GetConnectedClientCachesAsync(CancellationToken.None);

                // A missing client cache section counts as not in-process.
                bool isInProc = cacheManager.CacheSettings?.CacheSettings?.ClientCache?.InProc ?? false;

                var rows = new List<object>();

                foreach (var clientCacheNode in clientCacheNodes)
                {
                    string ip = clientCacheNode.IpAddress;

                    Dictionary<string, double> counterValues = null;
                    string counterError = null;
                    // Counters are read only for out-of-process client caches with a known IP.
                    // In-process rows and rows without an IP carry null counters and no error.
                    if (!isInProc && !string.IsNullOrEmpty(ip))
                    {
                        try
                        {
                            counterValues = ReadClientCacheCounters(cacheManager, ip, clientCacheNode.ClientCacheName);
                        }
                        catch (Exception nodeCounterException)
                        {
                            _logger?.LogWarning(nodeCounterException, "Could not read counters of client cache '{0}' on node {1}.", clientCacheNode.ClientCacheName, ip);
                            counterError = nodeCounterException.Message;
                        }
                    }

                    // The anonymous object becomes one JSON object per row. A missing ClientInfo
                    // gives pid 0 and a null machine.
                    rows.Add(new
                    {
                        ip = ip,
                        pid = clientCacheNode.ClientInfo?.ProcessID ?? 0,
                        cache = clientCacheNode.ClientCacheName,
                        machine = clientCacheNode.ClientInfo?.MachineName,
                        inProc = isInProc,
                        counters = counterValues,
                        counterError = counterError
                    });
                }

                return new JsonResult(rows);
            }
            catch (Exception e)
            {
                // Errors outside the per-node reads return a string starting with "Error: "
                // instead of the row list.
                _logger?.LogError(e, "Could not build the client cache report for configuration '{ConfigId}'.", configId);
                return new JsonResult("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Queries the client cache manager on one node for the report's counters and returns their
        /// values keyed by report column title.
        /// </summary>
        private static Dictionary<string, double> ReadClientCacheCounters(ClusterCacheManager cacheManager, string nodeIp, string clientCacheName)
        {
            var clientCacheManager = cacheManager.GetClientCacheManager(null, nodeIp);
            if (clientCacheManager == null)
            {
                // The caller catches this exception and records its message as that row's
                // counterError.
                throw new UnavailableClientNodeException(nodeIp);
            }
            // The instance name is lowercased. The explicit client cache name is preferred, then
            // the manager's cache name, then an empty string.
            string instance = (clientCacheName ?? clientCacheManager.CacheName ?? string.Empty).ToLower();

            // Request just the columns the report shows
            var counters = ClientCacheReportColumns
                .Select(column => new PerfmonCounterDetails { Category = "NCache", Instance = instance, Counter = column.Value })
                .ToList();

            var values = new Dictionary<string, double>();
            // The result is grouped by node, and every node's values are merged into one
            // dictionary.
            var perfValuesByNode = clientCacheManager.GetAllPerfmonValues(counters);
            foreach (var nodePerfValues in perfValuesByNode.Values)
            {
                foreach (var counterDetail in nodePerfValues)
                {
                    // Each returned counter is matched back to its column by counter name, so
                    // "Fetches/sec" fills "Gets/Sec". An unmatched counter gives a default pair
                    // with a null Key and is skipped.
                    var column = ClientCacheReportColumns.FirstOrDefault(c => c.Value == counterDetail.Counter);
                    if (column.Key != null)
                    {
                        // If several nodes report the same counter, the last one enumerated wins.
                        values[column.Key] = counterDetail.Value;
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Runs GetNodeLabel on a task and falls back to the raw IP when the setting is off or any
        /// exception occurs.
        /// </summary>
        public Task<JsonResult> OnGetNodeLabel(string nodeIp)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                try
                {
                    if (Convert.ToBoolean(DataContext.GetManagerSettings("DisplayNodeNameEnabled")))
                    {
                        return new JsonResult(GetNodeLabel(nodeIp));
                    }
                    return new JsonResult(nodeIp);
                }
                catch
                {
                    return new JsonResult(nodeIp);
                }

            });

        }

        /// <summary>
        /// Replaces the IP part of "ip" or "ip port" with the node name while
        /// DisplayNodeNameEnabled is on. An empty name logs an error and switches the setting off,
        /// so later calls return the input unchanged.
        /// </summary>
        public string GetNodeLabel(string nodeIp)
        {
            if (Convert.ToBoolean(DataContext.GetManagerSettings("DisplayNodeNameEnabled")))
            {
                string[] ipPort = nodeIp.Split(" ");

                var node = NodeManager.Instance.CreateOrGet(ipPort[0], null, 60);

                string value = node.Name;
                if (string.IsNullOrEmpty(value))
                {
                    _logger.LogError(new FailedFetchingNodeNameException(nodeIp).Message);
                    // Persisting "False" disables name lookup for every later label and
                    // GetNodeName call until the setting is changed again.
                    DataContext.InsertManagerSettings("DisplayNodeNameEnabled", "False");
                    return nodeIp;
                }                
                return value + (ipPort.Length == 2 ? " " + ipPort[1] : "");
            }
            return nodeIp;
        }

        /// <summary>
        /// Starts a stress test lasting the given execution time and waits for it to finish before
        /// answering true. Errors come back as JSON strings rather than as a failure status.
        /// </summary>
        public ActionResult OnPostStartTestStress(string configID, string executionTime, bool isLocal = false)
        {
            try
            {
                CacheManagerBase cacheManager = null;

                if (isLocal)
                {
                    cacheManager = this.SessionCacheManager.GetCacheManager(configID) as LocalCacheManager;
                }
                else
                {
                    cacheManager = this.SessionCacheManager.GetCacheManager(configID) as ClusterCacheManager;
                }

                // executionTime arrives as a string and is converted to an int. A null task, which
                // the check below covers, is treated as done.
                var task = cacheManager.StartStressTestAsync(Convert.ToInt32(executionTime), this.securityModel, CancellationToken.None);
                if (task != null)
                {
                    task.Wait();
                }

                return new JsonResult(true);
            }

            catch (SecurityException se)
            {
                // The node IP is taken from the exception's Data entry "ServerIP". The user name
                // is quoted in the message when a security model exists and left empty otherwise.
                var nodeIp = se.Data["ServerIP"].ToString();
                var errorMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new[] { (securityModel == null) ? "" : "'" + securityModel.UserName + "'", nodeIp });
                _logger.LogError(errorMessage);
                return new JsonResult(errorMessage);

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception occurred while start test stress cache against configID {0}", configID);
                return new JsonResult(e.Message + "\n" + e.StackTrace);
            }
        }
    }


}
