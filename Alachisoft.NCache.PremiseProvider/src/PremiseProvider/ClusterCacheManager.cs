/*
 * Manages one clustered cache across its configured server nodes and any client nodes. It edits
 * the in-memory CacheServerConfig, raises its config and deployment versions, and pushes the
 * result to each node through connections obtained from GetConnection. GetConnection shares the
 * _unavailableNodes map with the status and version readers, so a node that failed is skipped for
 * one minute. Most long operations wrap their tasks in AsyncOperation entries added to
 * RunningTask, which is how results and failures reach the UI as notifications. Client caches are
 * tracked in _clientCacheManagers, keyed by client node name. Initialize and
 * SynchronizeConfiguration fill it through AddExistingClientCache, and
 * CreateClientCacheManagerForConnectedNode adds to it on demand. Node-topology changes (adding or
 * removing servers, NIC changes) follow a fixed order: change the local config, raise the
 * deployment version, push the configuration, then update clients, bridge and module maps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Enum;
using StoreType = Alachisoft.NCache.PremiseProvider.Utility.StoreType;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ClientConfiguration;
using Alachisoft.NCache.Management.ClientConfiguration.Dom;
using Alachisoft.NCache.Management.ModuleManagement;
using Alachisoft.NCache.Management.StateTransfer;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Microsoft.Extensions.Logging;

using CacheServerConfig = Alachisoft.NCache.Config.NewDom.CacheServerConfig;
using Storage = Alachisoft.NCache.Config.Dom.Storage;
using CacheNodeStatus = Alachisoft.NCache.PremiseProvider.Model.CacheNodeStatus;
using SecurityException = Alachisoft.NCache.Runtime.Exceptions.SecurityException;
using ServerNode = Alachisoft.NCache.Config.NewDom.ServerNode;
using RuntimeServerNode = Alachisoft.NCache.Runtime.CacheManagement.ServerNode;
using CacheTopology = Alachisoft.NCache.Config.NewDom.CacheTopology;
using ClientNode = Alachisoft.NCache.Config.Dom.ClientNode;
using CacheServer = Alachisoft.NCache.Management.ClientConfiguration.Dom.CacheServer;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Monitoring;
using Newtonsoft.Json.Linq;
using Alachisoft.NCache.Runtime.CacheManagement;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Common.PostActionManagement;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Alachisoft.NCache.Management.Management;

namespace Alachisoft.NCache.PremiseProvider
{
    public class ClusterCacheManager : CacheManagerBase
    {
        /// <summary>
        /// Maps a node address to the UTC time at which a connection to it failed. Entries are not
        /// removed by a timer. IsNodeUnAvailable expires them lazily when it is next asked, so
        /// GetConnection and the status readers skip a failed node for _nodeRetryInterval after its
        /// first failure.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _unavailableNodes = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Length of the quarantine window for a node that failed to connect; after it passes, the
        /// next check removes the mark and a real connection is tried again.
        /// </summary>
        private readonly TimeSpan _nodeRetryInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Seconds GetAllPerfmonValues waits for one node's counter values before it reports that
        /// node's counters as -10 instead.
        /// </summary>
        const int FETCH_TIMEOUT = 5; //In seconds

        /// <summary>
        /// Shared node manager passed on to every ClientCacheManager this class creates and used
        /// for license lookups and direct connections that bypass the availability map.
        /// </summary>
        private readonly NodeManager _nodeManager;
        private readonly UICommunicator _uiCommunicator;

        /// <summary>
        /// Merged copy of a client node's client configuration, built up by GetClientConfiguration.
        /// Callers that change the returned object change this shared copy too.
        /// UpdateServerListOnAllClients also writes the new server list into it.
        /// </summary>
        private Management.ClientConfiguration.Dom.ClientConfiguration _clientConfiguration;
        /// <summary>
        /// Holds the host OS description that Initialize fills from GetOSPlatForm.
        /// </summary>
        private string OSPlatForm;

        /// <summary>
        /// Client cache managers keyed by client node name. It is a plain Dictionary, and only
        /// CreateClientCacheManagerForConnectedNode takes a lock on it. SynchronizeConfiguration
        /// replaces the whole dictionary and then repopulates it.
        /// </summary>
        Dictionary<string, ClientCacheManager> _clientCacheManagers = new Dictionary<string, ClientCacheManager>();
        public Dictionary<string, ClientStatus> ClientNodeNames { get; set; }
        /// <summary>
        /// Round-robin rotation over server IPs. SynchronizedWithNodeBalancer brings it in line
        /// with the current server list before StartStressTestAsync walks it to find a running
        /// node.
        /// </summary>
        RoundRobinLoadbalancer<string> _nodeBalancer;
        /// <summary>
        /// Client cache type string for a full-data client cache. Such a cache always evicts and is
        /// the only type that may carry reference datasets.
        /// </summary>
        private const string fullDataClientCache = "full-data";
        public CacheServerConfig CacheConfiguration
        {
            get { return _cacheConfiguration; }
        }

        /// <summary>
        /// Returns true while the node's failure mark is younger than _nodeRetryInterval. The first
        /// check after the window passes removes the entry and returns false, so the caller makes a
        /// fresh attempt. Example: marked at 10:00:00, checked at 10:00:30 gives true; checked at
        /// 10:01:05 gives false and the mark is gone.
        /// </summary>
        public bool IsNodeUnAvailable(string ip)
        {
            if (_unavailableNodes.TryGetValue(ip, out var markedAt))
            {
                if (DateTime.UtcNow - markedAt > _nodeRetryInterval)
                {
                    _unavailableNodes.TryRemove(ip, out _);
                    return false;
                }
                return true; //Node is unavailable
            }
            return false; //Node is available
        }

        /// <summary>
        /// TryAdd leaves an existing timestamp untouched, so repeated failures while a node is
        /// already marked do not extend the window; it always runs from the first failure.
        /// </summary>
        public void MarkNodeUnavailable(string ip)
        {
            _unavailableNodes.TryAdd(ip, DateTime.UtcNow);
        }

        public void MarkNodeAvailable(string ip)
        {
            _unavailableNodes.TryRemove(ip, out _); // Safe even if node wasn't previously unavailable
        }

        /// <summary>
        /// Stores the node manager and UI communicator, which are handed to every
        /// ClientCacheManager created later. The round-robin balancer starts empty and is filled
        /// only when a stress test runs.
        /// </summary>
        public ClusterCacheManager(CacheServerConfig configurations, NodeManager nodeManager, UICommunicator uiCommunicator,
            ILogger logger)
            : base(configurations, logger)
        {
            _nodeManager = nodeManager;
            _uiCommunicator = uiCommunicator;
            _nodeBalancer = new RoundRobinLoadbalancer<string>();
        }
        /// <summary>
        /// Builds the client cache managers first, then reads a client configuration from client
        /// nodes in order until one yields a non-null result, and finally resolves the OS platform.
        /// Every exception is swallowed, so a partly failed start leaves _clientConfiguration or
        /// the managers empty instead of failing construction of the manager.
        /// </summary>
        public override void Initialize()
        {
            try
            {
                if (IsAnyClientNodeExist)
                {
                    AddExistingClientCache();
                    foreach (ClientNode node in _cacheConfiguration.CacheDeployment.ClientNodes.NodesList)
                    {
                        // Uses the shared NodeManager singleton rather than GetConnection, so
                        // client nodes are contacted even when they are in the availability map.
                        var cacheNode = NodeManager.Instance.CreateOrGet(node.Name);
                        GetClientConfiguration(cacheNode);
                        if (_clientConfiguration != null)
                            break; //We only require one client as client configuration is uniform across all clients.
                    }
                }

                // Only queries a server when no platform value is held yet, so later Initialize
                // calls do not contact the cluster again.
                if (string.IsNullOrEmpty(OSPlatform))
                {
                    OSPlatForm = GetOSPlatForm();
                }
            }
            catch (Exception) { }
        }

        public override string CacheType => CacheTopologyType.ClusteredCache;

        /// <summary>
        /// Prefers the id of the config synthesized from the clientCache section, which is the
        /// cache's ConfigID plus "-clientcache". It falls back to the first registered client cache
        /// manager's id, then to null. Example: ConfigID "abc" with a named clientCache section
        /// gives "abc-clientcache".
        /// </summary>
        public string GetClientCacheConfigId
        {
            get
            {
                // Server driven (clientCache sub-element): the client cache is synthesized from the
                // datasource configuration (same id the client cache manager synthesizes).
                var synthesized = SynthesizeServerDrivenClientCacheConfig();
                if (synthesized != null)
                    return synthesized.ConfigID;
                if (IsAnyClientNodeExist && _clientCacheManagers.Count > 0)
                    return _clientCacheManagers.Values.First().ConfigId;
                return null;
            }
        }
        /// <summary>
        /// Reads the name straight from the clientCache section when it is set. Otherwise it falls
        /// back to the first registered client cache manager, then to null. RemoveClientCacheAsync
        /// reads it before clearing the section for this reason.
        /// </summary>
        public string GetClientCacheName
        {
            get
            {
                var ccCfg = _cacheConfiguration.CacheSettings?.ClientCache;
                if (ccCfg != null && !string.IsNullOrEmpty(ccCfg.Name))
                    return ccCfg.Name;
                if (IsAnyClientNodeExist && _clientCacheManagers.Count > 0)
                    return _clientCacheManagers.Values.First().CacheName;
                return null;
            }
        }

        /// <summary>
        /// Same precedence as GetClientCacheConfigId, but returns the whole config: synthesized
        /// from the section first, then the first manager's settings, then null.
        /// </summary>
        public CacheServerConfig GetClientCacheConfig
        {
            get
            {
                var synthesized = SynthesizeServerDrivenClientCacheConfig();
                if (synthesized != null)
                    return synthesized;
                if (IsAnyClientNodeExist && _clientCacheManagers.Count > 0)
                    return _clientCacheManagers.Values.First().CacheSettings;
                return null;
            }
        }

        /// <summary>
        /// Server-driven clientCache: synthesizes the full client-cache configuration
        /// from the authored clientCache datasource configuration plus the server-side L2 config.
        /// Returns null when the cache has no clientCache datasource configuration.
        /// </summary>
        CacheServerConfig SynthesizeServerDrivenClientCacheConfig()
        {
            try
            {
                // A missing section or an empty name means no server-driven client cache;
                // returning null here makes the callers fall back to the registered client cache
                // managers.
                var ccCfg = _cacheConfiguration.CacheSettings?.ClientCache;
                if (ccCfg == null || string.IsNullOrEmpty(ccCfg.Name))
                    return null;

                // The synthesized config keeps the section's name and in-proc flag. Its id is
                // derived from the server cache's ConfigID, so it changes whenever that id
                // changes.
                var cc = new CacheServerConfig
                {
                    Name = ccCfg.Name,
                    ConfigID = _cacheConfiguration.ConfigID + "-clientcache",
                    CacheSettings = { InProc = ccCfg.InProc }
                };

                // The topology is fixed to "client-cache", and storage is always heap sized from
                // the section's SizeInMB.
                cc.CacheSettings.CacheTopology = new CacheTopology { Topology = "client-cache" };
                cc.CacheSettings.Storage = new Config.Dom.Storage
                {
                    Type = "heap",
                    Size = ccCfg.SizeInMB
                };

                // Normalises the policy name. A null name becomes empty, and "none" in any case
                // disables eviction. An enabled policy with an empty name falls back to "lru", and
                // a disabled one is also stored as "lru". Example: " LFU " gives Enabled true and
                // Policy "lfu"; "None" gives Enabled false and Policy "lru".
                var policyName = (ccCfg.EvictionPolicy ?? string.Empty).Trim();
                var evicts = !"none".Equals(policyName,
                    StringComparison.OrdinalIgnoreCase);
                // Values that are not positive or are blank get defaults: priority "normal",
                // eviction ratio 5. Example: EvictionRatio 0 becomes 5, and DefaultPriority " High
                // " becomes "high".
                cc.CacheSettings.EvictionPolicy = new EvictionPolicy
                {
                    Enabled = evicts,
                    Policy = evicts && policyName.Length > 0 ? policyName.ToLower() : "lru",
                    DefaultPriority = string.IsNullOrWhiteSpace(ccCfg.DefaultPriority)
                        ? "normal"
                        : ccCfg.DefaultPriority.Trim().ToLower(),
                    EvictionRatio = ccCfg.EvictionRatio > 0 ? ccCfg.EvictionRatio : 5m,
                };

                // A cleanup interval of zero or less falls back to 15.
                cc.CacheSettings.Cleanup = new Cleanup
                {
                    Interval = ccCfg.CleanupInterval > 0 ? ccCfg.CleanupInterval : 15
                };

                // Always source compression from the SERVER cache (L2) config.
                var l2Compression = _cacheConfiguration.CacheSettings.Compression;
                // With no L2 compression element, compression is off and the threshold is 100. A
                // threshold of zero or less also becomes 100, while Enabled still follows the L2
                // flag.
                cc.CacheSettings.Compression = new Compression
                {
                    Enabled = l2Compression != null && l2Compression.Enabled,
                    Threshold = l2Compression != null && l2Compression.Threshold > 0
                        ? l2Compression.Threshold
                        : 100
                };

                // The section's PollingInterval becomes the synchronization interval, and a value
                // of zero or less falls back to 10.
                cc.CacheSettings.SynchronizationStrategy = new SynchronizationStrategy
                {
                    Interval = ccCfg.PollingInterval > 0 ? ccCfg.PollingInterval : 10
                };

                // ServerCache names this cache as the L2 the client cache synchronises with; Type
                // is copied as authored without normalising.
                cc.CacheSettings.ClientCacheSettings = new ClientCacheSettings
                {
                    ServerCache = CacheName,   // L2
                    Type = ccCfg.Type
                };

                cc.CacheSettings.SQLDependencyConfig = new SQLDependencyConfig { UseDefault = true };

                cc.CacheSettings.PerfCounters = new PerfCounters { Enabled = true };

                return cc;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only checks that the ClientNodes element exists, not that it holds any node, so an empty
        /// list still counts as true.
        /// </summary>
        private bool IsAnyClientNodeExist
        {
            get { return _cacheConfiguration.CacheDeployment.ClientNodes != null; }
        }

        /// <summary>
        /// Asks each server node in list order through GetConnection. It returns false at the first
        /// node whose CanApplyHotConfiguration answers true or whose call throws, including a node
        /// still in the availability map. It returns true only when every node answered false.
        /// </summary>
        public override bool IsApplyFeasible(long size)
        {
            foreach (var node in _cacheConfiguration.CacheDeployment.Servers.ServerNodeList)
            {
                try
                {
                    if (GetConnection(node.IP).CommunicationServer.CanApplyHotConfiguration(CacheName, size))
                    {
                        return false;
                    }
                }
                catch (Exception) { return false; }
            }

            return true;
        }

        /// <summary>
        /// With continuation false this is a fresh user change: the config version is raised first
        /// and an APPLYCONFIGURATION notification is registered at the end. With continuation true
        /// the caller has already adjusted versions and tracks the operation itself. Each node's
        /// apply is waited on in turn, so nodes are updated one after another. A failure throws out
        /// of the loop before later nodes are reached, and the returned WhenAll is already
        /// finished.
        /// </summary>
        public override Task<bool[]> ApplyConfigurationAsync(SecurityModel securityModel,
            CancellationToken cancellationToken, bool continuation = false, bool updateMap = false, string registerAs = "",
            bool hotApply = false, PostActionContext postActionContext = null)
        {
            if (!continuation)
            {
                IncrementCacheConfigVersion();
            }

            // Copies the L2 compression settings into the clientCache section before pushing, so
            // client nodes receive the same compression settings as the servers.
            MirrorL2CompressionIntoClientCacheSection();

            // License information is fetched once and shared by every node's apply.
            ServerLicenseInfo licenseInfo = _nodeManager.FetchLicenseInfo(cancellationToken, _logger);
            var nodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            // RESP server settings are gathered once for every server IP and passed to each node,
            // so all nodes receive the same map.
            Hashtable cacheRespServerConfigMap = GetCacheRespServerConfig(nodes.Select(s => s.IP));
            var tasks = new List<Task<bool>>();
            foreach (var node in nodes)
            {
                var connectedNode = GetConnection(node.IP);
                var task = ApplyConfigurationAsyncInternal(connectedNode, securityModel, cancellationToken, licenseInfo,
                    registerAs, hotApply, postActionContext, cacheRespServerConfigMap);
                task.Wait();
                tasks.Add(task);
            }

            var allTask = Task.WhenAll(tasks);

            // Only distributed-module caches regenerate their module map here. A generation
            // failure throws after the configuration has already been applied on every node.
            if (updateMap)
            {
                if(IsDistributedModule(_cacheConfiguration))
                {
                    ModuleDistributionGenerator moduleDistribution = new ModuleDistributionGenerator(_cacheConfiguration, 1000);
                    foreach (var module in _cacheConfiguration.CacheSettings.Modules.ExternalModules)
                    {
                        // Only modules named "lucene-net-4.8" take part. Their first parameter
                        // value is passed to the generator as the existing map.
                        if (module.ModuleName.Equals("lucene-net-4.8") && !moduleDistribution.GenerateMapFromExistingMap(module.Parameters[0].ParamValue))
                        {
                            throw new Exception("Failed to generate map from existing module map for " + CacheSettings.Name + " cache.");
                        }
                    }
                }
            }

            if (!continuation)
            {
                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = allTask,
                    Type = OperationType.APPLYCONFIGURATION,
                    Name = LocalizedText.Apply_cluster_cache_config_action.FormatText(),
                    Parameters = new string[] { CacheName }
                };

                RunningTask.Add(asyncOperation);
            }

            return allTask;
        }

        /// <summary>
        /// Raises the config version and mirrors compression, then applies the hot change node by
        /// node, blocking on each result. Nodes that return true are gathered under one
        /// notification. A node that returns false or throws gets its own APPLYHOTCONFIGURATION
        /// notification carrying its IP. The method always returns null, so callers must watch
        /// RunningTask for the outcome.
        /// </summary>
        public override Task<bool[]> ApplyHotConfigurationAsync(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            IncrementCacheConfigVersion();

            MirrorL2CompressionIntoClientCacheSection();

            var nodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            List<Task<bool>> tasks = new List<Task<bool>>();
            foreach (var node in nodes)
            {
                AsyncOperation asyncOperation;

                try
                {
                    var connectedNode = GetConnection(node.IP);
                    var task = ApplyHotConfigurationAsyncInternal(connectedNode, securityModel, cancellationToken);

                    // Reading Result blocks until this node finishes; a faulted task throws here
                    // and is handled by the catch below as a per-node failure.
                    if (task.Result == true)
                        tasks.Add(task);
                    else
                    {
                        asyncOperation = new AsyncOperation()
                        {
                            Task = task,
                            Type = OperationType.APPLYHOTCONFIGURATION,
                            Name = LocalizedText.Apply_hot_cluter_cache_config_action.FormatText(),
                            Parameters = new string[] { node.IP },
                        };

                        RunningTask.Add(asyncOperation);
                    }
                }
                catch (Exception e)
                {
                    asyncOperation = new AsyncOperation()
                    {
                        Task = Task.FromException(e),
                        Type = OperationType.APPLYHOTCONFIGURATION,
                        Name = LocalizedText.Apply_hot_cluter_cache_config_action.FormatText(),
                        Parameters = new string[] { node.IP },
                    };

                    RunningTask.Add(asyncOperation);
                }
            }

            if (tasks.Count > 0)
            {
                var wholeTasks = Task.WhenAll(tasks);
                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = wholeTasks,
                    Type = OperationType.APPLYHOTCONFIGURATION,
                    Name = LocalizedText.Apply_hot_cluter_cache_config_action.FormatText(),
                    Parameters = new string[] { CacheName }
                };

                RunningTask.Add(asyncOperation);
            }

            return null;
        }

        /// <summary>
        /// Reads versions from every reachable server. If none of them reports a config id, the
        /// cache is registered nowhere and a VersionException lists the configured servers.
        /// Otherwise the local configuration is reloaded from the server with the highest
        /// deployment version.
        /// </summary>
        public override Task ResetCacheConfiguration(SecurityModel securityModel,
                                                CancellationToken cancellationToken)
        {
            var serverInfo = GetConfigurationVersionFromAllServer(cancellationToken);

            if (!Helper.IsConfigIdExist(serverInfo))
            {
                string serversList = Helper.GetNodesString(new ArrayList(_cacheConfiguration.CacheDeployment.Servers.NodesList));
                string[] message = new string[] { CacheName, serversList };
                throw new VersionException(ErrorMessages.GetErrorMessage(ExceptionsCode.CacheNotRegisteredOnServerNode, message), ExceptionsCode.CacheNotRegisteredOnServerNode);
            }

            var server = Helper.GetLatestServer(serverInfo, VersionInfoType.Deployment);
            var latestServerNode = GetConnection(server);

            return ResyncCacheConfigFromServer(latestServerNode, securityModel, cancellationToken);
        }

        /// <summary>
        /// Creates the cache on the servers one at a time, blocking on each result. An exception on
        /// one node is logged, recorded as a CREATECACHE failure and rethrown, so later nodes are
        /// not attempted and earlier nodes keep the cache. Nodes that return false get their own
        /// notifications. When no node returns true the method returns null. Otherwise
        /// distributed-module caches generate their map before the combined notification is added.
        /// </summary>
        public override Task<bool[]> CreateCacheAsync(bool isExistingIndexDirectory, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            List<ServerNode> serverNodes = _cacheConfiguration.CacheDeployment.Servers.NodesList;
            var tasks = new List<Task<bool>>();
            ServerLicenseInfo licenseInfo = _nodeManager.FetchLicenseInfo(cancellationToken, _logger);
            // One RESP port is computed from all server IPs up front, so every node is created
            // with the same port.
            int commonPort = GetCommonRespPort(serverNodes.Cast<ServerNode>().Select(s => s.IP));

            foreach (ServerNode node in serverNodes)
            {
                try
                {
                    var connectedNode = GetConnection(node.IP);
                    // The OS description is captured from the first node reached when it is not
                    // yet known.
                    if(string.IsNullOrEmpty(OSPlatform))
                    {
                        var osInfo = connectedNode.GetHostInfo();
                        OSPlatform = osInfo.ToString();
                    }

                   // The post-action context names this node and the CreatingCache action and is
                   // sent along with the create request.
                   var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, node.IP, PostActionsEnum.CreatingCache);
                   

                    var task = CreateCacheAsyncInternal(connectedNode, securityModel, cancellationToken, licenseInfo, postActionContext, commonPort);
                    if (task.Result == true)
                        tasks.Add(task);
                    else
                    {
                        var asyncOperation = new AsyncOperation()
                        {
                            Task = task,
                            Type = OperationType.APPLYHOTCONFIGURATION,
                            Name = LocalizedText.Apply_hot_cluter_cache_config_action.FormatText(),
                            Parameters = new string[] { node.IP },
                        };

                        RunningTask.Add(asyncOperation);
                        // Failures are also handed to the NodeManager notification list, not only
                        // to RunningTask.
                        NodeManager.Instance.AddNotification(asyncOperation);
                    }
                }
                catch (Exception e)
                {
                    var asyncOperation = new AsyncOperation()
                    {
                        Task = Task.FromException(e),
                        Type = OperationType.CREATECACHE,
                        Name = LocalizedText.Create_cluster_cache_action.FormatText(),
                        Parameters = new string[] { CacheName }
                    };

                    RunningTask.Add(asyncOperation);
                    NodeManager.Instance.AddNotification(asyncOperation);
                    _logger.LogError(e, node.IP + e.Message);
                    throw;
                }
            }

            if (tasks.Count > 0)
            {
                var wholeTask = Task.WhenAll(tasks);
                if(IsDistributedModule(CacheSettings))
                {
                    try
                    {
                        // The map is generated synchronously before success is reported. If
                        // generation fails, the cache removal is started but not awaited. The
                        // error is then rethrown, and the rethrow is caught by the inner catch,
                        // which records a CREATECACHE failure and rethrows once more to the
                        // caller.
                        GenerateMapForCreateCacheAsync(isExistingIndexDirectory, new ArrayList(serverNodes), cancellationToken).Wait();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            RemoveCacheAsync(securityModel, cancellationToken);
                            _logger.LogError(e, "Exception: " + e.Message + " Inner Exception: " + e?.InnerException?.Message);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            AsyncOperation asyncOperation = new AsyncOperation()
                            {
                                Task = Task.FromException(ex),
                                Type = OperationType.CREATECACHE,
                                Name = LocalizedText.Create_cluster_cache_action.FormatText(),
                                Parameters = new string[] { CacheName }
                            };

                            RunningTask.Add(asyncOperation);
                            _logger.LogError(ex, "Exception: " + ex.Message + " Inner Exception: " + ex?.Message);
                            throw;
                        }
                    }
                }
                AsyncOperation createOperation = new AsyncOperation()
                {
                    Task = wholeTask,
                    Type = OperationType.CREATECACHE,
                    Name = LocalizedText.Create_cluster_cache_action.FormatText(),
                    Parameters = new string[] { CacheName }
                };

                RunningTask.Add(createOperation);
                return wholeTask;
            }

            return null;
        }

        /// <summary>
        /// Asks the server node bound to this machine's IP. It returns null rather than a task when
        /// no such node is found.
        /// </summary>
        public Task<bool> IsPlaygroundInstalled(CancellationToken cancellationToken)
        {
            var hostServerNode = Helper.GetBindedIPAddressNode();

            if (hostServerNode == null)
                return null;

            var task = TaskHelper.RunTaskAsync(() =>
            {
                return hostServerNode.CommunicationServer.IsPlayGroundInstalled();
            }, cancellationToken);

            return task;
        }

        public override Task RemoveCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken,
            bool removePersistedData = false)
        {
            // Stop every connected client cache before this cache is removed, so that client caches do not
            // stay behind and reconnect to a non-existent cache. Best effort: a node that cannot be reached
            // simply cannot host a connected client cache.
            foreach (var serverNode in _cacheConfiguration.CacheDeployment.Servers.ServerNodeList)
            {
                // The loop stops at the first node where StopConnectedClientCaches returns true. A
                // false result or an exception moves on to the next node.
                try
                {
                    CacheNode connectedNode = GetConnection(serverNode.IP);
                    if (StopConnectedClientCaches(connectedNode, securityModel))
                        break;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"Could not reach node {serverNode.IP} to stop the client caches of cache '{CacheName}' before removing it.");
                }
            }

            // The removal runs as a chain: stop the cache on all nodes, then handle persistence
            // ownership, then remove the cache from client configs and servers. The last step has
            // OnlyOnRanToCompletion, so if an earlier step faults or is cancelled the final
            // removal does not run and the returned task ends cancelled.
            var task = StopCacheAsync(securityModel, cancellationToken).ContinueWith(e =>
            {
                // Ownership info is removed only for distributed caches with persistence whose
                // persisted data is being kept. When removePersistedData is true the step
                // completes at once, and the flag is passed on to the per-node removal.
                if (!StoreTypeUtil.IsDistributedCacheWithPersistence(CacheSettings.Store) || removePersistedData)
                {
                    return Task.FromResult(true);
                }
                else
                {
                    return RemovePersistenceOwnershipInfoAsync(securityModel, cancellationToken);
                }
            }).Unwrap().ContinueWith(e =>
            {
                return RemoveCacheContinuityAsync(securityModel, cancellationToken, removePersistedData);

            }, TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();

            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.REMOVECACHE,
                Name = LocalizedText.Remove_cluster_cache_action.FormatText(),
                Parameters = new string[] { CacheName }
            };

            RunningTask.Add(asyncOperation);
            return task;
        }

        /// <summary>
        /// Starts the cache node by node and waits for each. Each task is added to the list before
        /// Wait, so a faulted start still faults the combined task. A node whose connection fails
        /// adds no task. Failures are logged and passed to ThrowSecurityExceptionIfOccured; if that
        /// does not throw, the loop continues. RestartCacheAsync sets suppressNotification so that
        /// only its own notification appears.
        /// </summary>
        public override Task StartCacheAsync(SecurityModel securityModel,
                                CancellationToken cancellationToken, bool suppressNotification = false)
        {
            var nodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            var tasks = new List<Task>();
            ServerLicenseInfo licenseInfo = _nodeManager.FetchLicenseInfo(cancellationToken, _logger);

            foreach (var node in nodes)
            {
                try
                {
                    var connectedNode = GetConnection(node.IP);

                    var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, node.IP, PostActionsEnum.StartingNode);
                    var task = StartCacheInternalAsync(connectedNode, securityModel, cancellationToken, licenseInfo, "Cache Server", postActionContext);
                    tasks.Add(task);
                    task.Wait();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, ErrorMessages.GetErrorMessage(ExceptionsCode.CacheNotStartedOnNode, new string[] { CacheName, node.IP }));
                    ThrowSecurityExceptionIfOccured(e, node.IP);
                }
            }

            // When no node produced a task, an already completed task is returned and no
            // notification is added; the per-node errors appear only in the log.
            var allTasks = Task.CompletedTask;
            if (tasks.Count > 0)
            {
                allTasks = Task.WhenAll(tasks);

                if (!suppressNotification)
                {
                    AsyncOperation asyncOperation = new AsyncOperation()
                    {
                        Task = allTasks,
                        Type = OperationType.STARTCACHE,
                        Name = LocalizedText.Start_cluster_cache_action.FormatText(),
                        Parameters = new string[] { CacheName }
                    };

                    RunningTask.Add(asyncOperation);
                }
            }

            return allTasks;
        }

        /// <summary>
        /// Stops the cache on all servers in parallel with no cancellation and collects every
        /// failure. The failures are thrown together as one AggregateException once all nodes are
        /// done. An exception raised inside the catch block instead ends Parallel.ForEach with its
        /// own AggregateException. ChangeNic calls this before rewriting node addresses.
        /// </summary>
        public void StopCacheForNicChange(SecurityModel securityModel)
        {
            var serversNode = _cacheConfiguration.CacheDeployment.Servers;
            if(serversNode == null) {
                throw new Exception("Invalid server node information available in cache configurations.");
            }

            ConcurrentQueue<Exception> exceptions = new ConcurrentQueue<Exception>();

            // Issues stop cache on all nodes in a parallel manner, aggregates any exceptions that occur.
            Parallel.ForEach(serversNode.ServerNodeList, serverNode =>
            {
                try
                {
                    var connectedNode = GetConnection(serverNode.IP);
                    var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, serverNode.IP, PostActionsEnum.StoppingNode);
                    StopCacheInternalAsync(connectedNode, securityModel, CancellationToken.None, false, postActionContext).Wait();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, ErrorMessages.GetErrorMessage(ExceptionsCode.UnableToReachNode, new string[] { serverNode.IP }));
                    ThrowSecurityExceptionIfOccured(e, serverNode.IP);
                    exceptions.Enqueue(e);
                }
            });

            if(exceptions.Count > 0)
            {
                throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Stops node by node and waits for each. Each reachable node's task joins the combined
        /// STOPCACHE notification. A node that fails gets its own STOPNODE error notification after
        /// being passed to ThrowSecurityExceptionIfOccured. As with starting, a run where no node
        /// produced a task returns a completed task.
        /// </summary>
        public override Task StopCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken,
            bool isGracefulShutdown = false, bool suppressNotification = false)
        {
            var nodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            var nodeTasks = new List<Task>();

            foreach (var node in nodes)
            {
                try
                {
                    var connectedNode = GetConnection(node.IP);
                    var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, node.IP, PostActionsEnum.StoppingNode);
                    var task = StopCacheInternalAsync(connectedNode, securityModel, cancellationToken, isGracefulShutdown, postActionContext);
                    nodeTasks.Add(task);
                    task.Wait();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, ErrorMessages.GetErrorMessage(ExceptionsCode.UnableToReachNode,
                        new string[] { node.IP }));
                    ThrowSecurityExceptionIfOccured(e, node.IP);
                    var asyncOperation = new AsyncOperation()
                    {
                        Task = Task.FromException(e),
                        IsError = true,
                        Type = OperationType.STOPNODE,
                        Name  = LocalizedText.Stop_Server_node_in_Cluster_Cache.FormatText(),
                        Parameters = new string[] { CacheName, node.IP }
                    };
                    RunningTask.Add(asyncOperation);
                }
            }

            var allTasks = Task.CompletedTask;
            if (nodeTasks.Count > 0)
            {
                allTasks = Task.WhenAll(nodeTasks);

                if (!suppressNotification)
                {
                    AsyncOperation asyncOperation = new AsyncOperation()
                    {
                        Task = allTasks,
                        Type = OperationType.STOPCACHE,
                        Name = LocalizedText.Stop_cluster_cache_action.FormatText(),
                        Parameters = new string[] { CacheName }
                    };

                    RunningTask.Add(asyncOperation);
                }
            }

            return allTasks;
        }



        /// <summary>
        /// Stops and then starts with inner notifications suppressed, so only the RESTARTCACHE
        /// entry appears. ContinueWith has no options, so the start runs even if the stop faulted.
        /// The outer task is not unwrapped and completes when StartCacheAsync returns. That method
        /// already blocks on each node, so completion still follows the start attempts.
        /// </summary>
        public override Task RestartCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken,
            bool isGracefulShutdown = false)
        {
            var task = StopCacheAsync(securityModel, cancellationToken, false, true);
            task = task.ContinueWith(e =>
            {
                return StartCacheAsync(securityModel, cancellationToken, true);
            });

            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.RESTARTCACHE,
                Name = LocalizedText.Restart_cluster_cache_action.FormatText(),
                Parameters = new string[] { CacheName }
            };

            RunningTask.Add(asyncOperation);
            return task;
        }

        /// <summary>
        /// Deploys to all servers concurrently. A connection failure throws synchronously from the
        /// loop before any notification is registered.
        /// </summary>
        public override Task DeployProvider(Dictionary<string, byte[]> filesData, CancellationToken cancellationToken)
        {
            var nodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            var tasks = new List<Task>();

            foreach (var node in nodes)
            {
                var connectedNode = GetConnection(node.IP);
                tasks.Add(DeployProviderInternalAsync(connectedNode, filesData, cancellationToken));
            }
            var allTasks = Task.WhenAll(tasks);

            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = allTasks,
                Type = OperationType.DEPLOYPROVIDER,
                Name = LocalizedText.Deploy_provider_action.FormatText(),
                Parameters = new string[] { CacheName }
            };

            RunningTask.Add(asyncOperation);
            return allTasks;
        }

        public override Task<Dictionary<string, byte[]>> GetProviders(CancellationToken cancellationToken)
        {
            var nodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            // Providers are read from the first configured server only, so an empty server list or
            // an unreachable first node throws here.
            var node = GetConnection(nodes[0].IP); //Providers should be uniform across all cache server nodes.

            var task = GetProvidersInternalAsync(node, cancellationToken);
            task.Wait();

            // A notification is added only when at least one provider file came back; an empty
            // result is returned silently.
            if(task.Result.Count>0)
            {
                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.GETPROVIDER,
                    Name = LocalizedText.Get_provider_action.FormatText(),
                    Parameters = new string[] { CacheName }
                };

                RunningTask.Add(asyncOperation);
            }
            

            return task;
        }

        /// <summary>
        /// Returns a <see cref="ClientCacheManager"/> for the given client cache config id and node,
        /// if the client cache is already known. If not, creates one on the fly from the node's
        /// configuration of the client cache and caches it.
        /// </summary>
        public ClientCacheManager GetClientCacheManager(string clientCacheConfigId, string clientCacheNodeIp)
        {
            // A match needs both the config id and the node IP to be equal under ordinal,
            // case-sensitive comparison; anything else goes through the create path.
            var existing = _clientCacheManagers.Values
                .Where(ccm => ccm.ConfigId.Equals(clientCacheConfigId) && ccm.ServerIP.Equals(clientCacheNodeIp))
                .FirstOrDefault();

            return existing ?? CreateClientCacheManagerForConnectedNode(clientCacheNodeIp);
        }

        /// <summary>
        /// Creates (and registers) a <see cref="ClientCacheManager"/> for the client cache on the given node
        /// by reading the node's configuration of that client cache.
        /// Returns null if the node is unreachable or has no configuration for the client cache
        /// (e.g. an in-process client cache that runs inside the client itself).
        /// </summary>
        ClientCacheManager CreateClientCacheManagerForConnectedNode(string clientCacheNodeIp)
        {
            // Returns null for a missing node address or when this cache has no client cache name,
            // before any network call.
            if (string.IsNullOrEmpty(clientCacheNodeIp))
                return null;

            string clientCacheName = _cacheConfiguration?.CacheSettings?.ClientCache?.Name;
            if (string.IsNullOrEmpty(clientCacheName))
            {
                _logger?.LogWarning("No client cache is configured on this cache, so none can be resolved for node {0}.", clientCacheNodeIp);
                return null;
            }

            // First lookup under the lock: a manager already registered for this node is returned
            // without contacting the node.
            lock (_clientCacheManagers)
            {
                if (_clientCacheManagers.TryGetValue(clientCacheNodeIp, out var existingManager))
                    return existingManager;
            }

            try
            {
                var nodeManager = NodeManager.Instance.CreateOrGet(clientCacheNodeIp);

                // The configuration fetch runs outside the lock, so a slow node does not block
                // other callers reading the dictionary.
                var clientCacheTask = nodeManager.GetConfigurationAsync(clientCacheName, CancellationToken.None);

                // A timeout returns null and registers nothing, so the next call tries the node
                // again.
                if (!clientCacheTask.Wait(Helper.DefualtTimeout))
                {
                    _logger?.LogWarning("Node {0} did not return the configuration of client cache '{1}' within {2}.", clientCacheNodeIp, clientCacheName, Helper.DefualtTimeout);
                    return null;
                }

                var clientCacheConfig = clientCacheTask.Result;

                if (clientCacheConfig == null)
                {
                    _logger?.LogWarning("Node {0} does not have a configuration for client cache '{1}'; it is most likely in-process.", clientCacheNodeIp, clientCacheName);
                    return null; //the client cache is an in-process one, it runs inside the client and there is no server node to talk to.
                }

                // Second lookup under the lock: if another caller registered a manager for the
                // same node during the fetch, that one is returned and this fetched config is
                // discarded. Each node ends up with one manager.
                lock (_clientCacheManagers)
                {
                    if (_clientCacheManagers.TryGetValue(clientCacheNodeIp, out var existingManager))
                        return existingManager;

                    var clientCacheManager = new ClientCacheManager(clientCacheNodeIp, clientCacheConfig, _nodeManager, _uiCommunicator, _logger);
                    _clientCacheManagers.Add(clientCacheNodeIp, clientCacheManager);

                    return clientCacheManager;
                }
            }
            catch (Exception e)
            {
                // Any failure, including a faulted fetch surfacing through Result, is logged as a
                // warning and ends with null.
                _logger?.LogWarning(e, "Could not reach the client cache '{0}' on node {1} to read its statistics.", clientCacheName, clientCacheNodeIp);
            }

            return null;
        }

        /// <summary>
        /// Asks each configured server node in turn for the client caches connected to this cache.
        /// Nodes that are null, have no IP or are in the availability map are skipped without a
        /// call. The same client may be reported by several servers, so entries are kept by
        /// ClientID, case-insensitively, first report winning. Example: node A reports c1 and c2
        /// and node B reports C1 and c3, giving c1, c2 and c3. A node's error is logged and that
        /// node is skipped.
        /// </summary>
        public async Task<List<ClientCacheNode>> GetConnectedClientCachesAsync(CancellationToken cancellationToken)
        {
            var clientCaches = new List<ClientCacheNode>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            List<ServerNode> configuredNodes = _cacheConfiguration?.CacheDeployment?.Servers?.NodesList;
            if (configuredNodes == null)
            {
                return clientCaches;
            }

            foreach (ServerNode node in configuredNodes)
            {
                if (node == null || string.IsNullOrEmpty(node.IP) || IsNodeUnAvailable(node.IP))
                {
                    continue;
                }

                try
                {
                    CacheNode cacheNode = GetConnection(node.IP);
                    if (cacheNode == null)
                    {
                        continue;
                    }

                    List<ClientCacheNode> connected = await cacheNode
                        .GetConnectedClientCachesAsync(CacheName, cancellationToken);

                    if (connected == null)
                    {
                        continue;
                    }

                    // Client caches are per client (process, server node)
                    foreach (ClientCacheNode clientCache in connected)
                    {
                        if (clientCache != null
                            && !string.IsNullOrEmpty(clientCache.ClientID)
                            && seen.Add(clientCache.ClientID))
                        {
                            clientCaches.Add(clientCache);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(
                        ex,
                        "Could not read the connected client caches of cache '{0}' from node '{1}",
                        CacheName,
                        node.IP);
                }
            }

            return clientCaches;
        }

        #region Cluster Methods
        /// <summary>
        /// Relies on ServerNode equality in List.Contains, probing with a node whose active-mirror
        /// flag is false.
        /// </summary>
        public bool IsNodeAlreadyAdded(string newServer)
        {
            var newNode = new ServerNode(newServer, false);
            return _cacheConfiguration.CacheDeployment.Servers.NodesList.Contains(newNode);
        }
        /// <summary>
        /// For distributed-module caches, every node including the new one must be reachable for
        /// map generation before anything changes. If the node is added to the config, the
        /// deployment version is raised and configuration is applied to all nodes with continuation
        /// true. A chain then updates client server lists, raises the change event, updates the
        /// bridge and deploys providers. The chain and the map generation run after the apply
        /// without being returned. The method returns null when the node was already configured.
        /// </summary>
        public Task AddServerNodeAsync(string serverNode,
                                                        SecurityModel securityModel,
                                                        CancellationToken cancellationToken)
        {
            Task allTasks = null;

            ModuleDistributionGenerator moduleDistribution = null;
            if (IsDistributedModule(CacheSettings))
            {
                moduleDistribution = new ModuleDistributionGenerator(CacheSettings, 1000);
            }

            ArrayList activeNodes = new ArrayList(CacheSettings.CacheDeployment.Servers.NodesList);
            activeNodes.Add(new ServerNode(serverNode, false));
            if(IsDistributedModule(CacheSettings) && moduleDistribution != null && !moduleDistribution.EnsureClusterConnectivity(activeNodes))
            {
                throw new Exception("Failded to add server. All cluster nodes must be available for map generation.");
            }

            if (AddServerNodeInConfig(serverNode))
            {
                IncrementDeploymentVersion();
                var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, serverNode, PostActionsEnum.AddingNode);

                allTasks = ApplyConfigurationAsync(securityModel, cancellationToken, true, false, "Cache Server", false, postActionContext);
                // ContinueWith without options, so every later step runs whatever the outcome of
                // the one before.
                allTasks.ContinueWith(e =>
               {
                   UpdateServerListOnAllClients();

               }).ContinueWith(e =>
               {
                   InvokeCacheChangedEvent(Hook, CacheChangeType.Updated);

               }).ContinueWith(_ =>
               {
                   UpdateBridgeCacheServersList(cancellationToken);
               }).ContinueWith(_ =>
               {
                   DeployProvidersOnNewNode();
               });

                if (IsDistributedModule(CacheSettings))
                {
                    allTasks.ContinueWith(e =>
                    {
                        GenerateMapForAddServerNodeAsync(serverNode, moduleDistribution, cancellationToken);
                    });
                }

                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = allTasks,
                    Type = OperationType.ADDSERVERNODE,
                    Name = LocalizedText.Add_Node_In_ClusterCache_Action.FormatText(),
                    Parameters = new string[] { serverNode, CacheName }
                };

                RunningTask.Add(asyncOperation);
            }
            

            return allTasks;
        }

        /// <summary>
        /// The same connectivity check as adding guards map generation. The connection to the
        /// leaving node is made before the config changes, so a node in the availability map throws
        /// while nothing has been modified. The cache is removed from that node first, and the
        /// remaining nodes receive the new configuration only after that removal. The method
        /// returns both tasks combined; when the node was not configured both are already
        /// completed.
        /// </summary>
        public Task RemoveServerNodeAsync(string serverNode, SecurityModel securityModel, CancellationToken cancellationToken, bool removePersistedData = false)
        {
            Task task = Task.CompletedTask;
            Task applyConfigTask = Task.CompletedTask;

            ModuleDistributionGenerator moduleDistribution = null;
            if (IsDistributedModule(CacheSettings))
            {
                moduleDistribution = new ModuleDistributionGenerator(CacheSettings, 1000);
            }

            ArrayList activeNodes = new ArrayList(CacheSettings.CacheDeployment.Servers.NodesList);
            activeNodes.Remove(new ServerNode(serverNode, false));
            if (IsDistributedModule(CacheSettings) && moduleDistribution != null && !moduleDistribution.EnsureClusterConnectivity(activeNodes))
            {
                throw new Exception("Failded to remove server. All cluster nodes must be available for map generation.");
            }

            var connectedNode = GetConnection(serverNode);
            if (RemoveServerNodeFromConfig(serverNode))
            {
                var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, serverNode, PostActionsEnum.RemovingNode);
                task = RemoveCacheAsyncInternal(connectedNode, securityModel, cancellationToken, removePersistedData, postActionContext);

                IncrementDeploymentVersion();

                applyConfigTask = task.ContinueWith(e =>
                {
                    return ApplyConfigurationAsync(securityModel, cancellationToken, true, false, string.Empty, false, postActionContext);

                }).Unwrap();

                task.ContinueWith(e =>
                {
                    UpdateServerListOnAllClients();

                }).ContinueWith(e =>
                {
                    InvokeCacheChangedEvent(Hook, CacheChangeType.Updated);

                });

                if (IsDistributedModule(CacheSettings))
                {
                    task.ContinueWith(e =>
                    {
                        GenerateMapForRemoveServerNodeAsync(serverNode, moduleDistribution, cancellationToken);
                    });
                }

                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.REMOVESERVERNODE,
                    Name = LocalizedText.Remove_Node_From_ClusterCache_Action.FormatText(),
                    Parameters = new string[] { serverNode, CacheName }
                };

                // The bridge server list is updated synchronously, right after the node leaves the
                // local config, without waiting for the removal.
                UpdateBridgeCacheServersList(cancellationToken);
                RunningTask.Add(asyncOperation);
            }


            return Task.WhenAll(task, applyConfigTask);
        }

        /// <summary>
        /// Stop and start are awaited in sequence with their own notifications suppressed, so only
        /// the RESTARTNODE entry is shown.
        /// </summary>
        public Task RestartServerNodeAsync(string serverNode, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            var task = StopAndStartServerNodeAsync(serverNode, securityModel, cancellationToken);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.RESTARTNODE,
                Name = LocalizedText.Restart_Server_node_in_Cluster_Cache.FormatText(),
                Parameters = new string[] { serverNode, CacheName }
            };

            RunningTask.Add(asyncOperation);
            return task;
        }

        private async Task StopAndStartServerNodeAsync(string serverNode, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            await StopServerNodeAsync(serverNode, securityModel, cancellationToken, true);
            await StartServerNodeAsync(serverNode, securityModel, cancellationToken, _logger, true);
        }
        /// <summary>
        /// GetConnection throws for a node in the availability map, so the null check covers only a
        /// null returned by the node manager; in that case null is returned instead of a task.
        /// </summary>
        public Task BalanceDataOnServerNodeAsync(string serverNode, CancellationToken cancellationToken)
        {
            var connection = GetConnection(serverNode);
            if (connection == null)
                return null;

            return TaskHelper.RunTaskAsync(() =>
            {
                connection.CommunicationServer.BalanceDataloadOnCache(CacheName);
            }, cancellationToken);
        }

        /// <summary>
        /// The _logger parameter hides the field inside this method, so FetchLicenseInfo logs
        /// through the logger the caller passes.
        /// </summary>
        public Task StartServerNodeAsync(string serverNode, SecurityModel securityModel,
            CancellationToken cancellationToken, ILogger _logger, bool suppressNotification = false)
        {
            ServerLicenseInfo licenseInfo = _nodeManager.FetchLicenseInfo(cancellationToken, _logger);
            var connectedNode = GetConnection(serverNode);

            var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, serverNode, PostActionsEnum.StartingNode);
            var task = StartCacheInternalAsync(connectedNode, securityModel, cancellationToken, licenseInfo, "Cache Server", postActionContext);

            if (!suppressNotification)
            {
                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.STARTNODE,
                    Name = LocalizedText.Start_Server_node_in_Cluster_Cache.FormatText(),
                    Parameters = new string[] { CacheName, serverNode }
                };

                RunningTask.Add(asyncOperation);
            }

            return task;
        }

        /// <summary>
        /// Authorisation is checked synchronously first. An unauthorised user gets a
        /// SecurityException before any task or notification is created.
        /// </summary>
        public Task StopServerNodeForMaintenanceAsync(string serverNode, TimeSpan timeout, bool isGracefulShutdown, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            var connectedNode = GetConnection(serverNode);
            if (!connectedNode.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result)
            {
                throw new SecurityException();
            }
           
            var task = TaskHelper.RunTaskAsync(() =>
            {
                return connectedNode.CommunicationServer.StopCacheForMaintenance(CacheName, timeout,
                    isGracefulShutdown, securityModel?.EncryptedUserName, securityModel?.EncryptedPassword);
            }, cancellationToken);

            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.STOPNODEFORMAINTENANCE,
                Name = LocalizedText.Stop_Server_node_for_maintenance.FormatText(),
                Parameters = new string[] { CacheName, serverNode }
            };

            RunningTask.Add(asyncOperation);

            return task;
        }

        /// <summary>
        /// Same as StopServerNodeAsync, except the internal stop is asked to shut down gracefully.
        /// </summary>
        public Task StopServerNodeGracefulAsync(string serverNode, SecurityModel securityModel,
                                                   CancellationToken cancellationToken, bool suppressNotification = false)
        {
            var connectedNode = GetConnection(serverNode);

            var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, serverNode, PostActionsEnum.StoppingNode);
            var task = StopCacheInternalAsync(connectedNode, securityModel, cancellationToken, true, postActionContext);

            if (!suppressNotification)
            {
                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.STOPNODEGRACEFUL,
                    Name = LocalizedText.Stop_Server_node_gracefully_in_Cluster_Cache.FormatText(),
                    Parameters = new string[] { CacheName, serverNode }
                };

                RunningTask.Add(asyncOperation);
            }

            return task;
        }

        public Task StopServerNodeAsync(string serverNode, SecurityModel securityModel,
                                   CancellationToken cancellationToken, bool suppressNotification = false)
        {
            var connectedNode = GetConnection(serverNode);

            var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, serverNode, PostActionsEnum.StoppingNode);
            var task = StopCacheInternalAsync(connectedNode, securityModel, cancellationToken, false, postActionContext);

            if (!suppressNotification)
            {
                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = task,
                    Type = OperationType.STOPNODE,
                    Name = LocalizedText.Stop_Server_node_in_Cluster_Cache.FormatText(),
                    Parameters = new string[] { CacheName, serverNode }
                };

                RunningTask.Add(asyncOperation);
            }

            return task;
        }

        /// <summary>
        /// Looks up the cache's process id on the node, blocking on it, then starts the dump. The
        /// finally block records a TAKEDUMP notification on both success and failure, with IsError
        /// taken from the task's state at that moment.
        /// </summary>
        public Task TakeDumps(string serverNode, SecurityModel securityModel, CancellationToken cancellationToken, bool suppressNotification = false)
        {
            var licenseInfo = _nodeManager.FetchLicenseInfo(cancellationToken, this._logger);
            var connectedNode = GetConnection(serverNode);
            var processIdTask = GetProcessIdInternal(connectedNode, cancellationToken);

            Task takeDumpTask = null;
            try
            {
                takeDumpTask = TakeDumpsInternal(processIdTask.Result, CacheName, connectedNode, cancellationToken);
                return takeDumpTask;
            }
            catch (Exception e)
            {
                takeDumpTask = Task.FromException(e);
                throw;
            }
            finally
            {
                AsyncOperation asyncOperation = new AsyncOperation
                {
                    Task = takeDumpTask,
                    Type = OperationType.TAKEDUMP,
                    Name = LocalizedText.Take_Cache_Dump_From_Server.FormatText(),
                    Parameters = new string[] { CacheName, serverNode },
                    IsError = takeDumpTask.IsFaulted
                };

                RunningTask.Add(asyncOperation);
            }
        }
        /// <summary>
        /// A process id of 0 means the service is not running. An error notification is recorded
        /// and the exception is thrown before any dump is attempted.
        /// </summary>
        public Task TakeServiceDumps(string serviceName, string serverNode, SecurityModel securityModel, CancellationToken cancellationToken, bool suppressNotification = false)
        {
            var licenseInfo = _nodeManager.FetchLicenseInfo(cancellationToken, this._logger);
            var connectedNode = GetConnection(serverNode);
            var processIdTask = GetServiceProcessIdInternal(serviceName, connectedNode, cancellationToken);
            Task takeDumpTask;
            if (processIdTask.Result == 0)
            {
                Exception serviceNotRunningException = new Exception($"The specified process '{serviceName}' is not currently running. Please ensure the process is running before attempting a memory dump.");
                AsyncOperation serviceNotRunningOperation = new AsyncOperation
                {
                    Task = Task.FromException(serviceNotRunningException),
                    Type = OperationType.TAKEDUMP,
                    Name = LocalizedText.Take_Dump_From_Server.FormatText(),
                    Parameters = new string[] { serviceName, serverNode },
                    IsError = true
                };

                RunningTask.Add(serviceNotRunningOperation);
                throw serviceNotRunningException;
            }

            takeDumpTask = null;
            try
            {
                takeDumpTask = TakeDumpsInternal(processIdTask.Result, null, connectedNode, cancellationToken);
                return takeDumpTask;
            }
            catch (Exception e)
            {
                takeDumpTask = Task.FromException(e);
                throw;
            }
            finally
            {
                AsyncOperation asyncOperation = new AsyncOperation
                {
                    Task = takeDumpTask,
                    Type = OperationType.TAKEDUMP,
                    Name = LocalizedText.Take_Dump_From_Server.FormatText(),
                    Parameters = new string[] { serviceName, serverNode },
                    IsError = takeDumpTask.IsFaulted
                };

                RunningTask.Add(asyncOperation);
            }
        }

        /// <summary>
        /// Tries nodes in order, and the first node that answers without throwing decides the
        /// result; the method returns right after it. A true answer also records a
        /// CANNOT_REMOVE_CACHE error naming the bridge. Exceptions move on to the next node. An
        /// empty array or all nodes failing returns false.
        /// </summary>
        public bool IsConnectedToBridge(ServerNode[] serverNodes, out string bridgeName,
            CancellationToken cancellationToken)
        {
            bool result = false;
            bridgeName = null;
            foreach (var node in serverNodes)
            {
                try
                {
                    result = IsConnectedToBridge(node.IP, out bridgeName, cancellationToken);
                    if (result)
                    {
                        AsyncOperation asyncOperation = new AsyncOperation()
                        {
                            Task = Task.FromException(new Exception(ErrorMessages.GetErrorMessage(ExceptionsCode.CacheIsPartOfBridge, new [] { CacheName, bridgeName }))),
                            IsError = true,
                            Type = OperationType.REMOVECACHE,
                            Name = "CANNOT_REMOVE_CACHE",
                            Parameters = new[] { CacheName, bridgeName }
                        };
                        RunningTask.Add(asyncOperation);
                    }
                }
                catch (Exception)
                {
                    continue;
                }

                return result;
            }

            return result;
        }

        /// <summary>
        /// IsFaulted and IsCanceled are read as soon as the task is created. If it has not finished
        /// by then, reading Result waits and rethrows any failure, which the array overload
        /// catches. A null bridge config means the cache belongs to no bridge.
        /// </summary>
        public bool IsConnectedToBridge(string serverName, out string bridgeName, CancellationToken cancellationToken)
        {
            bridgeName = null;
            var connectedNode = GetConnection(serverName);

            var bridgeGetTask = TaskHelper.RunTaskAsync(() =>
            {
                return connectedNode.CommunicationServer.GetBridgeInfo(CacheName);
            }, cancellationToken);

            if (bridgeGetTask.IsFaulted || bridgeGetTask.IsCanceled)
            {
                return false;
            }

            BridgeConfig bridgeConfig = bridgeGetTask.Result;
            if (bridgeConfig == null)
            {
                return false;
            }

            bridgeName = bridgeConfig.Id;
            return true;
        }
        #endregion Cluster Methods

        /// <summary>
        /// Builds or updates the server-side clientCache section from the requested client cache
        /// config. It then applies with continuation false, so the config version rises and an
        /// APPLYCONFIGURATION notification is added. Size defaults to 1024 MB when the request has
        /// no storage element. The type becomes "full-data" only when the requested type matches it
        /// ignoring case, and "regular" otherwise.
        /// </summary>
        public Task CreateClientCacheAsync(CacheServerConfig clientCacheConfig,
            SecurityModel securityModel, string[] refList, bool isSqlQueryAllowed, int clientCacheResyncPoint, bool disableL2FallbackOnMiss,
            CancellationToken cancellationToken)
        {
            bool isHotApply = true;
            if (_cacheConfiguration.CacheSettings.ClientCache == null)
            {
                _cacheConfiguration.CacheSettings.ClientCache = new Config.Dom.ClientCacheConfig();
            }
            Config.Dom.ClientCacheConfig clientCacheSection = _cacheConfiguration.CacheSettings.ClientCache;
            clientCacheSection.Enabled = true;

            clientCacheSection.InProc = clientCacheConfig.CacheSettings.InProc;
            // The data format follows the in-proc flag: "Object" for in-process client caches,
            // "Serialized" for out-of-process ones.
            clientCacheSection.DataFormat = clientCacheSection.InProc ? "Object" : "Serialized";
            //We do it to avoid any chance of client cache and L2 having same name
            //as the client-cache runs in process with the client so a process
            //can end up initializing two different cluster instances having the same name. 
            clientCacheSection.Name = Management.ClientCacheNaming.Derive(CacheName);
            // Example: Storage Size 256 gives "256mb"; missing storage gives "1024mb".
            clientCacheSection.Size = (clientCacheConfig.CacheSettings.Storage?.Size ?? 1024).ToString()+"mb";
            clientCacheSection.Type =
                (clientCacheConfig.CacheSettings.ClientCacheSettings != null
                 && fullDataClientCache.Equals(clientCacheConfig.CacheSettings.ClientCacheSettings.Type,
                     StringComparison.OrdinalIgnoreCase))
                    ? fullDataClientCache
                    : "regular";
            // Eviction is on for full-data caches, when the request has no eviction element, or
            // when the requested policy is enabled.
            bool evicts = clientCacheSection.Type == fullDataClientCache || clientCacheConfig.CacheSettings.EvictionPolicy == null
                          || clientCacheConfig.CacheSettings.EvictionPolicy.Enabled;
            // Eviction and cleanup values come from the L2 config, not from the request; only the
            // on/off decision comes from the request.
            CopyL2EvictionToClientCacheSection(clientCacheSection, evicts);
            MirrorL2CompressionIntoClientCacheSection();

            // This comparison uses ==, so only the exact lowercase type string with a non-empty
            // reference list adds reference datasets.
            if (clientCacheConfig.CacheSettings.ClientCacheSettings?.Type == fullDataClientCache
                && refList != null && refList.Length > 0)
            {
                if (clientCacheSection.RefDatasets == null)
                {
                    // A new RefDatasets container gets an array sized to refList; the loop below
                    // fills it by position.
                    clientCacheSection.RefDatasets = new RefDatasets();
                    clientCacheSection.RefDatasets.RefDataset = new RefDataset[refList.Length];
                }
                for (int i = 0; i < refList.Length; i++)
                    clientCacheSection.RefDatasets.RefDataset[i] = new RefDataset { TypeName = refList[i] };
                clientCacheSection.RefDatasets.Enabled = true;
                // The query flag, L2 fallback flag and resync point apply only to full-data caches
                // with reference datasets.
                clientCacheSection.RefDatasets.FailQueryOnPartialDataset = isSqlQueryAllowed;
                clientCacheSection.RefDatasets.DisableL2FallbackOnMiss = disableL2FallbackOnMiss;
                clientCacheSection.RefDatasets.ResyncPoint = clientCacheResyncPoint;
                isHotApply = true;
            }
            else
            {
                //no change required
                clientCacheSection.RefDatasets = null;
            }
            return ApplyConfigurationAsync(securityModel, cancellationToken,
                false, false, "", isHotApply);
        }

        private void CopyL2EvictionToClientCacheSection(Config.Dom.ClientCacheConfig clientCacheSection, bool evicts)
        {
            var l2Eviction = _cacheConfiguration.CacheSettings.EvictionPolicy;
            var l2Cleanup = _cacheConfiguration.CacheSettings.Cleanup;

            // Full-data caches always evict, whatever the caller asked for.
            if (clientCacheSection.Type == fullDataClientCache)
                evicts = true;

            // The policy name comes from L2 trimmed and lowercased, or "lru" when missing. When
            // eviction is off, the section stores "none" instead. Example: L2 policy " Priority "
            // with evicts true gives "priority"; with evicts false it gives "none".
            string policyName = l2Eviction != null && !string.IsNullOrWhiteSpace(l2Eviction.Policy)
                ? l2Eviction.Policy.Trim().ToLower()
                : "lru";

            clientCacheSection.EvictionPolicy = evicts ? policyName : "none";
            // Ratio, priority and cleanup interval follow L2, with defaults 5, "normal" and 15
            // when missing, blank or not positive.
            clientCacheSection.EvictionRatio = l2Eviction != null && l2Eviction.EvictionRatio > 0
                ? l2Eviction.EvictionRatio
                : 5m;
            clientCacheSection.DefaultPriority = l2Eviction != null && !string.IsNullOrWhiteSpace(l2Eviction.DefaultPriority)
                ? l2Eviction.DefaultPriority.Trim().ToLower()
                : "normal";
            clientCacheSection.CleanupInterval = l2Cleanup != null && l2Cleanup.Interval > 0
                ? l2Cleanup.Interval
                : 15;
        }

        /// <summary>
        /// Does nothing when there is no clientCache section. Otherwise the section mirrors L2
        /// compression: off with no compression element, and a threshold of 100 when it is missing
        /// or not positive.
        /// </summary>
        private void MirrorL2CompressionIntoClientCacheSection()
        {
            var clientCacheSection = _cacheConfiguration.CacheSettings?.ClientCache;
            if (clientCacheSection == null)
                return;

            var compression = _cacheConfiguration.CacheSettings.Compression;
            clientCacheSection.CompressionEnabled = compression != null && compression.Enabled;
            clientCacheSection.CompressionThreshold = compression != null && compression.Threshold > 0
                ? compression.Threshold
                : 100;
        }

        public Task UpdateClientCacheSettingsAsync(long sizeInMB, bool inProc, bool evictionEnabled,
            int pollingIntervalSeconds, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            var clientCacheSection = _cacheConfiguration.CacheSettings?.ClientCache;
            // Throws before any change when the cache has no named client cache.
            if (clientCacheSection == null || string.IsNullOrEmpty(clientCacheSection.Name))
            {
                throw new InvalidOperationException($"Cache '{CacheName}' has no client cache to configure.");
            }

            // Size must be positive and the polling interval must lie in 1 to 300 inclusive.
            // Example: 0 MB or 301 seconds throws, and 300 seconds is accepted.
            if (sizeInMB <= 0)
            {
                throw new ArgumentException("The client cache size must be a positive number of megabytes.");
            }

            if (pollingIntervalSeconds < 1 || pollingIntervalSeconds > 300)
            {
                throw new ArgumentException("The client polling interval must be between 1 and 300 seconds.");
            }

            clientCacheSection.Size = sizeInMB.ToString() + "mb";
            clientCacheSection.InProc = inProc;
            clientCacheSection.DataFormat = inProc ? "Object" : "Serialized";
            // Eviction settings are recopied from L2 on every update, so L2 changes reach the
            // client cache section whenever its settings are saved.
            CopyL2EvictionToClientCacheSection(clientCacheSection, evictionEnabled);
            MirrorL2CompressionIntoClientCacheSection();
            clientCacheSection.PollingInterval = pollingIntervalSeconds;

            return ApplyConfigurationAsync(securityModel, cancellationToken,
                false, false, "", true);
        }

        public Task RemoveClientCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            // The name is read before the section is cleared, because GetClientCacheName reads it
            // from the section and would otherwise fall back to a manager or null.
            string removedName = GetClientCacheName;
            _cacheConfiguration.CacheSettings.ClientCache = null;
            // Continuation false, so this apply also raises the config version and adds its own
            // notification next to REMOVECLIENTCACHE.
            var task = ApplyConfigurationAsync(securityModel, cancellationToken, 
                        false, false, "", true);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.REMOVECLIENTCACHE,
                Name = LocalizedText.Remove_Client_Cache.FormatText(),
                Parameters = new string[] { removedName, CacheName }
            };

            RunningTask.Add(asyncOperation);
            return task;
        }
        public Task SetClientCacheEnabledAsync(bool enabled, SecurityModel securityModel,
            CancellationToken cancellationToken, Task applyTask = null)
        {
            // Throws when there is no named client cache, naming the attempted action.
            var ccCfg = _cacheConfiguration.CacheSettings?.ClientCache;
            if (ccCfg == null || string.IsNullOrEmpty(ccCfg.Name))
            {
                throw new InvalidOperationException($"Cache '{CacheName}' has no client cache to {(enabled ? "enable" : "disable")}.");
            }
            ccCfg.Enabled = enabled;
            // A caller that already has an apply under way passes it as applyTask. Only the flag
            // is then changed locally and no new apply is started; that task is the one reported.
            var task = applyTask ?? ApplyConfigurationAsync(securityModel, cancellationToken,
                        false, false, "", true);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = enabled ? OperationType.ENABLECLIENTCACHE : OperationType.DISABLECLIENTCACHE,
                Name = (enabled ? LocalizedText.Enable_Client_Cache : LocalizedText.Disable_Client_Cache).FormatText(),
                Parameters = new string[] { ccCfg.Name, CacheName }
            };

            RunningTask.Add(asyncOperation);
            return task;
        }
        /// <summary>
        /// For every configured client node: clears the client cache id in that node's client
        /// configuration, marks the node stopped, and stops its out-of-process client cache. The
        /// server configuration is then applied with continuation true. The continuation is not
        /// unwrapped and runs even when a stop failed. The method throws at once when the cache has
        /// no ClientNodes element.
        /// </summary>
        public Task DisableClientCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            ClientNodes nodes = _cacheConfiguration.CacheDeployment.ClientNodes;
            var stopClientCacheTasks = new List<Task>();
            foreach (ClientNode node in nodes.NodesList)
            {
                DisableClientCacheInternal(stopClientCacheTasks, node, securityModel, cancellationToken);
            }
            return Task.WhenAll(stopClientCacheTasks).ContinueWith(e => ApplyConfigurationAsync(securityModel, cancellationToken,
                true, false, "", false));
        }
        /// <summary>
        /// IPs not found among the configured client nodes are skipped silently.
        /// </summary>
        public Task DisableClientCacheAsync(string[] clientNodeIPs, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            var stopClientCacheTasks = new List<Task>();
            foreach (string clientNodeIP in clientNodeIPs)
            {
                ClientNode clientNode = _cacheConfiguration.CacheDeployment.ClientNodes.NodesList.Find(x => x.Name == clientNodeIP);
                if (clientNode != null)
                    DisableClientCacheInternal(stopClientCacheTasks, clientNode, securityModel, cancellationToken);
            }
            return Task.WhenAll(stopClientCacheTasks).ContinueWith(x => ApplyConfigurationAsync(securityModel, cancellationToken,
                true, false, "", false));
        }

        private void DisableClientCacheInternal(List<Task> stopClientCacheTasks, ClientNode clientNode, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            // The node's client configuration is keyed by the lowercased cache name. A
            // configuration without this cache throws KeyNotFoundException out of the caller's
            // loop.
            CacheNode connectedNode = GetConnection(clientNode.Name);
            ClientConfiguration clientConfiguration = GetClientConfiguration(connectedNode);

            clientConfiguration.CacheConfigurationsMap[CacheName.ToLower()].ClientCacheId = string.Empty;
            UpdateClientConfiguration(connectedNode, clientConfiguration);
            clientNode.Status = ClientNodeStatus.Stopped;
            // Only out-of-process client caches are stopped here; in-process ones run inside the
            // client and are turned off by the cleared id alone.
            if (_clientCacheManagers.TryGetValue(clientNode.Name, out ClientCacheManager clientCacheManager))
                if (!clientCacheManager.CacheSettings.CacheSettings.InProc)
                    stopClientCacheTasks.Add(clientCacheManager.StopCacheAsync(securityModel, cancellationToken));
        }

        /// <summary>
        /// Mirror image of DisableClientCacheAsync: sets the client cache id from the section's
        /// name, marks nodes running and starts out-of-process client caches, then applies the
        /// server configuration.
        /// </summary>
        public Task EnableClientCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            ClientNodes nodes = _cacheConfiguration.CacheDeployment.ClientNodes;
            var startClientCacheTasks = new List<Task>();
            foreach (ClientNode node in nodes.NodesList)
            {
                EnableClientCacheInternal(startClientCacheTasks, node, securityModel, cancellationToken);
            }
            return Task.WhenAll(startClientCacheTasks).ContinueWith(e => ApplyConfigurationAsync(securityModel, cancellationToken,
                true, false, "", false));
        }

        public Task EnableClientCacheAsync(string[] clientNodeIPs, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            var startClientCacheTasks = new List<Task>();
            foreach (string clientNodeIP in clientNodeIPs)
            {
                ClientNode clientNode = _cacheConfiguration.CacheDeployment.ClientNodes.NodesList.Find(x => x.Name == clientNodeIP);
                if (clientNode != null)
                    EnableClientCacheInternal(startClientCacheTasks, clientNode, securityModel, cancellationToken);
            }
            return Task.WhenAll(startClientCacheTasks).ContinueWith(x => ApplyConfigurationAsync(securityModel, cancellationToken,
                true, false, "", false));
        }

        /// <summary>
        /// Pushes the given configuration as-is on a background task; clientNode is used only to
        /// label the notification.
        /// </summary>
        public Task ApplyClientNodeConfiguration(Management.ClientConfiguration.Dom.ClientConfiguration clientConfiguration, CacheNode cacheNode,
            string clientNode, CancellationToken cancellationToken)
        {
            var task = TaskHelper.RunTaskAsync(() =>
            {
                UpdateClientConfiguration(cacheNode, clientConfiguration);
            }, cancellationToken);

            AsyncOperation asyncOperation = new AsyncOperation
            {
                Task = task,
                Type = OperationType.APPLYCLIENTNODECONFIGURATION,
                Name = LocalizedText.Apply_config_on_client_node.FormatText(),
                Parameters = new string[] { clientNode, CacheName }
            };

            RunningTask.Add(asyncOperation);

            return task;
        }

        /// <summary>
        /// Same as ApplyClientNodeConfiguration, but resolves the connection itself first, so a
        /// node in the availability map throws before any notification exists.
        /// </summary>
        public Task ConfigureClientNodeSecurity(string clientNode, Management.ClientConfiguration.Dom.ClientConfiguration clientConfiguration, CancellationToken cancellationToken)
        {
            var connectedNode = GetConnection(clientNode);
            var task = TaskHelper.RunTaskAsync(() =>
            {
                UpdateClientConfiguration(connectedNode, clientConfiguration);
            }, cancellationToken);

            AsyncOperation asyncOperation = new AsyncOperation
            {
                Task = task,
                Type = OperationType.APPLYCLIENTNODECONFIGURATION,
                Name = LocalizedText.Apply_config_on_client_node.FormatText(),
                Parameters = new string[] { clientNode, CacheName }
            };

            RunningTask.Add(asyncOperation);

            return task;
        }
        private void EnableClientCacheInternal(List<Task> startClientCacheTasks, ClientNode clientNode, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            CacheNode connectedNode = GetConnection(clientNode.Name);
            ClientConfiguration clientConfiguration = GetClientConfiguration(connectedNode);
            // With no clientCache section the id becomes null.
            clientConfiguration.CacheConfigurationsMap[CacheName.ToLower()].ClientCacheId = _cacheConfiguration.CacheSettings.ClientCache?.Name;
            UpdateClientConfiguration(connectedNode, clientConfiguration);
            clientNode.Status = ClientNodeStatus.Running;
            if (_clientCacheManagers.TryGetValue(clientNode.Name, out ClientCacheManager clientCacheManager))
                if (!clientCacheManager.CacheSettings.CacheSettings.InProc)
                    startClientCacheTasks.Add(clientCacheManager.StartCacheAsync(securityModel, cancellationToken));
        }

        /// <summary>
        /// Builds the prioritized server list once and pushes it to every client node. The local
        /// copy is updated too, keyed by CacheName as given. A client node that cannot be reached
        /// throws out of the loop, so later clients keep their old list.
        /// </summary>
        private void UpdateServerListOnAllClients()
        {
            if (IsAnyClientNodeExist)
            {
                var servers = GetPrioritizedServerList();

                foreach (ClientNode clientNode in _cacheConfiguration.CacheDeployment.ClientNodes.NodesList)
                {
                    UpdateServerListOnClient(clientNode.Name, servers);
                }

                //if any node is selected, then it should also update the local configuration
                if (_clientConfiguration != null)
                    _clientConfiguration.CacheConfigurationsMap[CacheName].ServersPriorityList = servers;
            }
        }
        private void
            UpdateServerListOnClient(
                string clientNodeIP,
                Dictionary<int, CacheServer> serverPriorityList,
                PostActionContext postActionContext = null)
        {
            var connectedNode = GetConnection(clientNodeIP);
            // The list is sent with "0" as the third argument and the optional post-action
            // context.
            connectedNode.CommunicationServer.UpdateClientServersList(CacheName, new CacheServerList(serverPriorityList), "0", postActionContext);
        }

        /// <summary>
        /// Throws ClientNodeNotFound when there is no ClientNodes element or it holds no node.
        /// </summary>
        private void ValidateClientNodesAvailability()
        {
            ClientNodes clients = _cacheConfiguration.CacheDeployment.ClientNodes;

            if (clients == null || clients.NodesList.Count < 1)
            {
                throw new Exception(ErrorMessages.GetErrorMessage(ExceptionsCode.ClientNodeNotFound));
            }
        }

        /// <summary>
        /// With no ClientNodes element nothing is checked. If the section already names a client
        /// cache, ClientCacheAlreadyExist is thrown. Otherwise each client node is asked whether a
        /// cache with the proposed name already exists there.
        /// </summary>
        public void VerifyNoClientCacheExists(string clientCacheName, CancellationToken cancellationToken)
        {
            ClientNodes clients = _cacheConfiguration.CacheDeployment.ClientNodes;
            if (clients != null)
            {
                if (!string.IsNullOrEmpty(_cacheConfiguration.CacheSettings.ClientCache?.Name))
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(ExceptionsCode.ClientCacheAlreadyExist, new string[] { _cacheConfiguration.CacheSettings.ClientCache?.Name }));
                }
                else
                {
                    foreach (ClientNode client in clients.NodesList)
                    {
                        ValidateSameCacheNameExistance(client.Name, clientCacheName, cancellationToken);
                    }
                }
            }
        }

        private void ValidateSameCacheNameExistance(string nodeIP, string cacheName, CancellationToken cancellationToken)
        {
            var connectedNode = GetConnection(nodeIP);
            // Blocks on the node's answer; a true answer throws CacheNameAlreadyExistOnNode naming
            // the cache and node.
            if (connectedNode.IsCacheAlreadyExistAsync(cacheName, cancellationToken).Result)
            {
                throw new Exception(ErrorMessages.GetErrorMessage(ExceptionsCode.CacheNameAlreadyExistOnNode, new string[] { cacheName, nodeIP }));
            }
        }

        #region Stats

        /// <summary>
        /// Builds a health report from nodes where the cache is running; stopped nodes are left out
        /// of the list. Each running node's cluster statistics give the members it sees.
        /// totalNodesInCache is the largest view found. A node is FullyConnected when it sees every
        /// other member and PartialConnected when it sees fewer. Example: a three-node cluster
        /// gives a view of 3; a node that sees two peers is FullyConnected, one that sees one peer
        /// is PartialConnected. There is no try/catch, so an unreachable node throws out of the
        /// method.
        /// </summary>
        public CacheHealthStatus GetCacheHealthStats(CancellationToken cancellationToken)
        {
            int totalNodesInCache = 0;

            CacheHealthStatus cacheHealthStatus = new CacheHealthStatus();
            cacheHealthStatus.CacheName = CacheName;
            cacheHealthStatus.Topology = Helper.GetCacheTopology(_cacheConfiguration.CacheSettings.CacheTopology.CacheType);
            // The cache counts as Stopped until any node reports it running.
            cacheHealthStatus.Status = CacheStatus
                .Stopped; //By Default we set status to stop. If any of the node on which the cache is running, change the status to running

            List<CacheNodeStatus> cacheServerNodesStatus = new List<CacheNodeStatus>();
            foreach (var node in _cacheConfiguration.CacheDeployment.Servers.ServerNodeList)
            {
                CacheNodeStatus cacheNodeStatus = new CacheNodeStatus();
                cacheNodeStatus.NodeInfo = new RuntimeServerNode();
                cacheNodeStatus.NodeInfo.ServerIP = node.IP;
                cacheNodeStatus.NodeInfo.Port = _cacheConfiguration.CacheSettings.CacheTopology.ClusterSettings
                    .Channel.TcpPort;

                var connectedNode = GetConnection(node.IP);
                cacheNodeStatus.LicenseInfo = connectedNode.GetServerLicenseInfoAsync(cancellationToken).Result;
                cacheNodeStatus.OSInfo = connectedNode.GetHostInfo();

                if (IsCacheRuuningAsync(connectedNode, cancellationToken).Result)
                {
                    ClusterCacheStatistics clusterCacheStatistics =
                        GetCacheStatisticsAsync(connectedNode, cancellationToken).Result as
                            ClusterCacheStatistics;

                    List<RuntimeServerNode> connectedNodes = new List<RuntimeServerNode>();

                    cacheHealthStatus.Status = CacheStatus.Running;
                    cacheNodeStatus.ConnectivityStatus = ConnectivityStatus.Connected;
                    cacheNodeStatus.NodeInfo.IsReplica = clusterCacheStatistics.LocalNode.IsStartedAsMirror;

                    int nodesInView = 0;
                    foreach (NodeInfo nodes in clusterCacheStatistics.Nodes)
                    {
                        RuntimeServerNode serverNode = new RuntimeServerNode();
                        // The local node is left out of the peer list, so a fully connected node
                        // lists total minus one peers.
                        if (!clusterCacheStatistics.LocalNode.Address.Equals(nodes.Address))
                        {
                            serverNode.ServerIP = nodes.Address.IpAddress.ToString();
                            serverNode.Port = nodes.Address.Port;
                            if (nodes.IsStartedAsMirror)
                            {
                                serverNode.IsReplica = true;
                            }

                            connectedNodes.Add(serverNode);
                        }

                        cacheNodeStatus.ConnectedNodes = connectedNodes.ToArray();

                        // Partitioned-replicas statistics count two members per node, one for the
                        // node and one for its replica.
                        if (clusterCacheStatistics.ClassName == "partitioned-replicas-server")
                        {
                            nodesInView = nodesInView + 2;
                        }
                        else
                        {
                            nodesInView = nodesInView + 1;
                        }
                    }

                    totalNodesInCache = Math.Max(totalNodesInCache, nodesInView);
                    cacheServerNodesStatus.Add(cacheNodeStatus);
                }
            }

            for (int i = 0; i < cacheServerNodesStatus.Count; i++)
            {
                NodeStatus serverNode = cacheServerNodesStatus[i];
                if (serverNode.ConnectedNodes != null)
                {
                    if (serverNode.ConnectedNodes.Length == (totalNodesInCache - 1))
                    {
                        serverNode.ConnectivityStatus = ConnectivityStatus.FullyConnected;
                    }
                    else if (serverNode.ConnectedNodes.Length < (totalNodesInCache - 1))
                    {
                        serverNode.ConnectivityStatus = ConnectivityStatus.PartialConnected;
                    }
                }
            }

            cacheHealthStatus.CacheServerNodesStatus = cacheServerNodesStatus;
            return cacheHealthStatus;
        }

        /// <summary>
        /// Unlike GetCacheHealthStats, every configured node appears in the result, and failures
        /// feed the availability map instead of throwing. A node already marked is listed with only
        /// its IP. A running node is Connected and makes the cache Running. A stopped node that
        /// still has a configuration version is NotConnected. Anything else, including an
        /// exception, counts as unavailable.
        /// </summary>
        public CacheHealthStatus GetCacheStats(CancellationToken cancellationToken, bool getLatestInfo = false)
        {
            CacheHealthStatus cacheHealthStatus = new CacheHealthStatus();
            cacheHealthStatus.CacheName = CacheName;
            cacheHealthStatus.Topology = Helper.GetCacheTopology(_cacheConfiguration.CacheSettings.CacheTopology.CacheType);
            cacheHealthStatus.Status = CacheStatus.Stopped; //By Default we set status to stop. If any
                                                            //of the node on which the cache is running,
                                                            //change the status to running

            List<CacheNodeStatus> cacheServerNodesStatus = new List<CacheNodeStatus>();
            ServerNode[] serverNodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;

            cacheHealthStatus.CacheServerNodesStatus = new List<CacheNodeStatus>();
            foreach (var node in serverNodes)
            {
                CacheNodeStatus cacheNodeStatus = new CacheNodeStatus();
                cacheNodeStatus.NodeInfo = new RuntimeServerNode();

                if (IsNodeUnAvailable(node.IP))
                {
                    cacheNodeStatus.NodeUnavailable = true;
                    cacheNodeStatus.NodeInfo.ServerIP = node.IP;
                    cacheHealthStatus.CacheServerNodesStatus.Add(cacheNodeStatus);
                }
                else
                {
                    cacheNodeStatus.NodeUnavailable = false;
                    cacheNodeStatus.NodeInfo.ServerIP = node.IP;
                    cacheNodeStatus.NodeInfo.Port = _cacheConfiguration.CacheSettings.CacheTopology.ClusterSettings
                        .Channel.TcpPort;

                    try
                    {

                        // Connects through the node manager with the configured poll time instead
                        // of GetConnection; the availability map was already checked above.
                        var connectedNode = _nodeManager.CreateOrGet(node.IP, null, ManagementConfiguration.GetPollTime());
                        try
                        {
                            if (IsCacheRuuningAsync(connectedNode, cancellationToken).Result)
                            {
                                MarkNodeAvailable(node.IP);

                                List<RuntimeServerNode> connectedNodes = new List<RuntimeServerNode>();

                                cacheHealthStatus.Status = CacheStatus.Running;
                                cacheNodeStatus.ConnectivityStatus = ConnectivityStatus.Connected;
                                // For clustered caches, maintenance state is queried from running
                                // nodes until one reports it, and is not asked again after that.
                                if (!cacheHealthStatus.IsUnderMaintenance && cacheHealthStatus.Topology == Runtime.CacheManagement.CacheTopology.Clustered)
                                {
                                    cacheHealthStatus.IsUnderMaintenance = IsClusterUnderMaintenance(connectedNode, cancellationToken).Result;
                                }
                            }
                            else if(connectedNode.CommunicationServer.GetConfigurationVersion(CacheName) != null)
                            {
                                cacheNodeStatus.ConnectivityStatus = ConnectivityStatus.NotConnected;
                            }
                            else
                            {
                                cacheNodeStatus.NodeUnavailable = true;
                            }

                        }
                        catch (Exception)
                        {
                            // A failure while probing the cache marks the node unavailable for a
                            // minute, but the license lookup below is still attempted.
                            cacheNodeStatus.NodeUnavailable = true;
                            MarkNodeUnavailable(node.IP);
                        }

                        // getLatestInfo is forwarded to the license lookup; a failure here lands
                        // in the outer catch and also marks the node.
                        cacheNodeStatus.LicenseInfo = connectedNode.GetServerLicenseInfoAsync(cancellationToken, getLatestInfo).Result;

                    }
                    catch (Exception)
                    {
                        cacheNodeStatus.NodeUnavailable = true;
                        MarkNodeUnavailable(node.IP);
                    }
                    cacheHealthStatus.CacheServerNodesStatus.Add(cacheNodeStatus);
                }

            }

            return cacheHealthStatus;
        }
        /// <summary>
        /// Turns GetCacheStats into ServerStatus entries. The node status is the connectivity enum
        /// name, and any name containing "CacheStoped" becomes "Stopped". Unavailable nodes show
        /// "Unavailable" and their bare IP instead of a looked-up name and a license status. Every
        /// entry carries the same cluster-wide maintenance flag.
        /// </summary>
        public ArrayList GetServerStatus(bool getLatestInfo = false)
        {
            CacheHealthStatus healthStats = GetCacheStats(default(CancellationToken), getLatestInfo);

            ArrayList serverInfos = new ArrayList();
             
                foreach (CacheNodeStatus cacheNodeStatus in healthStats.CacheServerNodesStatus)
                {
                    ServerStatus serverStatus = new ServerStatus();
                    serverStatus.NodeIP = cacheNodeStatus.NodeInfo.ServerIP;
                    serverStatus.NodeStatus = cacheNodeStatus.ConnectivityStatus.ToString();

                    if (!cacheNodeStatus.NodeUnavailable)
                    {
                        serverStatus.NodeIpAndName = GetNodeIpAndName(serverStatus.NodeIP);
                    }
                    else
                    {
                        serverStatus.NodeIpAndName = cacheNodeStatus.NodeInfo.ServerIP;
                    }

            serverStatus.LicenseType = cacheNodeStatus.LicenseInfo?.LicenseType.ToString();
                    if (serverStatus.NodeStatus.Contains("CacheStoped"))
                    {
                        serverStatus.NodeStatus = "Stopped";
                    }

                    if (!cacheNodeStatus.NodeUnavailable)
                    {
                        serverStatus.LicenseStatus = Helper.GetLicenseStatusMessage(cacheNodeStatus.LicenseInfo);
                    }
                    else
                    {
                        serverStatus.NodeStatus = "Unavailable";
                    }

                serverStatus.isClusterUnderMaintenance = healthStats.IsUnderMaintenance;
                serverInfos.Add(serverStatus);
            }
            return serverInfos;
        }
        /// <summary>
        /// Reports each configured client node with its stored status. It is marked unavailable
        /// only when the probe fails with a message containing one of three connection texts. Any
        /// other error leaves it listed as available.
        /// </summary>
        public Dictionary<string, ClientStatus> GetClientNodeStatus(SecurityModel securityModel)
        {
            Dictionary<string, ClientStatus> clientStatus = new Dictionary<string, ClientStatus>();
            List<ClientStatus> clientInfoStatuses = new List<ClientStatus>();
            var clientNodes = _cacheConfiguration.CacheDeployment.ClientNodes?.Nodes;

            if (clientNodes != null)
                foreach (var clientNode in clientNodes)
                {
                    ClientStatus cacheNodeStatus = new ClientStatus();
                    cacheNodeStatus.NodeUnavailable = false;
                    cacheNodeStatus.NodeIP = clientNode.Name;
                    cacheNodeStatus.NodeStatus = clientNode.Status.ToString();

                    try
                    {
                        var connectedNode = _nodeManager.CreateOrGet(clientNode.Name, null, ManagementConfiguration.GetPollTime());
                        VerifyClientNodeOS(clientNode.Name, connectedNode, securityModel);
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("No connection could be made because the target machine actively refused it")
                            || ex.Message.Contains("Cannot open Service Control Manager on computer")
                            || ex.Message.Contains("NCache service could not be contacted on node"))
                        {
                            cacheNodeStatus.NodeUnavailable = true;
                        }
                    }

                    clientStatus.Add(clientNode.Name, cacheNodeStatus);
                }

            return clientStatus;
        }

        /// <summary>
        /// Returns false for a null IP. Otherwise the OS check runs on a background task and is
        /// waited for up to the poll time in seconds. A timeout throws UnableToReachNode, and a
        /// faulted task makes Wait throw. The value VerifyOSUser returns is not inspected.
        /// </summary>
        public bool VerifyClientNodeOS(string clientNodeIp, CacheNode connection, SecurityModel securityModel)
        {
            if (clientNodeIp == null)
                return false;

            //Verify that the target OS is supported for the Client Node Config Operations
            var task = TaskHelper.RunTaskAsync(() =>
            {
                return connection.CommunicationServer.VerifyOSUser(clientNodeIp, securityModel?.EncryptedUserName,
                    securityModel?.EncryptedPassword);
            }, default).Wait(TimeSpan.FromSeconds(ManagementConfiguration.GetPollTime()));

            if (!task)
            {
                throw new Exception(ErrorMessages.GetErrorMessage(ExceptionsCode.UnableToReachNode, new[] { clientNodeIp }));
            }

            return true;
        }

        /// <summary>
        /// True when at least one entry has the exact status "Connected", the only connected value
        /// GetCacheStats sets.
        /// </summary>
        public bool GetNodeStatus(ArrayList serverInfos)
        {
            bool result = false;
            foreach (ServerStatus serverStatus in serverInfos)
            {
                if (serverStatus.NodeStatus == "Connected")
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Takes the first server for which GetConnection succeeds. Nodes that throw, including
        /// ones in the availability map, are skipped. Returns "N/A" when none connects.
        /// </summary>
        public override string GetOSPlatForm()
        {
            CacheNode connectedNode = null;
            int totalServers = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList.Count();

            for (int i = 0; i < totalServers; i++)
            {
                ServerNode node = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList[i];
                try
                {
                    connectedNode = GetConnection(node.IP);
                }
                catch (Exception)
                {
                    continue;
                }

                break;
            }

            return connectedNode != null ? connectedNode.GetHostInfo().ToString() : "N/A";
        }
        #endregion

        #region Maintenance

        /// <summary>
        /// Compares the local config id, config version and deployment version with each server
        /// that answered; unreachable nodes are absent and not checked. The first mismatch is
        /// returned, checked in this order: missing id, different id, newer deployment on the
        /// server, newer config on the server. A local version higher than a server's still counts
        /// as in sync. Code 0 means in sync, and MakeNodeActive treats any code above 0 as failure.
        /// </summary>
        public ValidationInfo ValidateConfigSynchronization(CancellationToken cancellationToken)
        {
            var serverInfo =
                GetConfigurationVersionFromAllServer(cancellationToken);

            var configId = this._cacheConfiguration.ConfigID;
            var configVersion = this._cacheConfiguration.ConfigVersion;
            var deploymentVersion = this._cacheConfiguration.CacheDeployment.DeploymentVersion;

            foreach (var config in serverInfo)
            {
                var serverIP = config.Key;
                var versions = config.Value;

                var serverConfigId = versions.ConfigID;
                var serverConfigVersion = versions.ConfigVersion;
                var serverDeploymentVersion = versions.DeploymentVersion;

                // A node without the id is told apart from a cache registered nowhere: if no node
                // reports an id, every server is listed; otherwise only this node is named.
                if (string.IsNullOrEmpty(serverConfigId))
                {
                    string message = string.Empty;
                    if (!Helper.IsConfigIdExist(serverInfo))
                    {
                        string serversList = Helper.GetNodesString(new ArrayList(this._cacheConfiguration.CacheDeployment.Servers.NodesList));
                        message = ErrorMessages.GetErrorMessage(ExceptionsCode.CacheNotRegisteredOnServerNode, new string[] { CacheName, serversList });
                        return new ValidationInfo(ExceptionsCode.CacheNotRegisteredOnServerNode, message, "");
                    }

                    message = $"Cache '{CacheName}' not registered on target node '{serverIP}'.";
                    return new ValidationInfo(ExceptionsCode.CacheNotFoundOnNode, message, serverIP);
                }

                // Config ids are compared ignoring case, and a different id returns at once
                // without version checks.
                if (!configId.Equals(serverConfigId, StringComparison.InvariantCultureIgnoreCase))
                {
                    var message = ErrorMessages.GetErrorMessage(ExceptionsCode.DifferentConfigIdFound, new string[] { CacheName, serverIP});
                    return new ValidationInfo(ExceptionsCode.DifferentConfigIdFound, message, "");
                }

                // Check deployment changes, if current version is less than received version
                // means cache configuration is not in sync.
                if (deploymentVersion < serverDeploymentVersion)
                {
                    // Example: local deployment version 3 and a server at 4 gives
                    // DifferentDeploymentIdFound; local 4 and server 3 passes this check.
                    return new ValidationInfo(ExceptionsCode.DifferentDeploymentIdFound, "Cache is not synchronized across server nodes.", "");
                }

                if (configVersion < serverConfigVersion)
                {
                    return new ValidationInfo(ExceptionsCode.DifferentVersionIdFound, "Cache is not synchronized across server nodes.", "");
                }
            }

            return new ValidationInfo(0, "Cache is in sync across all server nodes.", "");
        }

        /// <summary>
        /// The reload options pull the configuration from the server with the newest deployment or
        /// config version. OverrideConfig instead takes the highest version seen, writes it locally
        /// and pushes the local configuration with continuation true. In every case the client
        /// cache managers are then rebuilt from scratch, so managers made on demand before the call
        /// are dropped.
        /// </summary>
        public async Task SynchronizeConfiguration(SecurityModel securityModel, CancellationToken cancellationToken, ConfigurationVersionOption configurationVersionOption)
        {
            var serverInfo = GetConfigurationVersionFromAllServer(cancellationToken);

            switch (configurationVersionOption)
            {
                case ConfigurationVersionOption.ReloadDeployment:
                    var server = Helper.GetLatestServer(serverInfo, VersionInfoType.Deployment);
                    var latestServerNode = GetConnection(server);
                    await ResyncCacheConfigFromServer(latestServerNode, securityModel, cancellationToken);
                    break;

                case ConfigurationVersionOption.ReloadConfig:
                    var serverConfig = Helper.GetLatestServer(serverInfo, VersionInfoType.Config);
                    var latestServerConfigNode = GetConnection(serverConfig);
                    await ResyncCacheConfigFromServer(latestServerConfigNode, securityModel, cancellationToken);
                    break;

                case ConfigurationVersionOption.OverrideConfig:
                    var version = Helper.GetLatestVersion(serverInfo);

                    UpdatedLatestConfigVersion(version);
                    await ApplyConfigurationAsync(securityModel, cancellationToken, true);
                    break;
            }

            _clientCacheManagers = new Dictionary<string, ClientCacheManager>();

            if (_cacheConfiguration != null && _cacheConfiguration.CacheDeployment != null && _cacheConfiguration.CacheDeployment.ClientNodes != null)
            {
                if (!string.IsNullOrEmpty(_cacheConfiguration.CacheSettings.ClientCache?.Name))
                    AddExistingClientCache();
            }
        }

        /// <summary>
        /// Asks every server in parallel to leave maintenance mode. It connects through the node
        /// manager directly, so the availability map is neither checked nor updated.
        /// </summary>
        public Task<bool[]> ExitMaintenanceMode(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            var connectedNodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            List<Task<bool>> exitMaintenanceTasks = new List<Task<bool>>();
            foreach (var serverNode in connectedNodes)
            {
                var connectedNode = _nodeManager.CreateOrGet(serverNode.IP);
                var exitMaintenanceTask = TaskHelper.RunTaskAsync(() =>
                {
                    return connectedNode.CommunicationServer.ExitMaintenanceMode(CacheName, securityModel?.EncryptedUserName, securityModel?.EncryptedPassword);
                }, cancellationToken);

                exitMaintenanceTasks.Add(exitMaintenanceTask);
            }

            var allTasks = Task.WhenAll(exitMaintenanceTasks);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = allTasks,
                Type = OperationType.EXITMAINTENANCEMODE,
                Name = LocalizedText.Exit_maintenance_mode.FormatText(),
                Parameters = new string[] { CacheName }
            };

            RunningTask.Add(asyncOperation);

            return allTasks;
        }

        #endregion

        /// <summary>
        /// Collects a perfmon CSV from each server and, when a client cache is named, from each
        /// client node under the client cache name. All the CSVs are then converted to one BLG
        /// synchronously. A conversion failure is logged and recorded twice: once by the catch
        /// block and once by the following notification, which carries the same faulted task. With
        /// no CSV collected, a completed task is returned with no notification.
        /// </summary>
        public override Task SavePerfmonLogs(string filePath, CancellationToken cancellation)
        {
            var nodeIPs = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            List<string> csvFilesPath = new List<string>();

            foreach (var node in nodeIPs)
            {
                SavePerfmonLogsOfNode(node.IP, CacheName, filePath, csvFilesPath, RunningTask, cancellation);
            }

            if (_cacheConfiguration.CacheDeployment.ClientNodes != null)
            {
                if (!string.IsNullOrEmpty(_cacheConfiguration.CacheSettings.ClientCache?.Name))
                {
                    string clientCacheName = _cacheConfiguration.CacheSettings.ClientCache?.Name;
                    foreach (var node in _cacheConfiguration.CacheDeployment.ClientNodes.Nodes)
                    {
                        SavePerfmonLogsOfNode(node.Name, clientCacheName, filePath, csvFilesPath, RunningTask, cancellation);
                    }
                }
            }

            var task = Task.CompletedTask;
            if (csvFilesPath.Count > 0)
            {
                try
                {
                    task = ConvertToBLG(csvFilesPath, filePath, cancellation);
                    task.Wait();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error While Converting csv files to BLG.");
                    RunningTask.Add(new AsyncOperation
                    {
                        Task = Task.FromException(ex),
                        Type = OperationType.SAVEPERFMONLOGS,
                        Name = LocalizedText.Save_perfmon_log.FormatText(),
                        Parameters = new string[] { CacheName, filePath },
                    });

                }

                AsyncOperation asyncOperation = new AsyncOperation
                {
                    Task = task,
                    Type = OperationType.SAVEPERFMONLOGS,
                    Name = LocalizedText.Save_perfmon_log.FormatText(),
                    Parameters = new string[] { CacheName, filePath }
                };

                RunningTask.Add(asyncOperation);
            }

            return task;
        }

        /// <summary>
        /// Single-node version. A client node uses the client cache name only when one is
        /// configured, and falls back to this cache's name otherwise.
        /// </summary>
        public Task SavePerfmonLogs(string nodeIP, string filePath, bool isClientNode, CancellationToken cancellationToken)
        {
            List<string> csvFilesPath = new List<string>();
            if (isClientNode && !string.IsNullOrEmpty(_cacheConfiguration.CacheSettings.ClientCache?.Name))
            {
                string clientCacheName = _cacheConfiguration.CacheSettings.ClientCache?.Name;
                SavePerfmonLogsOfNode(nodeIP, clientCacheName, filePath, csvFilesPath, RunningTask, cancellationToken);
            }
            else
            {
                SavePerfmonLogsOfNode(nodeIP, CacheName, filePath, csvFilesPath, RunningTask, cancellationToken);
            }
            var task = Task.CompletedTask;
            if (csvFilesPath.Count > 0)
            {
                try
                {
                    task = ConvertToBLG(csvFilesPath, filePath, cancellationToken);
                    task.Wait();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error While Converting csv files to BLG.");
                    RunningTask.Add(new AsyncOperation
                    {
                        Task = Task.FromException(ex),
                        Type = OperationType.SAVENODEPERFMONLOGS,
                        Name = LocalizedText.Save_node_perfmon_log.FormatText(),
                        Parameters = new string[] { nodeIP, filePath },
                    });
                }

                AsyncOperation asyncOperation = new AsyncOperation
                {
                    Task = task,
                    Type = OperationType.SAVENODEPERFMONLOGS,
                    Name = LocalizedText.Save_node_perfmon_log.FormatText(),
                    Parameters = new string[] { nodeIP, filePath }
                };

                RunningTask.Add(asyncOperation);
            }

            return task;
        }

        /// <summary>
        /// Runs the NIC change as a fixed sequence: update the service's bound IPs, stop the cache
        /// everywhere, raise both versions, rewrite the server address in config and push it, then
        /// restart the service and cache. A failure before the restart step stops the sequence and
        /// returns null. A failure in the restart step alone returns false with a manual-restart
        /// message. Success returns true.
        /// </summary>
        public bool? ChangeNic(string serverIp, (string newClusterIP, string previousClusterIP) clusterBindedIps,
            (string newClientIP, string previousClientIP) clientBindedIps, SecurityModel securityModel)
        {
            // The notifications are built on this already-started empty task. Success and failure
            // texts are identical, so the same message appears whichever state the task ends in.
            Task task = Task.Run(() => { });

            void UpdateNotification(Task task, string successMessage, string failureMessage)
            {
                RunningTask.Add(new MessageDefinedAsyncOperation(task)
                {
                    SuccessMessage = successMessage,
                    FailureMessage = failureMessage
                });
            }

            // A default CancellationToken can never be cancelled, so none of the steps below can
            // be cancelled.
            var cts = new CancellationToken();

            try
            {
                var cacheNode = NodeManager.Instance.CreateOrGet(serverIp);

                if(cacheNode == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(ExceptionsCode.UnableToReachNode, [serverIp]));
                }
                

                // The cluster and client port-range keys each map to the new IP the service should
                // bind for that channel.
                Hashtable bindedIps = new Hashtable() {
                    { Management.CacheServer.Channel.CLUSTER_PORT_RANGE, clusterBindedIps.newClusterIP },
                    { Management.CacheServer.Channel.CLIENT_PORT_RANGE, clientBindedIps.newClientIP }
                };

                cacheNode.UpdateBindedIpAsync(new BindedIpMap(bindedIps), cts).Wait();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);

                UpdateNotification(task, $"Failed to update service configuration at node '{serverIp}'. Reason : {e.Message}",
                    $"Failed to update service configuration at node '{serverIp}'. Reason : {e.Message}");

                UpdateNotification(task, $"Cannot carry out change IP binding operation any further.",
                    $"Cannot carry out change IP binding operation any further.");
                return null;
            }

            try
            {
                StopCacheForNicChange(securityModel);
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                e = Helper.GetInnerMostExceptionIfThere(e);

                UpdateNotification(task, $@"Failed to stop cache '{CacheName}' for further configuration changes. Reason : {e.Message}",
                    $@"Failed to stop cache '{CacheName}' for further configuration changes. Reason : {e.Message}");

                UpdateNotification(task, $"Cannot carry out change IP binding operation any further.",
                    $"Cannot carry out change IP binding operation any further.");

                return null;
            }

            try
            {
                IncrementDeploymentVersion();
                IncrementCacheConfigVersion();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                e = Helper.GetInnerMostExceptionIfThere(e);

                UpdateNotification(task, $"Failed to update configuration version and deployment version for change operation. Reason : {e.Message}",
                    $"Failed to update configuration version and deployment version for change operation. Reason : {e.Message}");

                UpdateNotification(task, $"Cannot carry out change IP binding operation any further.",
                    $"Cannot carry out change IP binding operation any further.");

                return null;
            }

            try
            {
                UpdateServerConfigOnNICChange(clusterBindedIps.newClusterIP, clusterBindedIps.previousClusterIP, securityModel, cts).Wait();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                e = Helper.GetInnerMostExceptionIfThere(e);

                UpdateNotification(task, $"Failed to update server node configuration in cache config on server nodes. Reason : {e.Message}",
                    $"Failed to update server node configuration in cache config on server nodes. Reason : {e.Message}");

                UpdateNotification(task, $"Cannot carry out change IP binding operation any further.",
                    $"Cannot carry out change IP binding operation any further.");

                return null;
            }

            try
            {
                RestartServiceAndCache(clusterBindedIps.newClusterIP, clusterBindedIps.previousClusterIP, securityModel, cts).Wait();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                e = Helper.GetInnerMostExceptionIfThere(e);

                UpdateNotification(task, $"Failed to restart NCache service and cache '{CacheName}' after NIC change. Reason : {e.Message}",
                    $"Failed to restart NCache service and cache '{CacheName}' after NIC change. Reason : {e.Message}");

                UpdateNotification(task, $"Please restart NCache service and cache '{CacheName}' manually to successfully complete the NIC change operation.",
                    $"Please restart NCache service and cache '{CacheName}' manually to successfully complete the NIC change operation.");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears node by node and waits for each. Only errors handled by
        /// ThrowSecurityExceptionIfOccured can leave the method; other failures are dropped, and a
        /// failed node's task does not join the combined task if GetConnection threw.
        /// </summary>
        public override Task ClearCacheAsync(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            var nodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            var tasks = new List<Task>();

            foreach (var node in nodes)
            {
                try
                {
                    var connectedNode = GetConnection(node.IP);
                    var task = ClearCacheAsyncInternal(securityModel, connectedNode, cancellationToken);
                    tasks.Add(task);
                    task.Wait();

                }
                catch (Exception e)
                {
                    ThrowSecurityExceptionIfOccured(e, node.IP); //do not ignore if it is unauthorized. other exceptions are ignored
                }
            }

            var allTasks = Task.CompletedTask;
            if (tasks.Count > 0)
            {
                allTasks = Task.WhenAll(tasks);

                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = allTasks,
                    Type = OperationType.CLEARCACHE,
                    Name = LocalizedText.Clear_cache.FormatText(),
                    Parameters = new string[] { CacheName }
                };

                RunningTask.Add(asyncOperation);
            }

            return allTasks;
        }

        /// <summary>
        /// Pushes the client configuration for this cache to one node, with an optional post-action
        /// context.
        /// </summary>
        public void UpdateClientConfiguration(CacheNode node, Management.ClientConfiguration.Dom.ClientConfiguration configuration, PostActionContext postActionContext = null)
        {
            var options = node.CommunicationServer.GetBindIP();
            node.CommunicationServer.UpdateClientConfiguration(CacheName, configuration, postActionContext);
        }

        /// <summary>
        /// For each client node, writes the current client cache name into its client configuration
        /// and queues a hot or full apply on its client cache manager. Failures are logged and
        /// recorded per node. The server configuration is then applied with continuation true once
        /// the client applies finish, even if some faulted.
        /// </summary>
        public Task ApplyClientCacheConfigurationsAsync(bool ishotApply, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            ClientNodes clients = _cacheConfiguration.CacheDeployment.ClientNodes;
            var applyClientCacheTasks = new List<Task>();
            foreach (ClientNode node in clients.NodesList)
            {
                try
                {
                    ApplyClientCacheConfigurationsInternal(applyClientCacheTasks, node, ishotApply, securityModel, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ErrorMessages.GetErrorMessage(ExceptionsCode.UnableToReachNode, new string[] { node.Name }));
                    var asyncOperation = new AsyncOperation()
                    {
                        Task = Task.FromException(ex),
                        IsError = true,
                        Type = OperationType.APPLYCONFIGURATION,
                        Name = LocalizedText.Apply_local_cache_config_action.FormatText(),
                        Parameters = new string[] { node.Name, CacheName }
                    };
                    RunningTask.Add(asyncOperation);
                }
            }
            return Task.WhenAll(applyClientCacheTasks).ContinueWith(e => ApplyConfigurationAsync(securityModel, cancellationToken, true, false, "", false));
        }

        /// <summary>
        /// True as soon as any reachable server reports maintenance mode. Connection and query
        /// errors are ignored, so an unreachable cluster reads as false.
        /// </summary>
        public bool IsMaintenanceMode()
        {
            int totalServers = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList.Count();

            for (int i = 0; i < totalServers; i++)
            {
                ServerNode node = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList[i];
                try
                {
                    var connectedNode = GetConnection(node.IP);
                    if (connectedNode.CommunicationServer.IsMaintenanceMode(CacheName))
                        return true;
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Merges the node's client configuration into the shared _clientConfiguration and returns
        /// that shared object. A null reply returns the existing copy, which may itself be null.
        /// The node's NodeConfiguration replaces the local one, and map entries overwrite by key. A
        /// local map that is still null is copied whole from the node.
        /// </summary>
        public ClientConfiguration GetClientConfiguration(CacheNode node)
        {
            var clientConfiguration = node.CommunicationServer.GetClientConfiguration(CacheName);

            if (clientConfiguration == null)
                return _clientConfiguration;

            if (_clientConfiguration == null)
                _clientConfiguration = new Management.ClientConfiguration.Dom.ClientConfiguration();

            _clientConfiguration.NodeConfiguration = clientConfiguration.NodeConfiguration;

            foreach (var map in clientConfiguration.CacheConfigurationsMap)
            {
                if (_clientConfiguration.CacheConfigurationsMap != null)
                    _clientConfiguration.CacheConfigurationsMap[map.Key] = map.Value;
                else
                {
                    _clientConfiguration.CacheConfigurationsMap = new Dictionary<string, CacheConfiguration>(clientConfiguration.CacheConfigurationsMap);
                    // The whole map was copied in one go, so the remaining per-key merge is
                    // unneeded.
                    break;
                }
            }

            // The CacheConfigurations array is rewritten by position in the map's enumeration
            // order, so entry i holds the i-th map value.
            if (_clientConfiguration.CacheConfigurations != null)
            {
                int currentMapIndex = 0;
                foreach (var map in _clientConfiguration.CacheConfigurationsMap)
                {
                    _clientConfiguration.CacheConfigurations[currentMapIndex] = map.Value;
                    currentMapIndex++;
                }
            }

            return _clientConfiguration;
        }

        /// <summary>
        /// Looks at the first server where the cache is running and decides from it alone. The
        /// result is true when that server has no maintenance info or the node under maintenance is
        /// ip, and false otherwise. With no running server it returns true. Connection errors
        /// propagate.
        /// </summary>
        public bool CheckMaintenanceModeOnNodeStartStop(string ip)
        {
            bool shouldStart = true;
            foreach (var node in _cacheConfiguration.CacheDeployment.Servers.ServerNodeList)
            {
                var connectedNode = GetConnection(node.IP);
                if (IsCacheRuuningAsync(connectedNode, CancellationToken.None).Result)
                {
                    var maintenanceInfo = connectedNode.CommunicationServer.GetMaintenanceInfo(CacheName);
                    if (maintenanceInfo == null || ip == maintenanceInfo.Address.IpAddress.ToString())
                        break;
                    shouldStart = false;
                    break;
                }
            }

            return shouldStart;
        }

        /* Client Cache related rutine*/
        public Task ClearClientCacheOnClientNodeAsync(SecurityModel securityModel, string clientNode, CancellationToken cancellationToken)
        {
            // Returns null, not a task, when no client cache manager is registered for the node.
            if (_clientCacheManagers.TryGetValue(clientNode, out ClientCacheManager clientCacheManager))
                return clientCacheManager.ClearCacheAsync(securityModel, cancellationToken);
            return null;
        }
        /// <summary>
        /// Writes the current client cache name into the node's client configuration, then queues a
        /// hot or full apply on that node's manager if one exists.
        /// </summary>
        private void ApplyClientCacheConfigurationsInternal(List<Task> applyClientCacheTasks, ClientNode clientNode, bool isHotApply, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            CacheNode connectedNode = GetConnection(clientNode.Name);
            ClientConfiguration clientConfiguration = GetClientConfiguration(connectedNode);
            clientConfiguration.CacheConfigurationsMap[CacheName.ToLower()].ClientCacheId = _cacheConfiguration.CacheSettings.ClientCache?.Name;
            UpdateClientConfiguration(connectedNode, clientConfiguration);
            if (_clientCacheManagers.TryGetValue(clientNode.Name, out ClientCacheManager clientCacheManager))
                if (isHotApply)
                    applyClientCacheTasks.Add(clientCacheManager.ApplyHotConfigurationAsync(securityModel, cancellationToken));
                else
                    applyClientCacheTasks.Add(clientCacheManager.ApplyConfigurationAsync(securityModel, cancellationToken));
        }
        #region Bridging

        /// <summary>
        /// Clears the bridge and pushes the configuration to every server. The config version is
        /// raised only after that push loop, and only locally.
        /// </summary>
        public void LeaveBridge(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            _cacheConfiguration.CacheSettings.Bridge = null;
            RemoveBridgeFromCacheInternal(securityModel, _cacheConfiguration, cancellationToken);
            IncrementCacheConfigVersion();
        }

        /// <summary>
        /// For each server, waits for ConfigureBridgeToCache. When it returned true, starts a hot
        /// apply of the bridge replicator in the background without awaiting it. Any failure is
        /// passed to ThrowSecurityExceptionIfOccured and then rethrown, which ends the loop.
        /// </summary>
        private void RemoveBridgeFromCacheInternal(SecurityModel securityModel, CacheServerConfig configuration,
            CancellationToken cancellationToken)
        {
            foreach (var node in configuration.CacheDeployment.Servers.ServerNodeList)
            {
                try
                {
                    var connectedNode = _nodeManager.CreateOrGet(node.IP);

                    var task = TaskHelper.RunTaskAsync(() =>
                    {
                        return connectedNode.CommunicationServer.ConfigureBridgeToCache(configuration,
                            securityModel?.EncryptedUserName, securityModel?.EncryptedPassword);
                    }, cancellationToken);

                    task.Wait();

                    task.ContinueWith(antecedent =>
                    {
                        if (antecedent.Result)
                            TaskHelper.RunTaskAsync(() =>
                            {
                                connectedNode.CommunicationServer.HotApplyBridgeReplicator(configuration.Name, true);
                            }, cancellationToken);
                    });
                }
                catch (Exception ex)
                {
                    ThrowSecurityExceptionIfOccured(ex, node.IP);
                    throw;
                }
            }
        }
        #endregion

        /// <summary>
        /// Central connection helper. Callers that wrap it in try/catch treat its exception as
        /// "node unreachable", and the status readers rely on the marks it sets.
        /// </summary>
        public override CacheNode GetConnection(string server)
        {
            // Skip immediately if node is known to be unavailable
            if (IsNodeUnAvailable(server))
            {
                throw new Exception($"Node {server} is marked unavailable.");
            }

            try
            {
                var node = _nodeManager.CreateOrGet(server);
                MarkNodeAvailable(server); // Mark as available after successful connection
                return node;
            }
            catch
            {
                MarkNodeUnavailable(server); // Mark as unavailable on failure
                throw;
            }
        }

        /// <summary>
        /// Collects one node's perfmon CSV path into csvFilesPath and records a success
        /// notification. An IOException is recorded as a failed notification. Any other exception
        /// is only logged, so that node is missing from the conversion without a notification.
        /// </summary>
        private void SavePerfmonLogsOfNode(string ip,
                                            string cacheName,
                                            string filePath,
                                            List<string> csvFilesPath,
                                            List<IAsyncOperation> runningTask,
                                            CancellationToken cancellation)
        {
            try
            {
                var connectedNode = _nodeManager.CreateOrGet(ip);
                var result = GetPerfmonLogsInternal(connectedNode, cacheName, cancellation);
                csvFilesPath.Add(result);

                AsyncOperation asyncOperation = new AsyncOperation
                {
                    Task = Task.FromResult(true),
                    Type = OperationType.SAVENODEPERFMONLOGS,
                    Name = LocalizedText.Save_node_perfmon_log.FormatText(),
                    Parameters = new string[] { ip, filePath }
                };

                RunningTask.Add(asyncOperation);
            }
            catch (IOException ex)
            {
                AsyncOperation asyncOperation = new AsyncOperation
                {
                    Task = Task.FromException((Exception)ex),
                    Type = OperationType.SAVENODEPERFMONLOGS,
                    Name = LocalizedText.Save_node_perfmon_log.FormatText(),
                    Parameters = new string[] { ip, filePath }
                };

                RunningTask.Add(asyncOperation);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                    _logger.LogError(ex, (string)null);
            }
        }

        /// <summary>
        /// Removes the cache from client configs and from every server. The client-side removals
        /// are started but not added to the returned tasks, so the result does not wait for them.
        /// An unreachable client or server is logged and skipped so the removal can continue.
        /// </summary>
        private Task RemoveCacheContinuityAsync(SecurityModel securityModel, CancellationToken cancellationToken, bool removePersistedData = false)
        {
            CacheNode connectedNode;

            var tasks = new List<Task>();
            // Remove cache from client nodes
            if (_cacheConfiguration.CacheDeployment.ClientNodes != null)
            {
                foreach (var clientNode in _cacheConfiguration.CacheDeployment.ClientNodes.Nodes)
                {
                    try
                    {
                        //This configuration will be removed from the clients when they receive updated configs during the ApplyConfiguration process in the removeCache flow.
                        //the process of removing the config from client nodes should not stop if the client node is unavailable, otherwise we cannot remove the cache.
                        var clientConnectedNode = GetConnection(clientNode.Name);
                        TaskHelper.RunTaskAsync(() =>
                        {
                            clientConnectedNode.CommunicationServer.RemoveCacheFromClientConfig(CacheName);
                        }, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "'ClusterCacheManager->RemoveCacheContinuityAsync' Exception Occured While Removing Cache '" + CacheName + "' From Client Config. ClientIP: " + clientNode.Name); ;
                    }
                }
            }

            // Remove cache from all servers
            foreach (var serverNode in _cacheConfiguration.CacheDeployment.Servers.ServerNodeList)
            {
                try
                {
                    connectedNode = GetConnection(serverNode.IP);
                    var postActionContext = Helper.CreatePostActionContext(_cacheConfiguration, serverNode.IP, PostActionsEnum.RemovingCache);
                    tasks.Add(RemoveCacheAsyncInternal(connectedNode, securityModel, cancellationToken, removePersistedData, postActionContext));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "'ClusterCacheManager->RemoveCacheContinuityAsync' Exception Occured While Removing Cache '" + CacheName + "' From Server Config. ServerIP: " + serverNode.IP); ;
                }
            }

            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Asks each server for its configuration version, blocking per node. Nodes that fail are
        /// marked unavailable for a minute, and null replies are left out. Only the first reply for
        /// an IP is kept. The result maps IP to version for the nodes that answered.
        /// </summary>
        private IDictionary<string, ConfigurationVersion> GetConfigurationVersionFromAllServer(CancellationToken cancellationToken)
        {
            var nodeIPs = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            IDictionary<string, ConfigurationVersion> versionsPerNode = new Dictionary<string, ConfigurationVersion>();

            foreach (var node in nodeIPs)
            {
                try
                {
                    var connectedNode = GetConnection(node.IP);
                    var versionStats = GetConfigurationVersion(connectedNode, cancellationToken);

                    if (versionStats.Result != null && !versionsPerNode.ContainsKey(node.IP))
                    {
                        versionsPerNode.Add(node.IP, versionStats.Result);
                    }
                }
                catch (Exception)
                {
                    MarkNodeUnavailable(node.IP);
                }
            }

            return versionsPerNode;
        }
        /// <summary>
        /// Lists servers that report no Java home. A connection or query failure propagates rather
        /// than skipping the node.
        /// </summary>
        public IList<ServerNode> GetServersWithJavaHomeNotSet()
        {
            IList<ServerNode> serversWithJavaHomeNotSet = new List<ServerNode>();
            var nodeIPs = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;

            foreach (var node in nodeIPs)
            {
                var connectedNode = GetConnection(node.IP);
                var isSet = connectedNode.CommunicationServer.IsJavaHomeSet();

                if (!isSet)
                {
                    serversWithJavaHomeNotSet.Add(node);
                }
            }

            return serversWithJavaHomeNotSet;
        }

        /// <summary>
        /// Finds the first client node that holds a configuration for the client cache named in the
        /// section. It then creates a manager for every configured client node that has none yet,
        /// all sharing that one configuration. Nothing happens when the section has no name or no
        /// node has the configuration.
        /// </summary>
        private void AddExistingClientCache()
        {
            if (IsAnyClientNodeExist)
            {
                string serverCachedClientCacheName = _cacheConfiguration.CacheSettings.ClientCache?.Name;
                if (string.IsNullOrEmpty(serverCachedClientCacheName))
                {
                    return;
                }

                CacheServerConfig config = null;
                foreach (ClientNode node in _cacheConfiguration.CacheDeployment.ClientNodes.NodesList)
                {
                    var connectedNode = NodeManager.Instance.CreateOrGet(node.Name);

                    try
                    {
                        // A failed fetch is ignored and the next client node is tried.
                        config = connectedNode.GetConfigurationAsync(serverCachedClientCacheName, CancellationToken.None).Result;
                    }
                    catch (Exception) { }

                    if (config != null)
                    {
                        break;
                    }
                }

                // No node configuration => nothing to add.
                if (config == null)
                {
                    return;
                }

                foreach (ClientNode node in _cacheConfiguration.CacheDeployment.ClientNodes.NodesList)
                {
                    if (!_clientCacheManagers.ContainsKey(node.Name))
                    {
                        CacheManagerParams cacheParams = new CacheManagerParams();
                        cacheParams.CacheConfig = config;
                        ClientCacheManager clientCacheManager =
                            new ClientCacheManager(node.Name, config, _nodeManager, _uiCommunicator, _logger);
                        _clientCacheManagers.Add(node.Name, clientCacheManager);
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when the node was configured and has been removed. For mirrored topology,
        /// the first node in the list is flagged as active mirror before the removal.
        /// </summary>
        public bool RemoveServerNodeFromConfig(string nodeToRemoved)
        {
            ServerNode serverToBeRemoved = new ServerNode(nodeToRemoved, false);
            if (this._cacheConfiguration.CacheDeployment.Servers.NodesList.Contains(serverToBeRemoved))
            {
                if(_cacheConfiguration.CacheSettings.CacheTopology.Topology == "mirrored")
                {
                    ((ServerNode)_cacheConfiguration.CacheDeployment.Servers.NodesList[0]).IsActiveMirrorNode = true;
                }
                this._cacheConfiguration.CacheDeployment.Servers.NodesList.Remove(serverToBeRemoved);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any change to the server or client node lists must raise this so
        /// ValidateConfigSynchronization and the servers can tell newer deployments apart.
        /// </summary>
        private void IncrementDeploymentVersion()
        {
            this._cacheConfiguration.CacheDeployment.DeploymentVersion++;
        }

        /// <summary>
        /// Lowers the deployment version by one, reversing IncrementDeploymentVersion.
        /// </summary>
        private void DecrementDeploymentVersion()
        {
            this._cacheConfiguration.CacheDeployment.DeploymentVersion--;
        }

        /// <summary>
        /// Returns true when the node was appended. When it was already present, the first node is
        /// flagged active for mirrored topology and false is returned.
        /// </summary>
        public bool AddServerNodeInConfig(string newServer, bool activeMirrorNode = false)
        {
            ServerNode newServerNode = new ServerNode(newServer, activeMirrorNode);
            if (!this._cacheConfiguration.CacheDeployment.Servers.NodesList.Contains(newServerNode))
            {
                this._cacheConfiguration.CacheDeployment.Servers.NodesList.Add(newServerNode);
                return true;
            }
            if (_cacheConfiguration.CacheSettings.CacheTopology.Topology == "mirrored")
            {
                ((ServerNode)_cacheConfiguration.CacheDeployment.Servers.NodesList[0]).IsActiveMirrorNode = true;
            }
            return false;
        }

        /// <summary>
        /// Creates the ClientNodes element when missing and appends the node as NotInstalled unless
        /// an equal ClientNode is already there.
        /// </summary>
        private bool AddClientNodeInConfig(string clientNodeIP)
        {
            var newClientNode = new ClientNode { Name = clientNodeIP, Status = ClientNodeStatus.NotInstalled };
            var nodeList = this._cacheConfiguration.CacheDeployment.ClientNodes;

            if (nodeList == null)
                _cacheConfiguration.CacheDeployment.ClientNodes = nodeList = new ClientNodes();

            if (!nodeList.NodesList.Contains(newClientNode))
            {
                nodeList.NodesList.Add(newClientNode);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the server list clients use, in configured order. Each server's name is its
        /// client-channel bound IP when set, and its cluster IP otherwise. Priority rises only for
        /// nodes that answered, so keys stay 0 to n-1 without gaps. Example: three servers with the
        /// second unreachable give {0: first, 1: third}.
        /// </summary>
        private Dictionary<int, CacheServer> GetPrioritizedServerList()
        {
            var nodeList = new Dictionary<int, CacheServer>();
            var cacheServer = new CacheServer();

            var allConfiguredNodes = _cacheConfiguration.CacheDeployment.Servers.GetAllConfiguredNodes();

            int priority = 0;
            foreach (Address node in allConfiguredNodes)
            {
                try
                {
                    var nodeIP = node.IpAddress.ToString();

                    cacheServer = new CacheServer();
                    String serverNameIp = "";

                    BindedIpMap bindedIP = GetConnection(nodeIP).CommunicationServer.BindedIp();

                    if (bindedIP.Map.Contains(Management.CacheServer.Channel.CLIENT_PORT_RANGE))
                    {
                        serverNameIp = bindedIP.Map[Management.CacheServer.Channel.CLIENT_PORT_RANGE].ToString();
                    }

                    if (!String.IsNullOrEmpty(serverNameIp))
                        cacheServer.ServerName = serverNameIp;
                    else
                        cacheServer.ServerName = node.IpAddress.ToString();

                    cacheServer.Priority = priority;
                    nodeList.Add(priority, cacheServer);
                    priority++;

                }
                catch (Exception) { }
            }

            return nodeList;
        }

        /// <summary>
        /// Stops the service at the old IP, drops that cached connection, connects to the new IP
        /// with a 15-second timeout, then starts the cache across the configured servers.
        /// </summary>
        private Task RestartServiceAndCache(string newClusterIP, string previouseClusterIP,
            SecurityModel securityModel, CancellationToken cancellationToken)
        {
            var serviceNode = NodeManager.Instance.CreateOrGet(previouseClusterIP);
            serviceNode.StopService(cancellationToken);
            NodeManager.Instance.Delete(previouseClusterIP);
            NodeManager.Instance.CreateOrGet(newClusterIP, TimeSpan.FromSeconds(15));
            return StartCacheAsync(securityModel, cancellationToken);
        }

        /// <summary>
        /// Swaps the old server address for the new one in the local config, then pushes the
        /// configuration to the servers and returns all the pushes combined.
        /// </summary>
        private Task UpdateServerConfigOnNICChange(string newClusterIP, string previouseClusterIP,
            SecurityModel securityModel, CancellationToken cancellationToken)
        {
            var connectedNodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            UpdateLocalConfigAfterNICChange(newClusterIP, previouseClusterIP);

            List<Task<bool>> tasks = new List<Task<bool>>();
            foreach (var node in connectedNodes)
            {
                var connectedNode = GetConnection(node.IP);
                tasks.Add(ApplyConfigurationAsyncInternal(connectedNode, securityModel, cancellationToken));
            }
            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Renames the matching client node entry in the local config and then pushes server
        /// configuration.
        /// </summary>
        private Task UpdateClientNodeInServerConfigOnNicChange(string newIp, string oldIp, SecurityModel securityModel, CancellationToken cancellationToken)
        {
            var connectedNodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
            UpdateLocalNodeInServerConfigAfterNicChange(newIp, oldIp);

            List<Task<bool>> tasks = new List<Task<bool>>();
            foreach (var node in connectedNodes)
            {
                var connectedNode = GetConnection(oldIp);
                tasks.Add(ApplyConfigurationAsyncInternal(connectedNode, securityModel, cancellationToken));
            }
            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Runs on a background task. It reads the client configuration from the first client node.
        /// Unless the new client IP is already listed, it removes the previous IP and adds the new
        /// one at the end of the priority list. The same configuration is then pushed to every
        /// client node.
        /// </summary>
        private Task UpdateClientConfigOnNICChange((string newClientIP, string previousClientIP) clientBindedIps,
            CancellationToken cancellationToken)
        {
            var task = TaskHelper.RunTaskAsync(() =>
            {
                ClientConfiguration clientConfiguration = null;
                ClientNodes nodes = _cacheConfiguration.CacheDeployment.ClientNodes;
                if (nodes != null)
                {
                    bool matchedFirstNodeIP = true;
                    foreach (ClientNode node in nodes.NodesList)
                    {
                        var connectedNode = NodeManager.Instance.CreateOrGet(node.Name);
                        clientConfiguration = connectedNode.CommunicationServer.GetClientConfiguration(CacheName);
                        break;
                    }

                    if (clientConfiguration != null)
                    {
                        var configMap = clientConfiguration.CacheConfigurationsMap[CacheName.ToLower()];
                        foreach (var server in configMap.Servers)
                        {
                            if (server.ServerName.Equals(clientBindedIps.newClientIP))
                            {
                                matchedFirstNodeIP = false;
                                break;
                            }
                        }

                        if (matchedFirstNodeIP)
                        {
                            configMap.RemoveServer(clientBindedIps.previousClientIP);
                            configMap.AddServer(clientBindedIps.newClientIP, configMap.ServersPriorityList.Count);
                        }
                    }

                    foreach (ClientNode node in nodes.NodesList)
                    {
                        var connectedNode = NodeManager.Instance.CreateOrGet(node.Name);
                        UpdateClientConfiguration(connectedNode, clientConfiguration);
                    }
                }
            }, cancellationToken);

            return task;
        }

        /// <summary>
        /// Marks only the node with the given IP as the active mirror and clears the flag on all
        /// others before validating. A failed validation therefore returns with the local flags
        /// already changed and nothing pushed. When validation passes, the configuration is applied
        /// as a fresh change and a MAKEACTIVE notification is added.
        /// </summary>
        public ValidationInfo MakeNodeActive(string serverIp, bool isRestartRequest, bool isGraceFul,
            SecurityModel securityModel, CancellationToken cancellationToken)
        {
            foreach (var serverNode in _cacheConfiguration.CacheDeployment.Servers.ServerNodeList)
            {
                serverNode.IsActiveMirrorNode = serverNode.IP.Equals(serverIp);
            }

            var message = ValidateConfigSynchronization(cancellationToken);

            if (message.validationCode > 0)
            {
                return message;
            }

            Task task = null;
            var applyConfigTask = ApplyConfigurationAsync(securityModel, cancellationToken);

            if (isRestartRequest)
            {
                var restartTask = applyConfigTask.ContinueWith(e =>
                {
                    RestartCacheAsync(securityModel, cancellationToken, isGraceFul);
                });


                task = Task.WhenAll(restartTask);
            }
            task = Task.WhenAll(applyConfigTask);

            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.MAKEACTIVE,
                Name = LocalizedText.Make_Active_Server_Node.FormatText(),
                Parameters = new string[] { serverIp, CacheName }
            };

            RunningTask.Add(asyncOperation);

            return message;
        }

        /// <summary>
        /// Reads "newclusterip" and "previousclusterip" pairs by exact key; missing keys leave
        /// empty strings and a later duplicate key wins.
        /// </summary>
        private void GetClusterIps(List<Tuple<string, string>> clusterBindedIps, out string previousIp, out string newIP)
        {
            newIP = string.Empty;
            previousIp = string.Empty;
            foreach (var ip in clusterBindedIps)
            {
                if (ip.Item1 == "newclusterip")
                {
                    newIP = ip.Item2;
                }
                else if (ip.Item1 == "previousclusterip")
                {
                    previousIp = ip.Item2;
                }
            }
        }

        /// <summary>
        /// Same as GetClusterIps for the client keys, but the out parameters run new first, then
        /// previous.
        /// </summary>
        private void GetClientIps(List<Tuple<string, string>> clientBindedIps, out string newIP, out string previousIp)
        {
            newIP = string.Empty;
            previousIp = string.Empty;
            foreach (var ip in clientBindedIps)
            {
                if (ip.Item1 == "newclientip")
                {
                    newIP = ip.Item2;
                }
                else if (ip.Item1 == "previousclientip")
                {
                    previousIp = ip.Item2;
                }
            }
        }

        /// <summary>
        /// Acts only when the old address is configured. The new node is appended at the end with
        /// the active-mirror flag off, so its position in the list changes.
        /// </summary>
        private void UpdateLocalConfigAfterNICChange(string newClusterIP, string previouseClusterIP)
        {
            var newNode = new ServerNode(newClusterIP, false);
            var oldNode = new ServerNode(previouseClusterIP, false);
            if (_cacheConfiguration.CacheDeployment.Servers.NodesList.Contains(oldNode))
            {
                _cacheConfiguration.CacheDeployment.Servers.NodesList.Remove(oldNode);
                _cacheConfiguration.CacheDeployment.Servers.NodesList.Add(newNode);
            }
        }

        /// <summary>
        /// Renames only the first client node whose name equals the old IP.
        /// </summary>
        private void UpdateLocalNodeInServerConfigAfterNicChange(string newIp, string oldIp)
        {
            if(_cacheConfiguration.CacheDeployment.ClientNodes != null)
            {
                var nodesList = _cacheConfiguration.CacheDeployment.ClientNodes.NodesList;

                for (int i = 0; i < nodesList.Count; i++)
                {
                    var clientNode = nodesList[i];
                    if (clientNode.Name == oldIp)
                    {
                        clientNode.Name = newIp;
                        break; // Exit the loop once the name is updated
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the cache is not in a bridge. Otherwise it reads the bridge config
        /// from the first distinct bridge server, or the second if the first returns null, and
        /// stops if both return null. It raises the bridge config version and replaces the server
        /// list of each target entry for this cache that shares a server with the current list. The
        /// result is then registered on every listed bridge server.
        /// </summary>
        private void UpdateBridgeCacheServersList(CancellationToken cancellationToken)
        {
            if (_cacheConfiguration.CacheSettings.Bridge != null)
            {
                var bridgeName = _cacheConfiguration.CacheSettings.Bridge.Id;
                BridgeNodeManager bridgeNodeManager = BridgeNodeManager.Instance;
                var bridgeServerInfos = _cacheConfiguration.CacheSettings.Bridge.Servers;

                // Bridge server names are de-duplicated here only for choosing where to read the
                // config; registration later runs once per original entry.
                var nodeNames = new List<string>(bridgeServerInfos.Length);
                foreach (var serverInfo in bridgeServerInfos)
                {
                    if (!nodeNames.Contains(serverInfo.ServerName))
                        nodeNames.Add(serverInfo.ServerName);
                }

                var bridgeConfiguration = bridgeNodeManager.CreateOrGet(nodeNames[0])
                    .CommunicationServer.GetBridgeConfiguration(bridgeName);

                if (bridgeConfiguration == null && nodeNames.Count > 1)
                    bridgeConfiguration = bridgeNodeManager.CreateOrGet(nodeNames[1])
                        .CommunicationServer.GetBridgeConfiguration(bridgeName);

                if (bridgeConfiguration == null)
                    return;
                bridgeConfiguration.ConfigVersion++;

                foreach (var targetCache in bridgeConfiguration.TargetCacheConfigList)
                {
                    List<string> nodes = new List<string>();
                    foreach (var node in targetCache.Servers)
                    {
                        nodes.Add(node.ServerName);
                    }

                    var shouldUpdate = false;
                    // A target is matched by cache name ignoring case, and rewritten only if at
                    // least one of its servers is still configured for this cache.
                    if (targetCache.ActualCacheName.Equals(CacheName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (var nodeIp in _cacheConfiguration.CacheDeployment.Servers.NodesList)
                        {
                            foreach (var node in nodes)
                            {
                                if (((ServerNode)nodeIp).IP == node)
                                {
                                    shouldUpdate = true;
                                    break;
                                }
                            }
                        }

                        if (shouldUpdate)
                        {
                            // The new list follows the current configured order with priority
                            // equal to position. Example: configured nodes A and B give A at
                            // priority 0 and B at priority 1.
                            List<Cache.Config.Dom.BridgeServerInfo> servers = new List<Cache.Config.Dom.BridgeServerInfo>();
                            for (int i = 0;
                                i < _cacheConfiguration.CacheDeployment.Servers.NodesList.Count;
                                i++)
                            {
                                servers.Add(new Cache.Config.Dom.BridgeServerInfo()
                                {
                                    ServerName = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList[i].IP,
                                    Priority = i
                                });
                            }

                            targetCache.Servers = servers.ToArray();
                        }
                    }
                }

                foreach (Cache.Config.Dom.BridgeServerInfo serverInfo in bridgeServerInfos)
                {
                    bridgeNodeManager.CreateOrGet(serverInfo.ServerName).CommunicationServer.RegisterBridge(bridgeConfiguration,
                        true);
                }
            }
        }

        private void UpdateLocalCLientConfiguration()
        {

        }

        /// <summary>
        /// After the base fills _notificationsList, each client cache manager's notifications are
        /// appended to the same list.
        /// </summary>
        protected override void UpdateNotifications()
        {
            base.UpdateNotifications();

            var list = new List<NotificationInfo> { };
            foreach (var cCm in _clientCacheManagers)
            {
                _notificationsList.AddRange(cCm.Value.GetClientNotifications());
            }
        }

        /// <summary>
        /// Returns the configured server IPs in configured order.
        /// </summary>
        public override List<string> GetIPList()
        {
            return _cacheConfiguration.CacheDeployment.Servers.ServerNodeList.Select(node => node.IP).ToList();
        }

        /// <summary>
        /// Reads the requested counters from each server, waiting up to FETCH_TIMEOUT seconds per
        /// node. On timeout or error, every requested counter is reported for that node with Value
        /// -10, so the result always has an entry for each node. The connection is made outside the
        /// try, so a connection failure propagates. A timed-out Task.Run keeps running in the
        /// background.
        /// </summary>
        public override Dictionary<string, List<PerfmonCounterDetails>> GetAllPerfmonValues(
            List<PerfmonCounterDetails> counters)
        {
            Dictionary<string, List<PerfmonCounterDetails>> counterInstances =
                new Dictionary<string, List<PerfmonCounterDetails>>();
            foreach (var node in _cacheConfiguration.CacheDeployment.Servers.ServerNodeList)
            {
                CacheNode connectedNode = _nodeManager.CreateOrGet(node.IP);

                try
                {
                    Task<List<PerfmonCounterDetails>> getPerfmonValues = Task.Run(() =>
                    {
                        return connectedNode.CommunicationServer.GetPerfmonValues(counters, CacheName);
                    });

                    if(getPerfmonValues.Wait(TimeSpan.FromSeconds(FETCH_TIMEOUT)))
                    {
                        counterInstances.Add(node.IP, getPerfmonValues.Result);
                    }
                    else
                    {
                        throw new Exception("Node timed out at node: " + node.IP);
                    }
                }
                catch (Exception ex)
                {
                    List<PerfmonCounterDetails> timeoutCounters = new List<PerfmonCounterDetails>();

                    foreach (PerfmonCounterDetails counter in counters)
                    {
                        timeoutCounters.Add(new PerfmonCounterDetails
                        {
                            Category = counter.Category,
                            Instance = counter.Instance,
                            Counter = counter.Counter,
                            Value = -10
                        });
                    }

                    counterInstances.Add(node.IP, timeoutCounters);
                }
            }

            return counterInstances;
        }

        public override Dictionary<string, string> GetPerfmonCategoryNames(string ipAddress)
        {
            return _nodeManager.CreateOrGet(ipAddress).CommunicationServer.GetPerfmonCategoryNames();
        }

        public override List<string> GetPerfmonInstanceNames(string ipAddress, string categoryName)
        {
            return _nodeManager.CreateOrGet(ipAddress).CommunicationServer.GetPerfmonInstanceNames(categoryName)
                .ToList();
        }

        public override List<string> GetPerfmonCounterNames(string ipAddress, string categoryName, string instanceName)
        {
            return _nodeManager.CreateOrGet(ipAddress).CommunicationServer
                .GetPerfmonCounterNames(categoryName, instanceName).ToList();
        }

        /// <summary>
        /// Single values are not supported for clustered caches; GetAllPerfmonValues is the
        /// per-node path.
        /// </summary>
        public override double GetPerfmonValue(string ipAddress, string categoryName, string instanceName, string counterName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Clustered caches use the default counter set from their own JSON resource.
        /// </summary>
        public override JArray GetDefaultCounters()
        {
            return Helper.ParseJsonArray(GetDefaultCounterJsonPath("Resources/ClusteredStatisticsDefaultCounters.json"));
        }

        /// <summary>
        /// True at the first server reporting state transfer. Any exception returns false at once
        /// without asking the remaining servers.
        /// </summary>
        public bool IsUnderStateTransfer()
        {
            foreach (var item in _cacheConfiguration.CacheDeployment.Servers.ServerNodeList)
            {
                CacheNode node = _nodeManager.CreateOrGet(item.IP);
                try
                {
                    if (node.CommunicationServer.IsUnderStateTransfer(CacheName))
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Syncs the balancer with the server list, then walks the rotation from its next position
        /// until it finds a node where the cache is running. The stress test runs only there and
        /// the loop stops. Example: servers A, B, C with the rotation at A checks A, then B, then
        /// C, and stops when A comes round again. If no node is running, null is returned.
        /// Connection or status errors while checking propagate.
        /// </summary>
        public override Task StartStressTestAsync(int executionTime, SecurityModel securityModel,
            CancellationToken cancellationToken, bool suppressNotification = false)
        {
            List<ServerNode> nodes = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList.ToList();
            Task allTasks = null;

            SynchronizedWithNodeBalancer(nodes);
            string firstElement = _nodeBalancer.GetNext();
            string ip = firstElement;

            do
            {
                var connectedNode = GetConnection(ip);

                if (IsCacheRuuningAsync(connectedNode, cancellationToken).Result)
                {
                    try
                    {
                        allTasks = StartStressTestInternalAsync(securityModel, executionTime, connectedNode,
                            cancellationToken);
                        // Blocks until the test finishes on this node; a failure records a
                        // notification for this node and stops the search instead of trying
                        // another node.
                        allTasks.Wait();
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, ErrorMessages.GetErrorMessage(ExceptionsCode.TestStressFailed,
                            new string[] { CacheName, connectedNode.IP }));
                        ThrowSecurityExceptionIfOccured(e, connectedNode.IP);

                        AsyncOperation failedOperation = new AsyncOperation()
                        {
                            Task = allTasks,
                            Type = OperationType.STARTTESTSTRESS,
                            Name = LocalizedText.Start_Test_Stress.FormatText(),
                            Parameters = new string[] { CacheName, connectedNode.IP }
                        };
                        RunningTask.Add(failedOperation);

                        break;
                    }

                    AsyncOperation asyncOperation = new AsyncOperation()
                    {
                        Task = allTasks,
                        Type = OperationType.STARTTESTSTRESS,
                        Name = LocalizedText.Start_Test_Stress.FormatText(),
                        Parameters = new string[] { CacheName, connectedNode.IP }
                    };
                    RunningTask.Add(asyncOperation);

                    break;
                }

                ip = _nodeBalancer.GetNext();
            } while (!(firstElement.Equals(ip)));

            return allTasks;
        }

        /// <summary>
        /// Under the balancer's lock, adds every current server IP. When the balancer's key count
        /// then differs from the node count, it removes keys that have no matching node; equal
        /// counts skip that scan.
        /// </summary>
        private void SynchronizedWithNodeBalancer(List<ServerNode> serverNodes)
        {
            lock (_nodeBalancer)
            {
                for (int nodeIndex = 0; nodeIndex < serverNodes.Count; nodeIndex++)
                {
                    string name = (serverNodes[nodeIndex]).IP;
                    _nodeBalancer.Add(name);
                }

                if (_nodeBalancer.Keys.Count != serverNodes.Count)
                {
                    List<string> storedNodes = new List<string>();
                    foreach (string key in _nodeBalancer.Keys)
                    {
                        bool match = false;
                        for (int i = 0; i < serverNodes.Count; i++)
                        {
                            if (serverNodes[i].IP.Equals(key))
                            {
                                match = true;
                                break;
                            }
                        }

                        if (!match)
                        {
                            storedNodes.Add(key);
                        }
                    }

                    for (int j = 0; j < storedNodes.Count; j++)
                    {
                        _nodeBalancer.Remove(storedNodes[j]);
                    }
                }
            }
        }
    
        /// <summary>
        /// Evaluates as DB store with partitioned or partitioned-replica topology, or local
        /// topology with any store, because &amp;&amp; binds tighter than ||. A null config gives
        /// false.
        /// </summary>
        private bool IsDistributedModule(CacheServerConfig config)
        {
            if(config == null) { return false; }

            return ((StoreTypeUtil.GetStore(config.Store)).Equals(StoreType.DB) && (config.CacheSettings.CacheTopology.Topology.Equals("partitioned")
                || config.CacheSettings.CacheTopology.Topology.Equals("partitioned-replica")) || config.CacheSettings.CacheTopology.Topology.Equals("local"));
        }

        private void DeployProvidersOnNewNode()
        {
            //The deployment process is setAndForget. No strong need to await task for its completion.
            //The lucene configuration is generated when provider is deployed.
            try
            {
                var providers = Helper.GetLibraries(this);
                if (providers.Count > 0)
                    Helper.DeployLibraries(providers, this);
            }
            catch (Exception e)
            {
                // Failures are only logged, so adding a node still succeeds when provider
                // deployment fails.
                _logger.LogError("Error occured during provider deployment on new node: " + e.ToString());
            }
        }

        /// <summary>
        /// Runs on a background task. With an existing index directory, each lucene-net-4.8 module
        /// regenerates its map from the existing one. Otherwise a Startup map is generated over all
        /// server IPs and propagated. Any failure throws, which faults the returned task.
        /// </summary>
        private Task GenerateMapForCreateCacheAsync(bool isExistingIndexDirectory, ArrayList serverNodes, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                ArrayList activeNodes = new ArrayList();
                foreach (ServerNode node in serverNodes)
                {
                    activeNodes.Add(node.IP);
                }
                ModuleDistributionGenerator moduleDistribution = new ModuleDistributionGenerator(CacheSettings, 1000);
                if(isExistingIndexDirectory)
                {
                    foreach(var module in CacheSettings.CacheSettings.Modules.ExternalModules)
                    {
                        if (module.ModuleName.Equals("lucene-net-4.8") && !moduleDistribution.GenerateMapFromExistingMap(module.Parameters[0].ParamValue))
                        {
                            throw new Exception("Failed to generate map from existing module map for " + CacheSettings.Name + " cache.");
                        }
                    }
                }
                else
                {
                    foreach (var module in CacheSettings.CacheSettings.Modules.ExternalModules)
                    {
                        if (module.ModuleName.Equals("lucene-net-4.8") && !moduleDistribution.GenerateAndPropagateMap(ClusterActivity.Startup, activeNodes, module.Parameters[0].ParamValue, true))
                        {
                            throw new Exception("Failed to generate map while creating " + CacheSettings.Name + " cache.");
                        }
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Generates a Startup map that includes the added node for each lucene-net-4.8 module; a
        /// false result faults the task.
        /// </summary>
        private Task GenerateMapForAddServerNodeAsync(string serverNode, ModuleDistributionGenerator moduleDistribution, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                foreach (var module in CacheSettings.CacheSettings.Modules.ExternalModules)
                {
                    if (module.ModuleName.Equals("lucene-net-4.8") && !moduleDistribution.GenerateAndPropagateMap(ClusterActivity.Startup, serverNode, module.Parameters[0].ParamValue))
                    {
                        throw new Exception($"Failed to generate map by adding server Node : {serverNode} to {CacheSettings.Name} cache.");
                    }
                }
            }, cancellationToken);
        }

        private Task GenerateMapForRemoveServerNodeAsync(string serverNode, ModuleDistributionGenerator moduleDistribution, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                // With no servers left there is nothing to redistribute, so the map step is
                // skipped.
                if(CacheSettings.CacheDeployment.Servers.NodesList.Count == 0)
                {
                    return;
                }
                foreach (var module in CacheSettings.CacheSettings.Modules.ExternalModules)
                {
                    if (module.ModuleName.Equals("lucene-net-4.8") && !moduleDistribution.GenerateAndPropagateMap(ClusterActivity.Shutdown, serverNode, module.Parameters[0].ParamValue))
                    {
                        throw new Exception($"Failed to generate map removing server Node : {serverNode} to {CacheSettings.Name} cache.");
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Runs on a background task and tries servers in order, stopping after the first that
        /// removes the ownership info and records success. Each failing node is logged and recorded
        /// as an error, and the next node is tried. If every node returns false, nothing is
        /// recorded.
        /// </summary>
        private Task RemovePersistenceOwnershipInfoAsync(SecurityModel securityModel, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                var nodeIPs = _cacheConfiguration.CacheDeployment.Servers.ServerNodeList;
                CacheDataPersistence cacheDataPersistence = CacheSettings.CacheSettings.DataPersistence;

                foreach (var node in nodeIPs)
                {
                    try
                    {
                        var connectedNode = GetConnection(node.IP);
                        if (connectedNode.CommunicationServer.RemovePersistenceOwnershipInfo(cacheDataPersistence, CacheSettings.Name))
                        {
                            AsyncOperation asyncOperation = new AsyncOperation()
                            {
                                Task = Task.FromResult(true),
                                Type = OperationType.REMOVEPERSISTENCESTOREOWNERINFO,
                                Name = LocalizedText.Remove_Persistence_Store_Owner_Info.FormatText(),
                                Parameters = new string[] { node.IP, CacheName }
                            };

                            RunningTask.Add(asyncOperation);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "'ClusterCacheManager->RemovePersistenceOwnershipInfoAsync' Exception Occured While Removing Cache '" + CacheName + "' From Server Config. ServerIP: " + node.IP); ;
                        AsyncOperation asyncOperation = new AsyncOperation()
                        {
                            Task = Task.FromException(ex),
                            IsError = true,
                            Type = OperationType.REMOVEPERSISTENCESTOREOWNERINFO,
                            Name = LocalizedText.Remove_Persistence_Store_Owner_Info.FormatText(),
                            Parameters = new string[] { node.IP, CacheName }
                        };
                        RunningTask.Add(asyncOperation);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Decided by the first client node that has a manager and whose probe does not throw. If
        /// its client cache is running, the result is that manager's IsApplyFeasible; if it is not
        /// running, the result is true. Nodes whose probe throws are skipped. No client nodes, no
        /// managers, or any outer error gives true.
        /// </summary>
        public bool CanReduceClientCacheSize(long cacheSize, bool isHotApply, CancellationToken token)
        {
            try
            {
                ClientNodes clientNodes = _cacheConfiguration?.CacheDeployment?.ClientNodes;
                if (clientNodes != null)
                {
                    foreach (var node in clientNodes.NodesList)
                    {
                        if (_clientCacheManagers.TryGetValue(node.Name, out ClientCacheManager clientCacheManager))
                        {
                            try
                            {
                                var connectNode = _nodeManager.CreateOrGet(node.Name, null, ManagementConfiguration.GetPollTime());
                                if(IsCacheRuuningAsync(connectNode, clientCacheManager.CacheName, token).Result)
                                {
                                    if (clientCacheManager.IsApplyFeasible(cacheSize))
                                    {
                                        return true;
                                    }
                                    return false;
                                }
                                return true;
                            }
                            catch (Exception ex) { }
                        }
                    }
                }
                return true;
            }catch (Exception ex) {
                return true;
            }
        }
    }
}
