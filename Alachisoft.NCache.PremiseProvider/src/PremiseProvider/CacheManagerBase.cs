/*
 * Abstract base for the objects that manage one cache through its server nodes. It holds the
 * cache's configuration, and it wraps each remote call to a node's CommunicationServer in a task
 * via TaskHelper.RunTaskAsync. Subclasses implement the abstract operations and GetConnection, and
 * they use the protected per-node helpers to build them. Besides the remote calls, it lazily
 * builds one shared monitor, turns finished background operations into throttled notifications,
 * and edits client-cache reference-dataset settings in place on the held configuration. It also
 * writes fetched performance logs to temp files and converts them with relog.exe.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Config.Dom;
using System.IO.Compression;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Monitoring;
using System.Linq;
using Newtonsoft.Json.Linq;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Runtime;
using System.Collections;
using System.Data.Common;
using Alachisoft.NCache.PremiseProvider.Monitor;
using Alachisoft.NCache.Common.Enum;
using StoreType = Alachisoft.NCache.PremiseProvider.Utility.StoreType;
using Microsoft.Extensions.Logging;
using Alachisoft.NCache.PremiseProvider.Hook;
using Alachisoft.NCache.PremiseProvider.Interfaces;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Common.Configuration;
using CacheServerConfig = Alachisoft.NCache.Config.NewDom.CacheServerConfig;
using ClientNode = Alachisoft.NCache.Config.Dom.ClientNode;

namespace Alachisoft.NCache.PremiseProvider
{
    /// <summary>
    /// Most protected per-node helpers return null instead of a task when the connection is null,
    /// so callers must check before awaiting; awaiting a null Task throws NullReferenceException.
    /// </summary>
    public abstract class CacheManagerBase : ICacheManager, IStatistics
    {
        #region Properties
        /// <summary>
        /// Fallback dump location, used by GetMonitor whenever the caller passes a null or empty
        /// dump path.
        /// </summary>
        private readonly string DUMP_PATH = Constants.APILOGS_DUMP_PATH;
        protected CacheServerConfig _cacheConfiguration;
        /// <summary>
        /// Starts at construction time, so GetNotification returns an empty list until more than
        /// the interval has passed since the manager was built.
        /// </summary>
        DateTime _lastNotificationsUpdate = DateTime.Now;
        /// <summary>
        /// Seconds between notification refreshes; GetNotification compares it against
        /// TotalSeconds, so a refresh happens only after strictly more than 5 seconds.
        /// </summary>
        readonly int _notificationUpdateInterval = 5;
        public string OSPlatform { get; set; }

        public ILogger _logger;

        /// <summary>
        /// Created on the first GetMonitor call and then shared by all later callers; it stays null
        /// if that creation threw.
        /// </summary>
        private MonitorManager CacheMonitorManager;

        public event CacheChanged CacheChanged;

        public ICacheUpdateOperationHook Hook { get; set; }

        /// <summary>
        /// Background operations whose completion is reported by UpdateNotifications, which removes
        /// each one after reporting it.
        /// </summary>
        public List<IAsyncOperation> RunningTask { get; set; } = new List<IAsyncOperation>();

        /// <summary>
        /// Rebuilt from scratch on every UpdateNotifications call under a lock on the list itself;
        /// GetNotification hands out copies.
        /// </summary>
        protected List<NotificationInfo> _notificationsList = new List<NotificationInfo>();
        /// <summary>
        /// Held only in memory on this instance; SaveCustomStatisticsCounters overwrites it and
        /// GetCustomStatisticsCounters reads it back.
        /// </summary>
        public string _customCounter = string.Empty;

        #endregion

        #region .Ctor
        public CacheManagerBase(CacheServerConfig cacheConfiguration, ILogger logger)
        {
            _cacheConfiguration = cacheConfiguration;
            _logger = logger;
            // Computed once from the configuration's Store value; UpdateCacheConfig and the server
            // resync replace _cacheConfiguration but do not recompute it.
            StoreType = StoreTypeUtil.GetStore(cacheConfiguration.Store);
        }
        #endregion
        public StoreType StoreType { get; set; }
        #region IManager Implementation

        public CacheServerConfig CacheSettings
        {
            get
            {
                return _cacheConfiguration;
            }
        }

        /// <summary>The cache's configured caching modules by name, each with the form fields its
        /// checkbox and parameters are posted under (module and parameter names, lower case, run together).</summary>
        public IDictionary<string, ModuleInfo> GetAllConfiguredModules()
        {
            var modules = new Dictionary<string, ModuleInfo>();
            // A configuration with no Modules section yields an empty dictionary; if two modules
            // share a name, the indexer keeps the later one.
            foreach (Alachisoft.NCache.Config.Dom.Module module in CacheSettings.CacheSettings.Modules?.ExternalModules ?? new Alachisoft.NCache.Config.Dom.Module[0])
                modules[module.ModuleName] = ModuleInfo.FromModule(module);
            return modules;
        }

        /// <summary>The registration of a caching module in this install's module configuration; null when it is not registered.</summary>
        public Alachisoft.NCache.Extensibility.Configuration.ExternalModuleConfiguration GetModuleConfiguration(string moduleName)
        {
            // A new CachingModuleManager is built on every call; nothing is cached here.
            return new Alachisoft.NCache.Extensibility.Module.CachingModuleManager().GetModuleConfigrution(moduleName);
        }

        public string CacheName
        {
            get { return _cacheConfiguration.Name; }
        }

        public string ConfigId
        {
            get { return _cacheConfiguration.ConfigID; }
        }

        /// <summary>
        /// With no initializer, this returns null unless a subclass overrides it.
        /// </summary>
        public virtual string CacheType { get; }

        #endregion

        #region ICommunicator Implementation
        //intitializing monitoring params and returing the monitor object
        private MonitorManager IntitializedMonitorManager(string CacheName, int monitorUpdateInterval, bool fileLoggingEnabled, string dumpPath, int monitorAPILoggingMaxDuration)
        {
            CacheMonitorManager.CacheName = CacheName;
            CacheMonitorManager._monitorUpdateInterval = monitorUpdateInterval;
            CacheMonitorManager.FileLoggingEnabled = fileLoggingEnabled;
            CacheMonitorManager.FilePath = dumpPath;
            CacheMonitorManager._monitorAPILoggingMaxDuration = monitorAPILoggingMaxDuration;
            return CacheMonitorManager;
        }

        public MonitorManager GetMonitor(int monitorUpdateInterval = 1, bool fileLoggingEnabled = false, string dumpPath = "", int monitorAPILoggingMaxDuration = 30)
        {
            if (String.IsNullOrEmpty(dumpPath))
            {
                dumpPath = DUMP_PATH;
            }
            if (CacheMonitorManager == null)
            {
                try
                {
                    //Getting IPs of the servers to fetch monitoring stats
                    // A local cache's configuration names no servers: its node is the manager's own.
                    LocalCacheManager local = this as LocalCacheManager;
                    // A local manager yields a one-element array with its own ServerIP, and the
                    // loop below is skipped by its local == null condition. Otherwise the array is
                    // sized to the configured server list and filled in configuration order: for
                    // example, three server nodes give three IPs.
                    string[] serverIPs = local != null ? new[] { local.ServerIP } : new string[CacheSettings.CacheDeployment.Servers.ServerNodeList.Length];
                    for (var i = 0; local == null && i < CacheSettings.CacheDeployment.Servers.ServerNodeList.Length; i++)
                    {
                        serverIPs[i] = CacheSettings.CacheDeployment.Servers.ServerNodeList[i].IP;
                    }
                    // The constructor takes the same settings that IntitializedMonitorManager
                    // applies again right after.
                    CacheMonitorManager = new MonitorManager(CacheName, serverIPs, _logger, monitorUpdateInterval, fileLoggingEnabled, dumpPath, monitorAPILoggingMaxDuration);

                }
                catch (Exception ex)
                {
                    // The failure is only logged; the call continues to IntitializedMonitorManager
                    // with whatever CacheMonitorManager holds.
                    _logger.LogError("Error occured during initialization of monitor: " + ex.ToString());
                }
            }
            // Runs on every call, including when the monitor already existed, so the settings
            // passed here replace earlier ones.
            return IntitializedMonitorManager(CacheName, monitorUpdateInterval, fileLoggingEnabled, dumpPath, monitorAPILoggingMaxDuration);
        }

        public void StopMonitor()
        {
            // The field is not cleared, so a later GetMonitor call returns this same instance with
            // its settings reapplied rather than building a new one.
            if (CacheMonitorManager != null)
                CacheMonitorManager.Stop();
        }

        /// <summary>
        /// Sets the version as given, for example a value read back from a server, and does not
        /// increment it.
        /// </summary>
        protected void UpdatedLatestConfigVersion(double configVersion)
        {
            _cacheConfiguration.ConfigVersion = configVersion;
        }

        /// <summary>
        /// Bumps the version by one, so 3 becomes 4; UpdateRefDataSet calls this only when a new
        /// list was added.
        /// </summary>
        protected void IncrementCacheConfigVersion()
        {
            _cacheConfiguration.ConfigVersion = _cacheConfiguration.ConfigVersion + 1;
        }

        protected virtual Task StartCacheInternalAsync(CacheNode connection, SecurityModel securityModel, CancellationToken cancellationToken, ServerLicenseInfo licenseInfo = null, string registerAs = "", PostActionContext postActionContext = null)
        {
            if (connection == null) return null;
            // A null securityModel sends null credentials instead of throwing.
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.StartCache(CacheName, null, securityModel?.EncryptedUserName, securityModel?.EncryptedPassword, false, licenseInfo, registerAs, postActionContext: postActionContext), cancellationToken);
        }

        protected virtual Task StopCacheInternalAsync(CacheNode connection, SecurityModel securityModel, CancellationToken cancellationToken, bool isGracefulShutdown = false, PostActionContext postActionContext = null)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.StopCache(CacheName, securityModel?.EncryptedUserName, securityModel?.EncryptedPassword, isGracefulShutdown, false, postActionContext: postActionContext), cancellationToken);
        }

        protected virtual Task DeployProviderInternalAsync(CacheNode connection, Dictionary<string, byte[]> filesData, CancellationToken cancellationToken)
        {
            if (connection == null) return null;

            // Defensive: strip any path components from client-supplied keys before they reach the
            // remote extraction routine. Defends against Zip-Slip in custom plugin uploads.
            var filesDataSafe = new Dictionary<string, byte[]>(filesData.Count);
            foreach (var kv in filesData)
                filesDataSafe[System.IO.Path.GetFileName(kv.Key)] = kv.Value;

            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.CopyAssemblies(CacheName, filesDataSafe), cancellationToken);
        }

        protected virtual Task<Dictionary<string, byte[]>> GetProvidersInternalAsync(CacheNode connection, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.GetAssemblies(CacheName), cancellationToken);
        }

        protected virtual Task<bool> CreateCacheAsyncInternal(CacheNode connection, SecurityModel securityModel, CancellationToken cancellationToken, ServerLicenseInfo licenseInfo = null, PostActionContext postActionContext = null, int respPort = 0)
        {
            if (connection == null) return null;
            // RESP is requested only for a positive port, so the 0 that GetCommonRespPort returns
            // on failure registers the cache without RESP.
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.RegisterCache(CacheName, _cacheConfiguration, "", false, securityModel?.EncryptedUserName, securityModel?.EncryptedPassword, false, licenseInfo, String.Empty, postActionContext, enableResp: respPort > 0, respPort: respPort), cancellationToken);
        }

        /// <summary>
        /// Returns the lowest RESP port that is free on all given servers, or 0 if a server
        /// returns no ports, no port is common to all of them, or the ports could not be obtained.
        /// </summary>
        protected int GetCommonRespPort(IEnumerable<string> servers)
        {
            // Stays null until the first server answers; this lets "no servers at all" and "an
            // empty intersection" both end in 0 below.
            SortedSet<int> availablePorts = null;
            try
            {
                // Example: if server A offers 6379, 6380 and 6381, and server B offers 6380, 6381
                // and 7000, the intersection is {6380, 6381}, so the result is 6380.
                foreach (var server in servers)
                {
                    // A server with no connection, or one that returns null, makes the whole
                    // result 0 right away, even if other servers agree on ports.
                    int[] serverPorts = GetConnection(server)?.CommunicationServer.GetAvailableRespPorts();
                    if (serverPorts == null) return 0;

                    if (availablePorts == null)
                        availablePorts = new SortedSet<int>(serverPorts);
                    else
                        availablePorts.IntersectWith(serverPorts);
                }
            }
            catch (Exception e)
            {
                // Any failure in reading the ports from any server is logged as a warning and
                // disables RESP for this cache by returning 0.
                _logger?.LogWarning(e, "RESP will not be enabled for cache '{0}': could not get the available RESP ports.", CacheName);
                return 0;
            }

            // SortedSet keeps its ports in order, so Min is the lowest port common to all servers.
            return availablePorts != null && availablePorts.Count > 0 ? availablePorts.Min : 0;
        }

        /// <summary>
        /// Returns the RESP server configuration of the cache, read from the first listed
        /// server that returns one, or null if none does.
        /// </summary>
        protected Hashtable GetCacheRespServerConfig(IEnumerable<string> servers)
        {
            // Servers are tried in the given order; a failing server is logged and skipped, and
            // the first non-null answer wins.
            foreach (var server in servers)
            {
                try
                {
                    // The lookup uses the lower-cased cache name.
                    Hashtable respServerConfig = GetConnection(server)?.CommunicationServer.GetRespServerConfig(CacheName.ToLower());
                    if (respServerConfig != null)
                        return respServerConfig;
                }
                catch (Exception e)
                {
                    _logger?.LogWarning(e, "Could not get the RESP server configuration of cache '{0}' from {1}.", CacheName, server);
                }
            }
            return null;
        }

        // write to service.config via remote call
        public virtual void WriteCredentialsToServiceConfig(CacheNode connection, byte[] username, byte[] password)
        {
            // With a null connection, this does nothing and reports nothing.
            if (connection != null)
            {
                connection.CommunicationServer.WriteCredentialsToServiceConfig(username, password);
            }
        }

        protected virtual Task RemoveCacheAsyncInternal(CacheNode connection, SecurityModel securityModel, CancellationToken cancellationToken, bool removePersistedData = false, PostActionContext postActionContext = null)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.UnregisterCache(CacheName, "", securityModel?.EncryptedUserName, securityModel?.EncryptedPassword, false, false, removePersistedData, postActionContext: postActionContext), cancellationToken);
        }

        /// <summary>
        /// Unlike the other helpers, the dump request runs synchronously on the calling thread, so
        /// its exceptions reach the caller directly rather than through a task. The token only
        /// affects the polling that follows.
        /// </summary>
        protected virtual Task TakeDumpsInternal(int processId, string cacheName, CacheNode connection, CancellationToken cancellationToken, bool waitForCompletion = false)
        {
            if (connection == null) return null;

            MemoryDumpMetainfo dumpInfo = connection.CommunicationServer.TakeMemoryDump(processId, cacheName, waitForCompletion);

            // Without waiting, the dump metadata comes back at once in an already completed task.
            if (!waitForCompletion)
            {
                return Task.FromResult(dumpInfo);
            }
            return PollDumpCompletionAsync(connection, dumpInfo, cancellationToken);
        }

        protected virtual Task<int> GetProcessIdInternal(CacheNode connection, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.GetCacheProcessID(CacheName), cancellationToken);
        }

        protected virtual Task<int> GetServiceProcessIdInternal(string serviceName, CacheNode connection, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.GetServiceProcessID(serviceName), cancellationToken);
        }

        /// <summary>
        /// The default branch gives the same key as Cluster, so any store type not listed uses the
        /// distributed-counters key.
        /// </summary>
        public virtual string GetDefaultCounterKey()
        {
            switch (StoreType)
            {
                case StoreType.Cluster: return "DEFAULT_DIST_COUNTERS_KEY";
                case StoreType.Lucene: return "DEFAULT_LUCENE_COUNTERS_KEY";
                case StoreType.Persistence: return "DEFAULT_PERSISTENCE_COUNTERS_KEY";
                case StoreType.PubSub: return "DEFAULT_PUBSUB_COUNTERS_KEY";
                default: return "DEFAULT_DIST_COUNTERS_KEY";
            }
        }

        /// <summary>
        /// The defaultPath parameter is used only for store types outside the four listed; Cluster
        /// returns its fixed path even if another default is passed.
        /// </summary>
        public virtual string GetDefaultCounterJsonPath(string defaultPath = "Resources/ClusteredStatisticsDefaultCounters.json")
        {
            switch (StoreType)
            {
                case StoreType.Cluster: return "Resources/ClusteredStatisticsDefaultCounters.json";
                case StoreType.Lucene: return "Resources/LuceneStatisticsDefaultCounters.json";
                case StoreType.Persistence: return "Resources/PersistenceStatisticsDefaultCounters.json";
                case StoreType.PubSub: return "Resources/PubSubStatisticsDefaultCounters.json";
                default: return defaultPath;
            }
        }

        public virtual Task<ConfigurationVersion> GetConfigurationVersion(CacheNode connection, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.GetConfigurationVersion(CacheName), cancellationToken);
        }

        //get updated configuration from server and apply
        protected virtual Task ResyncCacheConfigFromServer(CacheNode connection, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            // A faulted fetch and a null result both surface as the same "cache does not exist"
            // ManagementException, which faults the returned task; the fetch's original exception
            // is not attached.
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.GetNewConfiguration(CacheName), cancellationToken).ContinueWith(antecedent =>
            {
                if (antecedent.IsFaulted && antecedent.Exception.InnerExceptions.Count > 0)
                    throw new ManagementException(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_DOES_NOT_EXIST, new[] { CacheName }));
                else if (antecedent.Result == null)
                    throw new ManagementException(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_DOES_NOT_EXIST, new[] { CacheName }));

                // The configuration is replaced before the apply, so if the apply throws, the new
                // configuration stays in place and CacheChanged is not raised.
                _cacheConfiguration = antecedent.Result;
                // The apply is waited on here. CacheChanged fires only after it has finished
                // successfully.
                ApplyConfigurationAsync(securityModel, cancellationToken, true).GetAwaiter().GetResult();
                this.CacheChanged?.Invoke(this.Hook, this, CacheChangeType.Updated);
            });
        }

        protected virtual Task<bool> ApplyConfigurationAsyncInternal(CacheNode connection, SecurityModel securityModel, CancellationToken cancellationToken, ServerLicenseInfo licenseInfo = null, string registerAs = "", bool hotApply = false, PostActionContext postActionContext = null, Hashtable respServerConfig = null)
        {
            if (connection == null) return null;
            // The same RegisterCache call as creation, but with the flag set to true, the caller's
            // hotApply and registerAs, and an optional RESP configuration such as the one
            // GetCacheRespServerConfig returns.
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.RegisterCache(CacheName, _cacheConfiguration, "", true, securityModel?.EncryptedUserName, securityModel?.EncryptedPassword, hotApply, licenseInfo, registerAs, postActionContext: postActionContext, respServerConfig: respServerConfig), cancellationToken);
        }

        protected virtual Task<bool> ApplyHotConfigurationAsyncInternal(CacheNode connection, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            if (connection == null) return null;

            // A reduced apply: hotApply is forced on, and no license, registration name or RESP
            // settings are sent.
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.RegisterCache(CacheName, _cacheConfiguration, "", true, securityModel?.EncryptedUserName, securityModel?.EncryptedPassword, hotApply: true), cancellationToken);
        }

        protected virtual Task<bool> IsCacheRuuningAsync(CacheNode connection, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.IsRunning(CacheName), cancellationToken);
        }

        /// <summary>
        /// Stops the running client caches of the given cache on a single server, so the
        /// cache can be removed. Returns true if a stop request was sent.
        /// </summary>
        protected bool StopConnectedClientCaches(CacheNode connection, SecurityModel securityModel)
        {
            // Returns false in three cases: no connection, the cache is not running on that node,
            // or either remote call threw.
            if (connection == null) return false;
            try
            {
                if (!connection.CommunicationServer.IsRunning(CacheName)) return false;

                connection.CommunicationServer.StopConnectedClientCaches(CacheName, securityModel?.EncryptedUserName, securityModel?.EncryptedPassword);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged with the node's IP and swallowed, so the caller can go on
                // with removing the cache.
                _logger.LogError(ex, "Could not stop the client caches of cache '" + CacheName + "' before removing it. ServerIP: " + connection.IP);
                return false;
            }
        }

        /// <summary>
        /// Overload that checks the cache ID it is given instead of this manager's own CacheName.
        /// </summary>
        protected virtual Task<bool> IsCacheRuuningAsync(CacheNode connection, string CacheID, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.IsRunning(CacheID), cancellationToken);
        }

        protected virtual Task<bool> IsClusterUnderMaintenance(CacheNode connection, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.IsMaintenanceMode(CacheName), cancellationToken);
        }

        protected virtual Task<CacheStatistics> GetCacheStatisticsAsync(CacheNode connection, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.GetStatistics(CacheName), cancellationToken);
        }

        protected virtual string GetPerfmonLogsInternal(CacheNode connection, string CacheName, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            // Blocks the calling thread on .Result, so a remote failure arrives wrapped in an
            // AggregateException.
            var allPerfomnLogs = TaskHelper.RunTaskAsync(() => connection.CommunicationServer.GetPerfmonLogFiles(CacheName), cancellationToken).Result;
            // A null byte array from the server becomes an IOException with no message.
            if (allPerfomnLogs == null)
                throw new IOException();
            return GetPerformanceTempLogs(connection._serverIP, CacheName, allPerfomnLogs);

        }

        /// <summary>
        /// Refreshes at most once per interval. A call inside the interval returns a new empty
        /// list, not the last refreshed list, so each finished operation is handed out by only one
        /// call.
        /// </summary>
        public virtual List<NotificationInfo> GetNotification()
        {
            if ((DateTime.Now - _lastNotificationsUpdate).TotalSeconds > _notificationUpdateInterval)
            {
                UpdateNotifications();
                _lastNotificationsUpdate = DateTime.Now;
                // Returns a copy, so the caller's list is not emptied by the next refresh's Clear.
                return _notificationsList.ToList();
            }
            return new List<NotificationInfo>();
        }

        /// <summary>
        /// Acts only when the inner exception's exact type is SecurityException, because
        /// GetType().Equals does not match subclasses. In that case it tags the inner exception
        /// with the server IP and throws it; otherwise it returns and the caller handles e itself.
        /// </summary>
        public virtual void ThrowSecurityExceptionIfOccured(Exception e, string serverIP)
        {
            if (e.InnerException != null && e.InnerException.GetType().Equals(typeof(SecurityException)))
            {
                e.InnerException.Data["ServerIP"] = serverIP;
                throw e.InnerException;
            }
        }

        protected virtual Task ClearCacheAsyncInternal(SecurityModel securityModel, CacheNode connection, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.ClearCache(CacheName, securityModel?.EncryptedUserName, securityModel?.EncryptedPassword), cancellationToken);
        }

        protected virtual void UpdateNotifications()
        {
            List<IAsyncOperation> tasksToBeRemoved = new List<IAsyncOperation>();
            lock (_notificationsList)
            {
                _notificationsList.Clear();

                // Enumerates a snapshot, so other code may add to RunningTask during this loop.
                foreach (var task in RunningTask.ToArray())
                {
                    // Task.IsCompleted is already true for faulted and canceled tasks, so every
                    // finished operation is reported here, through its ToString text.
                    if (task.Task.IsCompleted || task.Task.IsFaulted)
                    {
                        _notificationsList.Add(new NotificationInfo() { Message = task.ToString() });
                        tasksToBeRemoved.Add(task);
                    }
                }
            }

            lock (RunningTask)
            {
                // Builds a new list without the reported operations. Enumerable.Except also drops
                // duplicate entries, so an operation listed twice remains only once.
                RunningTask = RunningTask.Except(tasksToBeRemoved).ToList();
            }
        }

        /// <summary>
        /// Writes the fetched bytes to
        /// TEMP/NCachePerformanceLogs/&lt;cache&gt;/&lt;GetFileName&gt;.csv, creating the folders
        /// as needed, and returns that path for ConvertToBLG to consume.
        /// </summary>
        private string GetPerformanceTempLogs(string node, string CacheName, byte[] performanceLogs)
        {
            if (!Directory.Exists(Path.Combine(Path.GetTempPath(), "NCachePerformanceLogs")))
            {
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "NCachePerformanceLogs"));
            }

            var directory = Path.Combine(Path.GetTempPath(), "NCachePerformanceLogs", CacheName);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var path = Path.Combine(directory, GetFileName(CacheName, node) + ".csv");
            if (!System.IO.File.Exists(path))
            {
                System.IO.File.Create(path).Close();
            }
            // Replaces the file's whole content with the fetched bytes.
            System.IO.File.WriteAllBytes(path, performanceLogs);
            return path;
        }

        private string GetFileName(string cacheid, string node)
        {
            // Parts are not zero-padded, so month 3 and minute 7 appear as "_3_" and "_7_". The
            // milliseconds keep two fetches within the same second apart, giving for example
            // demo_node1_<y>_<m>_<d>_<h>_<min>_<s>_<ms>.
            if (cacheid != null)
                return cacheid + "_" + node + "_" + DateTime.Now.Year.ToString() + "_" + DateTime.Now.Month.ToString() + "_" + DateTime.Now.Day.ToString() + "_" + DateTime.Now.Hour.ToString() + "_" + DateTime.Now.Minute.ToString() + "_" + DateTime.Now.Second.ToString() + "_" + DateTime.Now.Millisecond.ToString();
            return null;
        }

        /// <summary>
        /// Polls the node every 5 seconds on a thread-pool task and reports the outcome through a
        /// TaskCompletionSource, so the caller gets a task it can await without blocking.
        /// </summary>
        private Task<MemoryDumpMetainfo> PollDumpCompletionAsync(CacheNode connection, MemoryDumpMetainfo dumpInfo, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<MemoryDumpMetainfo>();

            // Polling Task
            _ = Task.Run(async () =>
            {
                // The first check happens right away, with no initial delay.
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        bool completed = connection.CommunicationServer.isDumpCompleted(dumpInfo.DumpProcessId);
                        if (completed)
                        {
                            tcs.SetResult(dumpInfo);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing check faults the returned task with that exception and stops
                        // polling.
                        tcs.SetException(ex);
                        return;
                    }

                    try
                    {
                        // The delay observes the token, so canceling ends the wait at once instead
                        // of after up to 5 seconds.
                        await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }

                // Cancellation is reported with SetException, not SetCanceled, so the task ends
                // faulted and awaiting it throws this OperationCanceledException.
                tcs.SetException(new OperationCanceledException("Memory dump operation was canceled."));
            });

            return tcs.Task;
        }

        /// <summary>
        /// For each temp log, creates a folder under userFilePath named after the log's parent
        /// folder and asks relog.exe to write a binary .blg there. If no .blg appears, the raw
        /// bytes are copied as a .csv instead. Example: TEMP/NCachePerformanceLogs/demo/x.csv gives
        /// &lt;userFilePath&gt;/demo/x.blg.
        /// </summary>
        protected Task ConvertToBLG(List<string> FilesPath, string userFilePath, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                foreach (string FilePath in FilesPath)
                {
                    try
                    {
                        // The second-to-last segment is the parent folder name, which for
                        // GetPerformanceTempLogs output is the cache name.
                        string[] filesplit = FilePath.Split(Path.DirectorySeparatorChar);
                        string newFilePath = null;
                        string ParentFolder = filesplit[filesplit.Count() - 2];
                        // newFilePath stays null when either the file name or the parent folder
                        // part is empty.
                        if (!string.IsNullOrEmpty(filesplit[filesplit.Count() - 1]) && !string.IsNullOrEmpty(ParentFolder))
                        {
                            //Making folder inside "NCachePerformanceLogs" where obtained perfmon logs are saved, e.g; making "Cluster" folder inside "NCachePerformanceLogs"
                            if (!Directory.Exists(Path.Combine(userFilePath, ParentFolder)))
                            {
                                Directory.CreateDirectory(Path.Combine(userFilePath, ParentFolder));
                            }
                            ParentFolder = Path.Combine(userFilePath, ParentFolder);
                            newFilePath = Path.Combine(ParentFolder, Path.GetFileNameWithoutExtension(filesplit[filesplit.Count() - 1]));
                        }

                        try
                        {
                            // ArgumentList passes each argument separately, so paths with spaces
                            // need no manual quoting; "-f bin" asks relog for binary output.
                            var startInfo = new System.Diagnostics.ProcessStartInfo("relog.exe");
                            startInfo.ArgumentList.Add("-f");
                            startInfo.ArgumentList.Add("bin");
                            startInfo.ArgumentList.Add(FilePath);
                            startInfo.ArgumentList.Add("-o");
                            startInfo.ArgumentList.Add(newFilePath + ".blg");
                            startInfo.RedirectStandardOutput = true;
                            startInfo.UseShellExecute = false;
                            startInfo.CreateNoWindow = true;
                            var proc = new System.Diagnostics.Process { StartInfo = startInfo };
                            proc.Start();
                            // Reading standard output to the end waits for relog to close its
                            // output before the .blg check below.
                            var output = proc.StandardOutput.ReadToEnd();
                        }
                        catch { }

                        //if BLG file is not being created we will get that csv file in which we will write obtained perfmon logs
                        try
                        {
                            if (!System.IO.File.Exists(newFilePath + ".blg")) //Even the relog feature for windows perfmon logs failed.
                            {
                                System.IO.File.Create(newFilePath + ".csv").Close();
                                // The fallback copies the fetched log bytes unchanged into the
                                // user folder.
                                System.IO.File.WriteAllBytes(newFilePath + ".csv", System.IO.File.ReadAllBytes(FilePath));
                            }
                        }
                        catch
                        {

                        }

                    }
                    catch
                    {
                        // Any exception outside the two inner try blocks is rethrown, which stops
                        // the remaining files and faults the returned task.
                        throw;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Swaps in the configuration without changing its version and without raising
        /// CacheChanged.
        /// </summary>
        public void UpdateCacheConfig(CacheServerConfig config)
        {
            _cacheConfiguration = config;
        }

        protected virtual void InvokeCacheChangedEvent(ICacheUpdateOperationHook hook, CacheChangeType changeType)
        {
            this.CacheChanged?.Invoke(hook, this, changeType);
        }

        protected virtual Task LeaveBridgeInternal(CacheServerConfig configuration, CacheNode connection, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            // Uses the credentials stored on the connection, not a SecurityModel, and passes false
            // to ConfigureBridgeToCache.
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.ConfigureBridgeToCache(configuration, connection.EncryptedUserId, connection.EncryptedPasssword, false), cancellationToken);
        }

        public string GetNodeIpAndName(string nodeIp)
        {
            try
            {
                var obj = NodeManager.Instance.CreateOrGet(nodeIp);
                string nodeIpAndName = obj.GetNodeIpAndName();
                // A result with no space is taken to mean the node's name could not be fetched; it
                // is logged at Information level, but only when Debug logging is enabled.
                if (nodeIpAndName.Split(" ").Length == 1 && _logger != null && _logger.IsEnabled(LogLevel.Debug))
                    _logger.LogInformation("Unable to fetch name of node: " + nodeIp);
                return nodeIpAndName;
            }
            catch
            {
                // Any failure falls back to the bare IP the caller passed.
                return nodeIp;
            }

        }

        /// <summary>
        /// No lookup is done here: each client name maps to itself. A duplicate name makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        public Dictionary<string, string> GetNodeIpAndNameList(ClientNode[] clientNode)
        {
            Dictionary<string, string> nodeList = new Dictionary<string, string>();
            for (int i = 0; i < clientNode.Length; i++)
            {
                nodeList.Add(clientNode[i].Name, clientNode[i].Name);
            }
            return nodeList;
        }

        /// <summary>
        /// Every client starts out marked available with status Loading, keyed by name; duplicate
        /// names throw as above.
        /// </summary>
        public Dictionary<string, ClientStatus> GetInitialClientNodes(ClientNode[] clientNode)
        {
            Dictionary<string, ClientStatus> nodeList = new Dictionary<string, ClientStatus>();
            for (int i = 0; i < clientNode.Length; i++)
            {
                ClientStatus client = new ClientStatus();
                client.NodeIP = clientNode[i].Name;
                client.NodeUnavailable = false;
                client.NodeStatus = Utility.Helper.ClientNodeStatus.Loading.ToString();
                nodeList.Add(clientNode[i].Name, client);
            }
            return nodeList;
        }

        /// <summary>
        /// Each entry costs one GetNodeIpAndName lookup, and duplicate names throw
        /// ArgumentException.
        /// </summary>
        public Dictionary<string, string> GetNodeIpAndNameList(string[] nodeNamesList)
        {
            Dictionary<string, string> nodeList = new Dictionary<string, string>();
            for (int i = 0; i < nodeNamesList.Length; i++)
            {
                nodeList.Add(nodeNamesList[i], GetNodeIpAndName(nodeNamesList[i]));
            }
            return nodeList;
        }

        protected virtual Task StartStressTestInternalAsync(SecurityModel securityModel, int executionTime, CacheNode connection, CancellationToken cancellationToken)
        {
            if (connection == null) return null;
            return TaskHelper.RunTaskAsync(() => connection.CommunicationServer.StartStressTest(securityModel?.EncryptedUserName, securityModel?.EncryptedPassword, CacheName, executionTime), cancellationToken);
        }

        /// <summary>
        /// Kept in memory only; nothing is written to the configuration.
        /// </summary>
        public void SaveCustomStatisticsCounters(string customCounters)
        {
            _customCounter = customCounters;
        }

        public string GetCustomStatisticsCounters
        {
            get
            {
                return _customCounter;
            }
        }

        /// <summary>
        /// Creates ClientCache and RefDatasets on demand, so the setters below never hit a null
        /// section. These setters edit _cacheConfiguration in place, and only UpdateRefDataSet can
        /// bump the version.
        /// </summary>
        private Alachisoft.NCache.Config.Dom.RefDatasets EnsureRefDatasets()
        {
            if (_cacheConfiguration.CacheSettings.ClientCache == null)
                _cacheConfiguration.CacheSettings.ClientCache = new Alachisoft.NCache.Config.Dom.ClientCacheConfig();

            if (_cacheConfiguration.CacheSettings.ClientCache.RefDatasets == null)
                _cacheConfiguration.CacheSettings.ClientCache.RefDatasets = new Alachisoft.NCache.Config.Dom.RefDatasets();

            return _cacheConfiguration.CacheSettings.ClientCache.RefDatasets;
        }

        public void UpdateRefDataSet(Alachisoft.NCache.Config.Dom.RefDataset[] refDataSets,bool isNewListAdded)
        {
            var refDatasets = EnsureRefDatasets();
            // The array is stored as given, null included. Enabled is switched on for a non-empty
            // list but never switched off here, so clearing the list leaves the earlier Enabled
            // value.
            refDatasets.RefDataset = refDataSets;

            if (refDataSets != null && refDataSets.Length > 0)
                refDatasets.Enabled = true;

            if (isNewListAdded)
            {
                IncrementCacheConfigVersion();
            }
        }

        public void UpdateDataReloadThreshold(string threshold)
        {
            var refDatasets = EnsureRefDatasets();
            // "75" gives 75; a non-numeric value throws FormatException and null throws
            // ArgumentNullException, leaving the setting unchanged.
            refDatasets.ResyncPoint = int.Parse(threshold);
        }

        public bool AllowSqlQueryOnClientCache(bool isSqlQueryAllowed)
        {
            var refDatasets = EnsureRefDatasets();
            // Returns whether the stored value differed. For example, stored false with input true
            // returns true, while a repeated call with true returns false.
            bool anyPropetyChanged = refDatasets.FailQueryOnPartialDataset != isSqlQueryAllowed;
            refDatasets.FailQueryOnPartialDataset = isSqlQueryAllowed;
            return anyPropetyChanged;
        }

        public bool DisableL2FallbackOnMissFromClientCache(bool disableL2FallbackOnMiss)
        {
            var refDatasets = EnsureRefDatasets();
            // Same change-detection pattern as above: the value is always written, and the return
            // value tells whether it actually changed.
            bool anyPropetyChanged = refDatasets.DisableL2FallbackOnMiss != disableL2FallbackOnMiss;
            refDatasets.DisableL2FallbackOnMiss = disableL2FallbackOnMiss;
            return anyPropetyChanged;
        }

        /// <summary>
        /// ResyncCacheConfigFromServer calls this with supressNotification set to true and raises
        /// CacheChanged itself afterwards.
        /// </summary>
        public abstract Task<bool[]> ApplyConfigurationAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool supressNotification = false, bool updateMap = false, string registerAs = "", bool hotApply = false, PostActionContext postActionContext = null);

        public abstract Task<bool[]> ApplyHotConfigurationAsync(SecurityModel securityModel, CancellationToken cancellationToken);

        public abstract Task<Dictionary<string, byte[]>> GetProviders(CancellationToken cancellationToken);

        public abstract void Initialize();

        public abstract bool IsApplyFeasible(long size);

        public abstract Task ResetCacheConfiguration(SecurityModel securityModel, CancellationToken cancellationToken);

        public abstract Task DeployProvider(Dictionary<string, byte[]> filesData, CancellationToken cancellationToken);

        public abstract Task<bool[]> CreateCacheAsync(bool isExistingIndexDirectory, SecurityModel securityModel, CancellationToken cancellationToken);

        public abstract Task RemoveCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool removePersistedData = false);

        public abstract Task RestartCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool isGracefulShutdown = false);

        public abstract Task StartCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool suppressNotification = false);

        public abstract Task StopCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool isGracefulShutdown, bool suppressNotification = false);

        public abstract Task SavePerfmonLogs(string filePath, CancellationToken cancellation);

        public abstract Task ClearCacheAsync(SecurityModel securityModel, CancellationToken cancellation);

        public abstract string GetOSPlatForm();

        /// <summary>
        /// Implementations may return null for an unknown server; GetCommonRespPort and
        /// GetCacheRespServerConfig treat null as "no answer".
        /// </summary>
        public abstract CacheNode GetConnection(string server);

        public abstract List<string> GetIPList();

        public abstract Dictionary<string, List<PerfmonCounterDetails>> GetAllPerfmonValues(List<PerfmonCounterDetails> counters);

        public abstract Dictionary<string, string> GetPerfmonCategoryNames(string ipAddress);

        public abstract List<string> GetPerfmonInstanceNames(string ipAddress, string categoryName);

        public abstract List<string> GetPerfmonCounterNames(string ipAddress, string categoryName, string instanceName);

        public abstract double GetPerfmonValue(string ipAddress, string categoryName, string instanceName, string counterName);

        public abstract JArray GetDefaultCounters();

        public abstract Task StartStressTestAsync(int executionTime, SecurityModel securityModel, CancellationToken cancellationToken, bool suppressNotification = false);
        #endregion
    }
}
