/*
 * Edits a cache's bridge settings across its server nodes and reports the cache's health. Most
 * operations fetch the cache configuration from the first node derived from Config.Servers. A
 * continuation then changes the bridge section of that configuration. The changed configuration is
 * pushed to every server in its deployment through each node's communication server. Node objects
 * are obtained by address from a NodeManager. Callers get tasks back rather than results, so
 * errors surface only when those tasks are awaited.
 */
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Cache.Config.Dom;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.CacheManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alachisoft.NCache.PremiseProvider
{
    internal class BridgeCacheManager
    {
        /// <summary>
        /// Source of node objects for every address this class contacts; it is set once in the
        /// constructor.
        /// </summary>
        private readonly NodeManager _nodeManager;

        /// <summary>
        /// Config describes the bridged target cache: its Servers list supplies the nodes to
        /// contact, and ActualCacheName names the cache on those nodes.
        /// </summary>
        internal BridgeCacheManager(TargetCacheCofiguration cacheConfig,NodeManager nodeManager)
        {
            Config = cacheConfig;
            _nodeManager = nodeManager;
        }
        /// <summary>
        /// CacheID serves as the name here and in IsSameConfiguration, while ActualCacheName is
        /// what gets sent to nodes.
        /// </summary>
        internal string CacheName { get { return Config.CacheID; } }

        internal TargetCacheCofiguration Config { get; }

        /// <summary>
        /// Returns a list holding one task that completes when the per-server saves complete.
        /// </summary>
        internal List<Task> RemoveBridgeFromCache(CancellationToken cancellationToken)
        {
            // Only the first node is asked for the configuration, because the loop breaks after
            // one iteration.
            Task<CacheServerConfig> config = null;
            List<Task> nodeLevelTask = new List<Task>();

            foreach (var bridgeNode in ServerNodesFromBridgeCache)
            {
                var cacheNode = _nodeManager.CreateOrGet(bridgeNode);
                config = cacheNode.GetConfigurationAsync(Config.ActualCacheName, cancellationToken);
                break;
            }
            // OnlyOnRanToCompletion means a failed or canceled fetch cancels the continuation, so
            // the returned task ends canceled and no edit runs. Unwrap makes the returned task
            // finish only when the inner WhenAll of saves does.
            nodeLevelTask.Add(config.ContinueWith((antecedent) =>
            {
                if (antecedent.Result != null && antecedent.Result.CacheSettings.Bridge != null)
                {
                    // Bridge is cleared and ConfigVersion is bumped by one (for example 7 to 8)
                    // before any save, so every server receives the same edited object.
                    antecedent.Result.CacheSettings.Bridge = null;
                    antecedent.Result.ConfigVersion = antecedent.Result.ConfigVersion + 1;
                    return Task.WhenAll(RemoveBridgeFromCacheInternal(antecedent.Result, cancellationToken));
                }
                // With no configuration or no bridge section there is nothing to remove; a
                // completed task is returned so Unwrap still yields a finished task.
                return Task.FromResult(0);
            }, TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap());
            return nodeLevelTask;
        }

        /// <summary>
        /// Follows the same fetch-then-save pattern as RemoveBridgeFromCache, but drops only the
        /// named bridge server from the bridge's server list and leaves ConfigVersion unchanged.
        /// </summary>
        internal IEnumerable<Task> RemoveBridgeNodeFromCache(string bridgeNode, CancellationToken cancellationToken)
        {
            Task<CacheServerConfig> config = null;
            List<Task> nodeLevelTask = new List<Task>();

            foreach (var node in ServerNodesFromBridgeCache)
            {
                var cacheNode = _nodeManager.CreateOrGet(node);
                config = cacheNode.GetConfigurationAsync(Config.ActualCacheName, cancellationToken);
                break;
            }
            nodeLevelTask.Add(config.ContinueWith((antecedent) =>
            {
                if (antecedent.Result != null && antecedent.Result.CacheSettings.Bridge != null)
                {
                    // The saves send this filtered array; for example, removing "B" from servers
                    // A, b, C leaves A, C because the match ignores case.
                    var servers = RemoveNodeFromBridgeServers(bridgeNode, antecedent.Result.CacheSettings.Bridge.Servers);
                    antecedent.Result.CacheSettings.Bridge.Servers = servers;
                    return Task.WhenAll(UpdateCacheConfigOnBridgeDeploymentChange(antecedent.Result, cancellationToken));
                }
                return Task.FromResult(0);
            }, TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap());
            return nodeLevelTask;
        }
        /// <summary>
        /// Returns a new array without any entry whose ServerName equals bridgeNode, ignoring case;
        /// the remaining entries keep their order. A null or empty list gives an empty array, never
        /// null.
        /// </summary>
        private BridgeServerInfo[] RemoveNodeFromBridgeServers(string bridgeNode, BridgeServerInfo[] serverList)
        {
            List<BridgeServerInfo> list = new List<BridgeServerInfo>();
            if (serverList != null && serverList.Length > 0)
            {
                list = serverList.ToList();
                list.RemoveAll((BridgeServerInfo s) => { return s.ServerName.Equals(bridgeNode, StringComparison.OrdinalIgnoreCase); });
            }

            return list.ToArray();
        }
        /// <summary>
        /// Sends the given configuration to every server in its deployment, passing true as the
        /// first flag to ConfigureBridgeToCache, unlike the other save paths. Each returned task
        /// finishes once the save has finished and the hot apply has been started; the hot apply
        /// itself is not awaited.
        /// </summary>
        internal List<Task> AddBridgeToCache(CacheServerConfig configuration, CancellationToken cancellationToken)
        {
            var serverNodeList= configuration.CacheDeployment.Servers.ServerNodeList;
            List<Task> tasks = new List<Task>();

            foreach (var serverNode in serverNodeList)
            {
                var cacheNode = _nodeManager.CreateOrGet(serverNode.IP);
                var newConfigSave = TaskHelper.RunTaskAsync(() => cacheNode.CommunicationServer.ConfigureBridgeToCache(configuration, cacheNode.EncryptedUserId, cacheNode.EncryptedPasssword, true, false),
                    cancellationToken).ContinueWith((antecedent) =>
                    {
                        // Hot apply starts only when the save reports true; a faulted save makes
                        // reading Result throw inside the continuation, so that server's task
                        // faults.
                        if (antecedent.Result)
                        {
                            TaskHelper.RunTaskAsync(() => cacheNode.CommunicationServer.HotApplyBridgeReplicator(configuration.Name, false, null, false), cancellationToken);
                        }
                    });
                tasks.Add(newConfigSave);
            }
            return tasks;
        }
        /// <summary>
        /// Replaces the bridge's whole server list with the nodes named in bridgeNodes, then saves
        /// the configuration on every deployment server. Existing entries not named in the string
        /// are not kept.
        /// </summary>
        internal IEnumerable<Task> AddBridgeNodeFromCache(string bridgeNodes, CancellationToken cancellationToken)
        {
            Task<CacheServerConfig> config = null;
            List<Task> nodeLevelTask = new List<Task>();

            foreach (var node in ServerNodesFromBridgeCache)
            {
                var cacheNode = _nodeManager.CreateOrGet(node);
                config = cacheNode.GetConfigurationAsync(Config.ActualCacheName, cancellationToken);
                break;
            }
            nodeLevelTask.Add(config.ContinueWith((antecedent) =>
            {
                if (antecedent.Result != null && antecedent.Result.CacheSettings.Bridge != null)
                {
                    // Parses a comma-separated list: "a, b,A,,c" gives a, b, c with priorities 0,
                    // 1, 2. Empty entries are skipped, names are trimmed, and later
                    // case-insensitive duplicates are dropped, keeping the first spelling.
                    var nodes = bridgeNodes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Select((ip, index) => new BridgeServerInfo { ServerName = ip, Priority = index }).ToArray();
                    antecedent.Result.CacheSettings.Bridge.Servers = nodes;
                    return Task.WhenAll(UpdateCacheConfigOnBridgeDeploymentChange(antecedent.Result, cancellationToken));
                }
                return Task.FromResult(0);
            }, TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap());
            return nodeLevelTask;
        }
        /// <summary>
        /// True only when the names match ignoring case and the first server in Config.Servers
        /// appears in the deployment's IP list. The loop returns on its first item, so later
        /// servers are never checked. An empty Config.Servers list or a missing deployment gives
        /// false.
        /// </summary>
        internal bool IsSameConfiguration(CacheServerConfig cacheServerConfig)
        {
            if (Config.CacheID.ToLower() == cacheServerConfig.Name.ToLower())
            {
                if (cacheServerConfig.CacheDeployment != null && cacheServerConfig.CacheDeployment.Servers != null)
                {
                    var nodes = cacheServerConfig.CacheDeployment.Servers.ServerNodeList.Select(x => x.IP).ToList();
                    foreach (var item in Config.Servers)
                    {
                        return nodes.Contains(item.ServerName);
                    }
                }
            }
            return false;
        }

        #region ------------ Helper Methods ------------
        /// <summary>
        /// Pushes the edited configuration to every deployment server with both flags false and no
        /// hot apply. It returns one task per server, each completing when that server's save
        /// completes.
        /// </summary>
        private List<Task> UpdateCacheConfigOnBridgeDeploymentChange(CacheServerConfig configuration,  CancellationToken cancellationToken)
        {
            var serverNodeList = configuration.CacheDeployment.Servers.ServerNodeList;
            List<Task> tasks = new List<Task>();
            foreach (var serverNode in serverNodeList)
            {
                var cacheNode = _nodeManager.CreateOrGet(serverNode.IP);

                var newConfigSave = TaskHelper.RunTaskAsync(() => cacheNode.CommunicationServer.ConfigureBridgeToCache(configuration, cacheNode.EncryptedUserId, cacheNode.EncryptedPasssword, false, false), cancellationToken);
                tasks.Add(newConfigSave);
            }
            return tasks;
        }
        /// <summary>
        /// Works like UpdateCacheConfigOnBridgeDeploymentChange, but each task then starts a hot
        /// apply with true as the second argument when the save returns true, without awaiting it.
        /// </summary>
        private List<Task> RemoveBridgeFromCacheInternal(CacheServerConfig configuration, CancellationToken cancellationToken)
        {
            var serverNodeList = configuration.CacheDeployment.Servers.ServerNodeList;
            List<Task> tasks = new List<Task>();
            foreach (var serverNode in serverNodeList)
            {
                var cacheNode = _nodeManager.CreateOrGet(serverNode.IP);
                var newConfigSave = TaskHelper.RunTaskAsync(() => cacheNode.CommunicationServer.ConfigureBridgeToCache(configuration, cacheNode.EncryptedUserId, cacheNode.EncryptedPasssword, false, false),
                    cancellationToken).ContinueWith((antecedent) =>
                    {
                        if (antecedent.Result)
                        {
                            TaskHelper.RunTaskAsync(() => cacheNode.CommunicationServer.HotApplyBridgeReplicator(configuration.Name, true, null, false), cancellationToken);
                        }
                    });
                tasks.Add(newConfigSave);
            }
            return tasks;
        }
        private string[] ServerNodesFromBridgeCache
        {
            get
            {
                List<string> bridgeNodes = new List<string>();
                foreach (var item in Config.Servers)
                {
                    // A server named "host:port" names the cache's client port; the node is the host.
                    int colon = item.ServerName.LastIndexOf(':');
                    bridgeNodes.Add(colon > 0 && int.TryParse(item.ServerName.Substring(colon + 1), out _) ? item.ServerName.Substring(0, colon) : item.ServerName);
                }
                return bridgeNodes.ToArray();
            }
        }
        /// <summary>
        /// Sets the bridge status for Active or Passive, then saves the configuration on the
        /// cache's servers. Other roles change no status but still resave the fetched
        /// configuration. Returns the save task, already completed after the await, so its state
        /// can be inspected.
        /// </summary>
        internal async Task<Task> ChangeBridgeCacheStateAsync(BridgeReplicatorRole bridgeCacheRole,CancellationToken cancellationToken)
        {
            Task<CacheServerConfig> config = null;
            string bridgeStatus = null;
            // Config.Status is updated locally before any network call, so it changes even if the
            // fetch or the saves later fail.
            switch (bridgeCacheRole) { case BridgeReplicatorRole.Active: case BridgeReplicatorRole.Passive: Config.Status = bridgeCacheRole.ToString().ToLower(); bridgeStatus = bridgeCacheRole.ToString().ToLower(); break; }
            List<Task> pendingTasks = new List<Task>();
            foreach (var node in ServerNodesFromBridgeCache)
            {
                var cacheNode = _nodeManager.CreateOrGet(node);
                config = cacheNode.GetConfigurationAsync(Config.ActualCacheName, cancellationToken);
                break;
            }
            var changeBridgeCacheState = config.ContinueWith((antecedent) =>
            {
                List<Task> saveTasks = new List<Task>();
                if (antecedent.Result != null && antecedent.Result.CacheSettings.Bridge != null)
                {
                    if (bridgeStatus != null)
                    {
                        antecedent.Result.CacheSettings.Bridge.Status = bridgeStatus;
                    }
                    // A local cache has no deployment: it is on the node its configuration came from.
                    foreach (var serverNode in antecedent.Result.CacheDeployment?.Servers.ServerNodeList.Select(s => s.IP) ?? ServerNodesFromBridgeCache.Take(1))
                    {
                        var cacheNode = _nodeManager.CreateOrGet(serverNode);
                        var task = TaskHelper.RunTaskAsync(() => cacheNode.CommunicationServer.ConfigureBridgeToCache(antecedent.Result, cacheNode.EncryptedUserId, cacheNode.EncryptedPasssword, false, false), cancellationToken);
                        saveTasks.Add(task);
                    }
                }
                return Task.WhenAll(saveTasks);
            }, TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();
            // The continuation task completes only when the per-server saves complete, so the
            // await covers the fetch and the saves.
            pendingTasks.Add(changeBridgeCacheState);
            // The method resumes only after the fetch and all saves have ended; a canceled fetch
            // makes this await throw.
            await Task.WhenAll(pendingTasks);
            return changeBridgeCacheState;
        }
        #endregion
        #region ---------------- Monitoring APIs-----------
        /// <summary>
        /// Blocks on the configuration fetch, trying each node in order and keeping the first one
        /// that does not throw. Reports Running if any deployment server has the cache running.
        /// Servers that are not running, or that throw, are left out of CacheServerNodesStatus.
        /// </summary>
        internal CacheHealthStatus GetCacheStatus(CancellationToken cancellationToken)
        {

            CacheServerConfig configuration = null;

            foreach (var node in ServerNodesFromBridgeCache)
            {
                try
                {
                    var cacheNode = _nodeManager.CreateOrGet(node);
                    configuration = cacheNode.GetConfigurationAsync(Config.ActualCacheName, cancellationToken).Result;
                }
                catch (Exception ex)
                {
                    continue;
                }
                break;
            }
            int totalCount = 0;
            // Status starts as Stopped and is switched to Running by any running server below;
            // Topology comes from the fetched configuration's cache type.
            CacheHealthStatus cacheStatus = new CacheHealthStatus
            {
                CacheName = CacheName,
                Topology = Helper.GetCacheTopology(configuration.CacheSettings.CacheTopology.CacheType),
                Status = CacheStatus.Stopped,
            };
            var serverNodesList = configuration.CacheDeployment.Servers.ServerNodeList;
            List<CacheNodeStatus> serversStatus = new List<CacheNodeStatus>();
            foreach (var serverNode in serverNodesList)
            {

                try
                {
                    CacheNodeStatus cacheNodeStatus = new CacheNodeStatus
                    {


                        NodeInfo = new Runtime.CacheManagement.ServerNode()
                    };


                    cacheNodeStatus.NodeInfo.ServerIP = serverNode.IP;
                    // Every node gets the same port, the cluster channel TcpPort from the
                    // configuration, rather than a per-server value.
                    cacheNodeStatus.NodeInfo.Port = configuration.CacheSettings.CacheTopology.ClusterSettings.Channel.TcpPort;

                    var cacheServer = NodeManager.Instance.CreateOrGet(serverNode.IP);
                    // Blocks the calling thread until the license lookup finishes; a failure is
                    // caught below and that server is skipped.
                    cacheNodeStatus.LicenseInfo = cacheServer.GetServerLicenseInfoAsync(cancellationToken).Result;
                    cacheNodeStatus.OSInfo = cacheServer.GetHostInfo();
                    if (cacheServer.CommunicationServer.IsRunning(Config.ActualCacheName))
                    {
                        // The statistics are cast to cluster statistics. The loop below lists
                        // every node except the local one (matched by address) as a peer and marks
                        // nodes started as mirrors as replicas.
                        var running = cacheServer.CommunicationServer.GetStatistics(Config.ActualCacheName) as Caching.Statistics.ClusterCacheStatistics;

                        List<Runtime.CacheManagement.ServerNode> connectedNodeList = new List<Runtime.CacheManagement.ServerNode>();

                        cacheStatus.Status = CacheStatus.Running;
                        cacheNodeStatus.ConnectivityStatus = ConnectivityStatus.Running;
                        cacheNodeStatus.NodeInfo.IsReplica = running.LocalNode.IsStartedAsMirror;
                        foreach (Caching.Statistics.NodeInfo node in running.Nodes)
                        {
                            Runtime.CacheManagement.ServerNode peerNode = new Runtime.CacheManagement.ServerNode();
                            if (!running.LocalNode.Address.Equals(node.Address))
                            {
                                peerNode.ServerIP = node.Address.IpAddress.ToString();
                                peerNode.Port = node.Address.Port;
                                if (node.IsStartedAsMirror)
                                {
                                    peerNode.IsReplica = true;
                                }
                                connectedNodeList.Add(peerNode);
                            }
                            // ConnectedNodes is reassigned on each pass, so after the loop it
                            // holds every peer found.
                            cacheNodeStatus.ConnectedNodes = connectedNodeList.ToArray();

                            if (running.ClassName == "partitioned-replicas-server")
                            {
                                totalCount = totalCount + 2;
                            }
                            else
                            {
                                totalCount++;
                            }
                        }

                        // Only running servers reach this point, so stopped servers do not appear
                        // in the list.
                        serversStatus.Add(cacheNodeStatus);

                    }
                }
                catch (Exception ex)
                {

                }
            }
            cacheStatus.CacheServerNodesStatus = serversStatus;
            return cacheStatus;
        }
        #endregion
    }
}
