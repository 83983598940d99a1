/*
 * Coordinates one bridge across its bridge nodes and the caches attached to it, keeping an
 * in-memory BridgeConfiguration that operations edit and then push to every node through
 * BridgeNodeManager.CreateOrGet. Structural changes such as adding or removing nodes or caches
 * bump the deployment version, and each push through ApplyConfigurationAsync bumps the config
 * version; ConfigSynchronizationValidity later compares both against what each node reports.
 * Per-cache work is delegated to one BridgeCacheManager per target cache ID, held in
 * _cacheManagers and filled by Initialize or AddBridgeCacheAsync. Node calls run as tasks chained
 * with ContinueWith, and each long-running call is recorded as an AsyncOperation in RunningTask.
 * GetNotification later turns finished operations into notifications and drops them from that
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Common.BridgeUtil;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Hook;
using Alachisoft.NCache.PremiseProvider.Interfaces;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.PremiseProvider
{
    public class BridgeManager : IBridgeManager, IStatistics
    {
        /// <summary>
        /// Read from the configuration's ID on every access, so replacing _configuration in
        /// ResyncBridgeConfigFromServer also changes the name used in all later node calls.
        /// </summary>
        public string BridgeName
        {
            get
            {
                return _configuration.ID;
            }
        }
        private readonly BridgeNodeManager _nodeManager;
        private readonly UICommunicator _uiCommunicator;
        /// <summary>
        /// Holds whatever string SaveCustomStatisticsCounters was last given. It lives only in
        /// memory and is not written into the bridge configuration.
        /// </summary>
        public string _customCounter = string.Empty;
        /// <summary>
        /// Starts at construction time, so any GetNotification call within the first five seconds
        /// returns an empty list.
        /// </summary>
        private DateTime _lastNotificationsUpdate = DateTime.Now;
        private readonly int _notificationUpdateInterval = 5; // seconds
        /// <summary>
        /// Rebuilt by UpdateNotifications from finished operations. GetNotification hands out a
        /// copy rather than this list, so callers cannot change it.
        /// </summary>
        List<NotificationInfo> _notificationsList = new List<NotificationInfo>();

        public IBridgeUpdateOperationHook Hook { get; set; }
        /// <summary>
        /// Every public operation appends its AsyncOperation here. UpdateNotifications replaces the
        /// whole list with a filtered copy, so code holding the old reference will not see later
        /// additions.
        /// </summary>
        public List<IAsyncOperation> RunningTask { get; set; } = new List<IAsyncOperation>();


        /// <summary>
        /// Counts the cache managers created so far, which can differ from the number of entries in
        /// the configuration's target list.
        /// </summary>
        public int CachesCount
        {
            get
            {
                return _cacheManagers.Count;
            }
        }

        public event BridgeChanged BridgeChanged;

        protected BridgeConfiguration _configuration;
        /// <summary>
        /// Keyed by TargetCacheCofiguration.CacheID. Several methods index it directly for each
        /// configured target cache, so every entry in TargetCacheConfigList needs a manager here or
        /// those lookups throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, BridgeCacheManager> _cacheManagers;
        public ILogger _logger;

        /// <summary>
        /// Only stores its arguments; cache managers are not created until Initialize runs.
        /// Example: two configured target caches give EnvironmentCount 3, so the next environment
        /// name becomes "env3".
        /// </summary>
        public BridgeManager(BridgeConfiguration configurations, BridgeNodeManager nodeManager, UICommunicator uiCommunicator, ILogger logger = null)
        {
            _nodeManager = nodeManager;
            _uiCommunicator = uiCommunicator;
            this._configuration = configurations;
            this._cacheManagers = new Dictionary<string, BridgeCacheManager>();
            EnvironmentCount = configurations.TargetCacheConfigList.Count + 1;
            _logger = logger;
        }

        #region IBridgeManager Members

        public BridgeConfiguration BridgeSettings
        {
            get { return _configuration; }
        }

        internal string Name { get; set; }

        /// <summary>
        /// Raised by AddBridgeCacheAsync on every call and read by GetBrideCacheEnvironmentName to
        /// build the next environment name.
        /// </summary>
        public int EnvironmentCount { get; set; }

        /// <summary>
        /// Adds the node to the configuration and bumps the deployment version synchronously, then
        /// pushes the whole configuration to every node in the new list.
        /// </summary>
        public Task AddBridgeNodeAsync(string bridgeNode, CancellationToken cancellationToken)
        {
            // Returns the full comma-joined node list, not just the new node, and that whole
            // string is what the continuation passes to each cache manager.
            var updatedServerNode = AddBridgeNodeInConfig(bridgeNode);
            IncrementDepVersion();
            Task operation = ApplyConfigurationAsync(cancellationToken);
            // Runs only if the configuration push succeeds. The BridgeChanged event then fires
            // after the cache step, whatever its outcome. The method returns the push task itself,
            // so callers awaiting it do not wait for the cache updates or the event.
            operation.ContinueWith(e =>
                UpdatedCachesonNodeAdded(updatedServerNode, cancellationToken),
                TaskContinuationOptions.OnlyOnRanToCompletion)
                .ContinueWith(e => BridgeChanged?.Invoke(this.Hook, this, BridgeChangeType.Updated));
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = operation,
                Type = OperationType.ADDBRIDGENODE,
                Name = LocalizedText.Add_Node_In_Bridge_Action.FormatText(),
                Parameters = new string[] { BridgeName, bridgeNode }
            };
            RunningTask.Add(asyncOperation);
            return operation;
        }

        public void AddBridgeAsync()
        {

        }

        /// <summary>Pushes the configuration, with the active node it names, to every bridge node.</summary>
        public Task SetBridgeNodeActive(CancellationToken cancellationToken)
        {
            return ApplyConfigurationAsync(cancellationToken);
        }

        /// <summary>
        /// Re-Applies Bridge settings on Server Nodes
        /// 1) Config Version is Incremented each time a "Apply Settings" Option is used by the client
        /// </summary>
        public Task ApplyConfigurationAsync(CancellationToken cancellationToken)
        {
            // Raised before the push, so every node receives the incremented config version.
            // Repeated applies keep raising it: a version of 4 becomes 5 and then 6.
            IncrementConfigVersion();
            ArrayList activeIPlist = _configuration.GetBridgeNodeList();
            List<Task> tasks = new List<Task>();

            foreach (string node in activeIPlist)
            {
                BridgeNode bridgeNode = _nodeManager.CreateOrGet(node);
                // The lambda captures a per-iteration bridgeNode, so each task registers with its
                // own node. All nodes are contacted concurrently, and Task.WhenAll faults if any
                // one of them fails.
                tasks.Add(TaskHelper.RunTaskAsync(() => bridgeNode.CommunicationServer.RegisterBridge(_configuration, true), cancellationToken));
            }

            var operation = Task.WhenAll(tasks);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = operation,
                Type = OperationType.APPLYCONFIGURATION,
                Name = LocalizedText.Apply_bridge_config_action.FormatText(),
                Parameters = new string[] { BridgeName }
            };
            RunningTask.Add(asyncOperation);
            return operation;
        }

        /// <summary>
        /// Registers the current configuration on every bridge node concurrently, using the same
        /// RegisterBridge call as ApplyConfigurationAsync but with the flag set to false. No
        /// version numbers are changed here.
        /// </summary>
        public Task CreateBridgeAsync(CancellationToken cancellationToken)
        {
            ArrayList activeIPlist = _configuration.GetBridgeNodeList();
            List<Task> tasks = new List<Task>();

            foreach (string node in activeIPlist)
            {
                BridgeNode bridgeNode = _nodeManager.CreateOrGet(node);
                Task task = TaskHelper.RunTaskAsync(() => bridgeNode.CommunicationServer.RegisterBridge(_configuration, false), cancellationToken);

                tasks.Add(task);
            }

            var operation = Task.WhenAll(tasks);

            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = operation,
                Type = OperationType.STARTBRIDGE,
                Name = LocalizedText.Create_bridge_action.FormatText(),
                Parameters = new string[] { BridgeName }
            };
            RunningTask.Add(asyncOperation);

            return operation;
        }

        /// <summary>
        /// Must run before any method that indexes _cacheManagers by the configured cache IDs.
        /// </summary>
        public void Initialize()
        {
            AddBridgeCachesInBridgeManager();
        }

        public Task RemoveBridgeAsync(CancellationToken cancellationToken)
        {
            // Detaches the bridge from every attached cache first. Only when all of those tasks
            // succeed are the bridge nodes told to unregister it.
            var task = Task.WhenAll(RemoveBridgeFromCaches(cancellationToken));
            var operation = task.ContinueWith(e => RemoveBridgeContinuityAsync(cancellationToken), TaskContinuationOptions.OnlyOnRanToCompletion);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = operation,
                Type = OperationType.REMOVEBRIDGE,
                Name = LocalizedText.Remove_bridge_action.FormatText(),
                Parameters = new string[] { BridgeName }
            };
            RunningTask.Add(asyncOperation);
            return operation;
        }

        public Task RemoveBridgeNodeAsync(string bridgeNode, CancellationToken cancellationToken)
        {
            // Raised before anything is sent, so the in-memory deployment version changes even if
            // the node call later fails.
            IncrementDepVersion();
            var bridgeNodeManager = _nodeManager.CreateOrGet(bridgeNode);
            // Unregistering from the leaving node starts right away. RemoveBridgeNodeFromConfig on
            // the next line then rewrites the configuration synchronously, before that call has
            // finished.
            var task = TaskHelper.RunTaskAsync(() => bridgeNodeManager.CommunicationServer.UnRegisterBridge(BridgeName), cancellationToken);
            Task operation;
            // When nodes remain, the updated configuration is pushed to them and the node is
            // removed from each cache, but only after the unregister call succeeded. When the last
            // node is removed, the whole bridge is removed instead.
            if (RemoveBridgeNodeFromConfig(bridgeNode))
            {
                operation = task.ContinueWith(e => ApplyConfigurationAsync(cancellationToken), TaskContinuationOptions.OnlyOnRanToCompletion)
                    .ContinueWith(e => RemoveBridgeNodeFromCaches(bridgeNode, cancellationToken), TaskContinuationOptions.OnlyOnRanToCompletion)
                    .ContinueWith(e => BridgeChanged?.Invoke(this.Hook, this, BridgeChangeType.Updated));
            }
            else
            {
                // Runs whether or not the unregister call succeeded, because no continuation
                // option is given.
                operation = task.ContinueWith(e => RemoveBridgeAsync(cancellationToken)).
                    ContinueWith(e => BridgeChanged?.Invoke(this.Hook, this, BridgeChangeType.Updated));
            }
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = operation,
                Type = OperationType.REMOVEBRIDGENODE,
                Name = LocalizedText.Remove_bridge_node.FormatText(),
                Parameters = new string[] { BridgeName, bridgeNode }
            };
            RunningTask.Add(asyncOperation);
            return operation;
        }

        /// <summary>
        /// Stops every node, then starts again. The start continuation has no OnlyOnRanToCompletion
        /// option, so it runs even if the stop faulted.
        /// </summary>
        public Task RestartBridge(CancellationToken cancellationToken)
        {
            Task task = StopBridgeAsync(cancellationToken);
            // The StopBridgeAsync call above has already been recorded in RunningTask as its own
            // operation. Restart therefore produces separate notifications for the stop, the start
            // and the restart.
            task = task.ContinueWith(e => StartBridgeAsync(cancellationToken));
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.RESTARTBRIDGE,
                Name = LocalizedText.Restart_bridge_action.FormatText(),
                Parameters = new string[] { BridgeName }
            };
            RunningTask.Add(asyncOperation);
            return task;
        }

        public Task StartBridgeAsync(CancellationToken cancellationToken)
        {
            var task = Task.Run(() =>
            {
                // Runs sequentially inside one Task.Run: the active node is started first, then
                // the others in list order. An exception from any node ends the loop, so the
                // remaining nodes are not started.
                var bridgeNodes = _configuration.GetBridgeNodeList();
                var bridgeNode = _nodeManager.CreateOrGet(_configuration.BridgeActive);
                bridgeNode.CommunicationServer.StartBridge(BridgeName, bridgeNode.EncryptedUserId, bridgeNode.EncryptedPasssword);
                foreach (string node in bridgeNodes)
                {
                    // The active node is skipped here by a case-insensitive match, so it is not
                    // started twice even if its stored name differs in case from the list entry.
                    if (!node.Equals(_configuration.BridgeActive, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var serverNode = _nodeManager.CreateOrGet(node);
                        serverNode.CommunicationServer.StartBridge(BridgeName, serverNode.EncryptedUserId, serverNode.EncryptedPasssword);
                    }
                }
            });

            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.STARTBRIDGE,
                Name = LocalizedText.Start_bridge_action.FormatText(),
                Parameters = new string[] { BridgeName }
            };
            RunningTask.Add(asyncOperation);
            return task;
        }

        /// <summary>
        /// Starts the bridge on just one node, with that node's stored credentials, and does not
        /// touch the configuration.
        /// </summary>
        public Task StartBridgeNodeAsync(CancellationToken cancellationToken, string bridgeNode)
        {
            var node = _nodeManager.CreateOrGet(bridgeNode);
            var task = TaskHelper.RunTaskAsync(() => node.CommunicationServer.StartBridge(BridgeName, node.EncryptedUserId, node.EncryptedPasssword), cancellationToken);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.STARTBRIDGENODE,
                Name = LocalizedText.Start_Bridge_Node_Action.FormatText(),
                Parameters = new string[] { BridgeName, bridgeNode }
            };
            RunningTask.Add(asyncOperation);
            return task;
        }

        /// <summary>
        /// Unlike the other fan-out methods, this one waits on each node in turn. A failure is
        /// caught so the loop continues to the next node, but the faulted task is still added, so
        /// the returned WhenAll task faults.
        /// </summary>
        public Task StopBridgeAsync(CancellationToken cancellationToken)
        {
            ArrayList activeIPlist = _configuration.GetBridgeNodeList();
            List<Task> tasks = new List<Task>();

            foreach (string node in activeIPlist)
            {
                BridgeNode bridgeNode = _nodeManager.CreateOrGet(node);
                Task task = TaskHelper.RunTaskAsync(() => bridgeNode.CommunicationServer.StopBridge(BridgeName, false), cancellationToken);
                try { task.Wait(); } catch (AggregateException) { }
                tasks.Add(task);
            }

            // AsyncOperation is created to prevent app_settings file changes 
            // if user has changed the configuration and stopped the bridge.
            var operation = Task.WhenAll(tasks);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = operation,
                Type = OperationType.STOPBRIDGE,
                Name = LocalizedText.Stop_bridge_action.FormatText(),
                Parameters = new string[] { BridgeName }
            };
            RunningTask.Add(asyncOperation);
            return operation;
        }

        /// <summary>
        /// The graceful flag is passed through to the node; StopBridgeAsync always sends false.
        /// </summary>
        public Task StopBridgeNodeAsync(CancellationToken cancellationToken, string bridgeNode, bool isGracefulDown = false)
        {
            var bridgeNodeManager = _nodeManager.CreateOrGet(bridgeNode);
            var task = TaskHelper.RunTaskAsync(() => bridgeNodeManager.CommunicationServer.StopBridge(BridgeName, isGracefulDown), cancellationToken);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.STOPBRIDGENODE,
                Name = LocalizedText.Stop_Bridge_Node_Action.FormatText(),
                Parameters = new string[] { BridgeName, bridgeNode }
            };
            RunningTask.Add(asyncOperation);
            return task;
        }

        /// <summary>
        /// Picks the first node, in list order, that reports itself active for this bridge and
        /// starts the transfer there only. The IsActiveNode queries run synchronously on the
        /// caller's thread.
        /// </summary>
        public Task StartBridgeCacheStateTrasnferAsync(string sourceCache, string targetCache, CancellationToken cancellationToken)
        {
            ArrayList activeIPlist = _configuration.GetBridgeNodeList();
            Task task = null;
            foreach (string node in activeIPlist)
            {
                BridgeNode bridgeNode = _nodeManager.CreateOrGet(node);
                if (bridgeNode.CommunicationServer.IsActiveNode(BridgeName))
                {
                    task = TaskHelper.RunTaskAsync(() => bridgeNode.CommunicationServer.StartStateTransfer(BridgeName, sourceCache, targetCache), cancellationToken);
                    break;
                }
            }
            // With no active node, or an empty node list, the caller gets an already-faulted task
            // instead of null. That task is still registered so it shows up as a notification.
            if (task == null)
                task = Task.FromException(new Exception("No bridge node is active."));
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.STARTBRIDGCACHEESTATETRANSFER,
                Name = LocalizedText.Start_Bridge_Cache_State_Transfer.FormatText(),
                Parameters = new string[] { sourceCache, targetCache }
            };
            RunningTask.Add(asyncOperation);
            return task;
        }

        /// <summary>
        /// Returns 0 when every reachable node agrees with the local configuration; otherwise the
        /// first differing node, in dictionary order, decides the code. Nodes that failed to answer
        /// are absent from the dictionary, so an unreachable bridge also yields 0.
        /// </summary>
        public int ConfigSynchronizationValidity(CancellationToken cancellationToken)
        {
            var configurationverionfromeallserver = GetConfigurationVersionFromAllServer(cancellationToken);
            // Checks run in a fixed order for each node: a missing ConfigID, then a ConfigID
            // mismatch, then a newer deployment version on the node, then a newer config version.
            // Example: equal IDs, equal deployment versions, local ConfigVersion 3 and node
            // ConfigVersion 4 return 11005.
            foreach (var configurationVersion in configurationverionfromeallserver)
            {
                string formatedServerNodeList;
                // Both branches below return 11006; they differ only in whether
                // Helper.IsConfigIdExist finds an ID on any other node.
                if (String.IsNullOrEmpty(configurationVersion.Value.ConfigID))
                {
                    if (!Helper.IsConfigIdExist(configurationverionfromeallserver))
                    {
                        formatedServerNodeList = Helper.GetBridgeNodesString(_configuration.GetBridgeNodeList());
                        var args = new string[] { BridgeName, formatedServerNodeList };
                        ErrorMessages.GetErrorMessage(ErrorCodes.Communication.BRIDGE_NOT_REGISTERED, args);
                        return 11006;
                    }
                    else
                    {
                        formatedServerNodeList = Helper.GetBridgeNodesString(_configuration.GetBridgeNodeList());
                        return 11006;
                    }
                }
                else if (!_configuration.ConfigID.Equals(configurationVersion.Value.ConfigID, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only a higher version on the node counts as out of sync. A local version
                    // ahead of the node falls through and the loop goes on to the next node.
                    var args = new string[] { BridgeName, configurationVersion.Key };
                    ErrorMessages.GetErrorMessage(ErrorCodes.Communication.BRIDGE_CONFIG_ID_MISMATCH, args);
                    return 11003;
                }
                else if (_configuration.DeploymentVersion < configurationVersion.Value.DeploymentVersion)
                {
                    formatedServerNodeList = Helper.GetBridgeNodesString(_configuration.GetBridgeNodeList());
                    return 11004;
                }
                else if (_configuration.ConfigVersion < configurationVersion.Value.ConfigVersion)
                {
                    formatedServerNodeList = Helper.GetBridgeNodesString(_configuration.GetBridgeNodeList());
                    return 11005;
                }
            }
            return 0;
        }

        /// <summary>
        /// ReloadDeployment and ReloadConfig replace the local configuration with the one held by
        /// the server Helper.GetLatestServer picks. OverrideConfig only changes the local config
        /// version, and other option values do nothing.
        /// </summary>
        public async Task SynchronizeConfiguration(CancellationToken cancellationToken, ConfigurationVersionOption configurationVersionOption = ConfigurationVersionOption.Compatible)
        {
            var getConfigurationverionFromAllServer = GetConfigurationVersionFromAllServer(cancellationToken);
            switch (configurationVersionOption)
            {
                case ConfigurationVersionOption.ReloadDeployment:
                    var serverNode = Helper.GetLatestServer(getConfigurationverionFromAllServer, VersionInfoType.Deployment);
                    var bridgeNode = _nodeManager.CreateOrGet(serverNode);
                    await ResyncBridgeConfigFromServer(bridgeNode, cancellationToken);
                    break;
                case ConfigurationVersionOption.ReloadConfig:
                    serverNode = Helper.GetLatestServer(getConfigurationverionFromAllServer, VersionInfoType.Config);
                    bridgeNode = _nodeManager.CreateOrGet(serverNode);
                    await ResyncBridgeConfigFromServer(bridgeNode, cancellationToken);
                    break;
                case ConfigurationVersionOption.OverrideConfig:
                    // Only ConfigVersion is overwritten. The next ApplyConfigurationAsync
                    // increments it once more before pushing, so nodes receive that version plus
                    // one.
                    var updatedConfigVersion = Helper.GetLatestVersion(getConfigurationverionFromAllServer);
                    UpdatedConfigVersion(updatedConfigVersion);
                    break;
            }
        }
        #endregion

        #region IBridgeCacheManager Members

        /// <summary>
        /// Creates the cache manager and writes bridge settings into the cache's own server
        /// configuration, but only for a cache ID not seen before. It then always appends the cache
        /// to the bridge configuration and pushes the whole configuration to the bridge nodes.
        /// </summary>
        public Task AddBridgeCacheAsync(TargetCacheCofiguration bridgeCacheConfig, Config.NewDom.CacheServerConfig cacheServerConfig, CancellationToken cancellationToken)
        {
            List<Task> tasks = new List<Task>();
            // Create bridgeCacheManager
            EnvironmentCount++;
            // EnvironmentCount was raised on the line above even when the ID is already managed,
            // so repeated calls keep advancing the next environment name.
            if (!_cacheManagers.ContainsKey(bridgeCacheConfig.CacheID))
            {
                var bridgeCacheManager = new BridgeCacheManager(bridgeCacheConfig, NodeManager.Instance);
                _cacheManagers.Add(bridgeCacheConfig.CacheID, bridgeCacheManager);

                // The bridge section gets this bridge's ID, the node list with priorities and the
                // port from GetBridgeCacheConfig.
                cacheServerConfig.CacheSettings.Bridge = GetBridgeCacheConfig(bridgeCacheConfig);
                // Takes everything after the first dot of the cache ID. Example: "orders.env2"
                // gives "env2" and "a.b.c" gives "b.c". The ID must contain a dot, or indexing [1]
                // throws IndexOutOfRangeException.
                cacheServerConfig.CacheSettings.Bridge.Environment = bridgeCacheConfig.CacheID.Split(new char[] { '.' }, 2)[1];

                cacheServerConfig.CacheSettings.Bridge.Status = bridgeCacheConfig.Status;
                // Bumped so the cache servers see the section as a newer configuration.
                cacheServerConfig.ConfigVersion++;
                tasks.AddRange(bridgeCacheManager.AddBridgeToCache(cacheServerConfig, cancellationToken));
            }

            // Uses whichever manager is registered for the ID, either the one just created or an
            // existing one, and adds its configuration object to the bridge's target list.
            var cacheManager = _cacheManagers[bridgeCacheConfig.CacheID];
            AddCacheInBridgeConfig(cacheManager.Config);
            IncrementDepVersion();

            // The push and the per-cache tasks run concurrently, so the returned task faults if
            // any cache server or bridge node fails.
            tasks.Add(ApplyConfigurationAsync(cancellationToken));
            var task = Task.WhenAll(tasks);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.ADDBRIDGECACHE,
                Name = LocalizedText.Add_Bridge_Cache.FormatText(),
                Parameters = new string[] { bridgeCacheConfig.CacheID, BridgeName }
            };
            RunningTask.Add(asyncOperation);
            return task;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a cache name with no manager. The bridge is detached
        /// from the cache servers first and that step is awaited, so if it fails the bridge
        /// configuration is left unchanged.
        /// </summary>
        public async Task RemoveBridgeCacheAsync(string cacheName, bool isRunning, CancellationToken cancellationToken)
        {
            var bridgeCacheManager = _cacheManagers[cacheName];
            await Task.WhenAll(bridgeCacheManager.RemoveBridgeFromCache(cancellationToken));
            // Removes entries matching both CacheID and Environment, then bumps the deployment
            // version and pushes the shortened configuration to every node.
            RemoveCacheFromBridgeConfig(bridgeCacheManager.Config);
            IncrementDepVersion();
            var tasks = new List<Task>() { ApplyConfigurationAsync(cancellationToken) };
            // A bridge that is still running must also drop the cache from its active node
            // directly; pushing the configuration alone does not do that.
            if (isRunning)
            {
                tasks.Add(RemoveCacheFromBridge(cacheName, cancellationToken));
            }
            var task = Task.WhenAll(tasks);
            // The manager is dropped before the tasks finish, so a failure in the push or node
            // call leaves no manager to retry with.
            _cacheManagers.Remove(cacheName);
            RunningTask.Add(new AsyncOperation()
            {
                Task = task,
                Type = OperationType.REMOVEBRIDGECACHE,
                Name = LocalizedText.Remove_Bridge_Cache.FormatText(),
                Parameters = new string[] { bridgeCacheManager.Config.CacheID, BridgeName }
            });
            await task;
        }

        /// <summary>
        /// Removes bridge cache from running bridge
        /// when not stopped i.e. when some other bridgecache is added to the same bridge
        /// </summary>
        /// <param name="cacheName"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private Task RemoveCacheFromBridge(string cacheName, CancellationToken cancellationToken)
        {
            ArrayList activeIPlist = _configuration.GetBridgeNodeList();
            List<Task> tasks = new List<Task>();

            foreach (string node in activeIPlist)
            {
                // Each IsActiveNode call is a synchronous remote query. The loop stops at the
                // first active node, so only that node receives the removal, and with no active
                // node the result is an already-completed WhenAll over an empty list.
                if (IsActiveNode(node))
                {
                    BridgeNode bridgeNode = _nodeManager.CreateOrGet(node);
                    tasks.Add(TaskHelper.RunTaskAsync(() => bridgeNode.CommunicationServer.RemoveCacheFromBridge(BridgeName, cacheName), cancellationToken));

                    break;
                }
            }

            var task = Task.WhenAll(tasks);
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.REMOVECACHEFROMBRIDGEFORCE,
                Name = LocalizedText.Remove_Cache_From_Bridge_Force.FormatText(),
                Parameters = new string[] { BridgeName }
            };
            RunningTask.Add(asyncOperation);
            return task;
        }

        /// <summary>
        /// The result is a task that wraps a second task: the outer one finishes once the
        /// cache-side role change has been started, and the inner one tracks the bridge-side
        /// updates. Callers need to await both to see completion.
        /// </summary>
        public async Task<Task> ChangeBridgeCacheStatusAsync(string cacheName, BridgeReplicatorRole bridgeCacheRole, CancellationToken cancellationToken)
        {
            Task changeRoleTask = null;
            // Throws KeyNotFoundException if the cache name has no manager.
            BridgeCacheManager bridgeCacheManager = _cacheManagers[cacheName];

            switch (bridgeCacheRole)
            {
                case BridgeReplicatorRole.Active:
                case BridgeReplicatorRole.Passive:
                    changeRoleTask = await bridgeCacheManager.ChangeBridgeCacheStateAsync(bridgeCacheRole, cancellationToken);
                    break;

                default:
                    break;
            }

            // Writes the role into the in-memory target configuration in lower case, e.g.
            // BridgeReplicatorRole.Passive becomes "passive", before the configuration is pushed.
            foreach (var cache in _configuration.TargetCacheConfigList)
            {
                if (cache.CacheID.Equals(cacheName, StringComparison.InvariantCultureIgnoreCase))
                {
                    cache.Status = bridgeCacheRole.ToString().ToLower();
                }
            }

            var updatedBridgeCacheConfig = bridgeCacheManager.Config;
            //Apply settings on Bridge
            var task = changeRoleTask.ContinueWith((e, s) => ApplyConfigurationAsync(cancellationToken), TaskContinuationOptions.OnlyOnRanToCompletion, cancellationToken)
                .ContinueWith(e => ChangeBridgeCacheRole(bridgeCacheRole, cacheName, cancellationToken), cancellationToken);
            // The recorded task chains two steps: the configuration push runs only if the
            // cache-side change succeeded, then the role change is sent to every bridge node
            // whatever the push outcome, with the role passed as its integer value.
            AsyncOperation asyncOperation = new AsyncOperation()
            {
                Task = task,
                Type = OperationType.CHANGEBRIDGECACHEROLE,
                Name = LocalizedText.Change_Bridge_Cache_Role.FormatText(),
                Parameters = new string[] { bridgeCacheRole.ToString(), cacheName, BridgeName }
            };
            RunningTask.Add(asyncOperation);
            return task;
        }

        /// <summary>
        /// Returns true as soon as any configured target cache's manager considers the given server
        /// configuration the same as its own. With no managers yet, it returns false without
        /// looking at the configuration list.
        /// </summary>
        public bool IsCacheAlreadyAdded(Config.NewDom.CacheServerConfig cacheServerConfig)
        {
            if (_cacheManagers.Count > 0)
            {
                foreach (TargetCacheCofiguration bridgeCacheConfig in _configuration.TargetCacheConfigList)
                {
                    if (_cacheManagers[bridgeCacheConfig.CacheID].IsSameConfiguration(cacheServerConfig))
                        return true;
                }
            }
            return false;
        }
        #endregion

        #region "Status"

        /// <summary>
        /// Builds one row per configured node from GetBridgeStatus. A node whose status call failed
        /// is stored as null and shown as "Unavailable", with no license text.
        /// </summary>
        public ArrayList GetBridgeServerStatus()
        {
            // Uses a token that is never cancelled, so this call cannot be cancelled from outside.
            BridgeStatusInfo bridgeStatus = GetBridgeStatus(new CancellationToken(false));
            ArrayList serverStatusList = new ArrayList();
            foreach (KeyValuePair<string, BridgeStatus> nodeStatus in bridgeStatus.BridgeNodesStatus)
            {
                ServerStatus serverStatus = new ServerStatus();
                serverStatus.NodeIP = nodeStatus.Key;
                //for displaying node name
                serverStatus.NodeIpAndName = GetNodeIpAndName(nodeStatus.Key);

                if (nodeStatus.Value == null)
                    serverStatus.NodeStatus = "Unavailable";
                else
                {
                    // The license message is filled for every reachable node. Any service status
                    // other than stopped or running also maps to "Unavailable".
                    serverStatus.LicenseStatus = Helper.GetLicenseStatusMessage(nodeStatus.Value.LicenseInfo);

                    if (nodeStatus.Value.Status == ServiceStatus.STOPPED)
                        serverStatus.NodeStatus = "Stopped";
                    else if (nodeStatus.Value.Status == ServiceStatus.RUNNING)
                        serverStatus.NodeStatus = "Running";
                    else serverStatus.NodeStatus = "Unavailable";
                }
                serverStatusList.Add(serverStatus);
            }
            return serverStatusList;
        }

        /// <summary>
        /// Queries nodes one after another and blocks on each result, so the total time is the sum
        /// of the per-node delays. Any exception, including cancellation, is recorded as a null
        /// entry for that node rather than thrown.
        /// </summary>
        public BridgeStatusInfo GetBridgeStatus(CancellationToken cancellationToken)
        {
            BridgeStatusInfo result = new BridgeStatusInfo();

            IDictionary<string, BridgeStatus> nodesStatus = new Dictionary<string, BridgeStatus>();

            foreach (string node in _configuration.GetBridgeNodeList())
            {
                try
                {
                    // Dictionary.Add throws if the node list repeats a name. That throw happens
                    // inside the try, so the catch then tries to add the same key again.
                    var serverStatus = _nodeManager.CreateOrGet(node).GetBridgeStatusAsync(BridgeName, cancellationToken).Result;
                    nodesStatus.Add(node, serverStatus);
                }
                catch (Exception)
                {
                    nodesStatus.Add(node, null);
                }
            }
            result.BridgeNodesStatus = nodesStatus;

            return result;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Creates a manager for each configured cache ID that lacks one and never replaces
        /// existing managers, so running it twice is harmless.
        /// </summary>
        public void AddBridgeCachesInBridgeManager()
        {
            foreach (var bridgeCacheConfig in _configuration.TargetCacheConfigList)
            {
                if (!_cacheManagers.ContainsKey(bridgeCacheConfig.CacheID))
                {
                    var bridgeCacheManager = new BridgeCacheManager(bridgeCacheConfig, NodeManager.Instance);
                    _cacheManagers.Add(bridgeCacheConfig.CacheID, bridgeCacheManager);
                }
            }
        }

        /// <summary>
        /// Gets bridge cache configuration from bridge configuration and target cache configuration
        /// </summary>
        /// <param name="targtCacheConfig"></param>
        /// <returns></returns>
        public Config.Dom.BridgeConfig GetBridgeCacheConfig(TargetCacheCofiguration targtCacheConfig)
        {
            string[] bridgeNodes = _configuration.BridgeNodes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<Cache.Config.Dom.BridgeServerInfo> serverInfo = new List<Cache.Config.Dom.BridgeServerInfo>();
            for (int i = 0; i < bridgeNodes.Length; i++)
            {
                serverInfo.Add(new Cache.Config.Dom.BridgeServerInfo() { ServerName = bridgeNodes[i].Trim(), Priority = i });
            }

            return new Config.Dom.BridgeConfig()
            {
                Id = BridgeName,
                Status = targtCacheConfig.Status,
                Port = GetBridgePort(),
                Servers = serverInfo.ToArray()
            };
        }

        /// <summary>
        /// Asks only the first configured node for its bridge server port and assumes the other
        /// nodes use the same one. With no nodes it returns a fixed default, and a failed remote
        /// call throws to the caller.
        /// </summary>
        private int GetBridgePort()
        {
            var serverNodeList = _configuration.GetBridgeNodeList();

            if (serverNodeList.Count > 0)
            {
                string node = (string)serverNodeList[0];
                return _nodeManager.CreateOrGet(node).CommunicationServer.GetBridgeServerPort();
            }

            return 9816;
        }

        /// <summary>
        /// Gets status of a bridge node.
        /// </summary>
        /// <param name="bridgeNode">Node contains (ip:port)</param>
        /// <returns></returns>
        public string GetNodeStatus(string bridgeNode)
        {
            try
            {
                // Any failure reaching the node, not only a stopped bridge, is reported as
                // "Unavailable".
                return Helper.StatusString(_nodeManager.CreateOrGet(bridgeNode).CommunicationServer.GetBridgeStatus(BridgeName));
            }
            catch (Exception)
            {
                return "Unavailable";
            }
        }

        public string GetPlatform(string bridgeNode)
        {
            try
            {
                // Falls back to "Unknown" on any exception, so callers cannot tell an unreachable
                // node from one whose host information failed to load.
                var info = _nodeManager.CreateOrGet(bridgeNode).GetHostInfo();
                return info.ToString();
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Sends the role change to every configured node concurrently, whether active or not, and
        /// faults if any node fails.
        /// </summary>
        private Task ChangeBridgeCacheRole(BridgeReplicatorRole bridgeCacheRole, string cacheName, CancellationToken cancellationToken)
        {
            ArrayList activeNodes = _configuration.GetBridgeNodeList();
            List<Task> tasks = new List<Task>();

            foreach (string node in activeNodes)
            {
                BridgeNode bridgeNode = _nodeManager.CreateOrGet(node);
                Task task = TaskHelper.RunTaskAsync(() => bridgeNode.CommunicationServer.ReplicatorRoleChange(
                 this.BridgeName, cacheName, (int)bridgeCacheRole), cancellationToken);
                tasks.Add(task);
            }

            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Counts target caches flagged as connected and returns 0 when the configuration or its
        /// list is null; null entries are skipped.
        /// </summary>
        private int ConnectedBridgeCachesCount()
        {
            int cachesCount = 0;

            if (_configuration != null && _configuration.TargetCacheConfigList != null)
            {
                foreach (TargetCacheCofiguration cache in _configuration.TargetCacheConfigList)
                {
                    if (cache != null && cache.IsConnected) cachesCount++;
                }
            }
            return cachesCount;
        }

        /// <summary>
        /// Checks if the bridge cache is ACTIVE in the bridge coniguration
        /// </summary>
        /// <param name="cacheName"></param>
        /// <returns></returns>
        private bool IsActiveBridgeCache(string cacheName)
        {
            bool isActive = false;
            // Accepts a display form with a parenthesised suffix and strips it. Example:
            // "orders.env1 (active)" becomes "orders.env1". The extracted role is not used
            // afterwards.
            if (cacheName.Contains('('))
            {
                string role = cacheName.Substring(cacheName.IndexOf('(') + 1, cacheName.IndexOf(')') - cacheName.IndexOf('(') - 1);
                cacheName = cacheName.Substring(0, cacheName.IndexOf('(')).TrimEnd();
            }

            if (_configuration != null && _configuration.TargetCacheConfigList != null)
            {
                foreach (TargetCacheCofiguration cache in _configuration.TargetCacheConfigList)
                {
                    // The ID match and the status match are both case-insensitive here, unlike
                    // IsAnyActiveBridgeCache and IsConnectedBridgeCache.
                    if (cacheName.Equals(cache.CacheID, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (cache.Status.Equals(BridgeCacheStatus.ACTIVE.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            isActive = true;
                            break;
                        }
                    }
                }
            }
            return isActive;
        }

        /// <summary>
        /// Checks if any bridge cache is Active in the bridge configuration
        /// </summary>
        /// <returns></returns>
        private bool IsAnyActiveBridgeCache()
        {
            bool isActive = false;

            if (_configuration != null && _configuration.TargetCacheConfigList != null)
            {
                foreach (TargetCacheCofiguration cache in _configuration.TargetCacheConfigList)
                {
                    if (cache != null)
                    {
                        // Uses == on strings, an exact ordinal match, so a status stored as
                        // "active" is not counted as ACTIVE.
                        if (cache.Status == BridgeCacheStatus.ACTIVE.ToString())
                        {
                            isActive = true;
                            break;
                        }
                    }
                }
            }
            return isActive;
        }

        private bool IsConnectedBridgeCache(string cacheName)
        {
            bool isConnected = false;
            // Strips the same parenthesised suffix as IsActiveBridgeCache. The ID comparison below
            // is exact and case-sensitive.
            if (cacheName.Contains('('))
            {
                string role = cacheName.Substring(cacheName.IndexOf('(') + 1, cacheName.IndexOf(')') - cacheName.IndexOf('(') - 1);
                cacheName = cacheName.Substring(0, cacheName.IndexOf('(')).TrimEnd();
            }

            if (_configuration != null && _configuration.TargetCacheConfigList != null)
            {
                foreach (TargetCacheCofiguration cache in _configuration.TargetCacheConfigList)
                {
                    if (cacheName == cache.CacheID && cache.IsConnected)
                    {
                        isConnected = true;
                        break;
                    }
                }
            }
            return isConnected;
        }

        /// <summary>
        /// Returns the sync code from ConfigSynchronizationValidity, where 0 means the change was
        /// pushed.
        /// </summary>
        public int MakeNodeActive(string serverIp, bool isRestartRequest, bool isGraceFul, CancellationToken cancellationToken)
        {
            // Set before the check, so when the check returns a nonzero code the in-memory
            // configuration already names the new active node, even though nothing was pushed.
            _configuration.BridgeActive = serverIp;
            var syncValidity = ConfigSynchronizationValidity(cancellationToken);
            if (syncValidity == 0)
            {
                Task restartbridge = null;
                // The push increments ConfigVersion and carries the new BridgeActive value to
                // every node. A restart, if requested, is chained after it without an
                // OnlyOnRanToCompletion option.
                var task = ApplyConfigurationAsync(cancellationToken);
                if (isRestartRequest)
                {
                    restartbridge = task.ContinueWith(e => RestartBridge(cancellationToken));
                    restartbridge = Task.WhenAll(restartbridge);

                }
                restartbridge = Task.WhenAll(task);
                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = restartbridge,
                    Type = OperationType.MAKEACTIVE,
                    Name = LocalizedText.Make_Active_Server_Node.FormatText(),
                    Parameters = new string[] { serverIp, BridgeName }
                };
                RunningTask.Add(asyncOperation);
            }
            return syncValidity;
        }

        /// <summary>
        /// True only for three or more entries in the configuration's TargetCacheConfig array.
        /// </summary>
        public bool MoreThanTwoCaches { get { return _configuration.TargetCacheConfig.Length > 2 ? true : false; } }

        /// <summary>
        /// Collects the detach tasks of every configured cache into one flat list so the caller can
        /// join them with Task.WhenAll. An empty list completes immediately.
        /// </summary>
        private List<Task> RemoveBridgeFromCaches(CancellationToken cancellationToken)
        {
            List<Task> tasks = new List<Task>();

            if (_cacheManagers.Count > 0)
            {
                foreach (TargetCacheCofiguration bridgeCacheConfig in _configuration.TargetCacheConfigList)
                {
                    // Throws KeyNotFoundException if a configured cache has no manager, which can
                    // happen when Initialize was not called.
                    var bridgeCacheManager = _cacheManagers[bridgeCacheConfig.CacheID];
                    tasks.AddRange(bridgeCacheManager.RemoveBridgeFromCache(cancellationToken));
                }
            }

            return tasks;
        }

        /// <summary>
        /// Asks each cache manager to drop the given node and returns all their tasks in one list;
        /// the caller's continuation does not await them.
        /// </summary>
        private List<Task> RemoveBridgeNodeFromCaches(string bridgeNode, CancellationToken cancellationToken)
        {
            var tasks = new List<Task>();

            if (_cacheManagers.Count > 0)
            {
                foreach (TargetCacheCofiguration bridgeCacheConfig in _configuration.TargetCacheConfigList)
                {
                    var bridgeCacheManager = _cacheManagers[bridgeCacheConfig.CacheID];
                    tasks.AddRange(bridgeCacheManager.RemoveBridgeNodeFromCache(bridgeNode, cancellationToken));
                }
            }

            return tasks;
        }

        /// <summary>
        /// The cache inherits the bridge-wide replicator queue size before it is appended. The
        /// entry is added as is, without checking for an existing entry with the same ID.
        /// </summary>
        private void AddCacheInBridgeConfig(TargetCacheCofiguration bridgeCacheConfig)
        {
            bridgeCacheConfig.ReplicatorVirtualQueueSize = this._configuration.ReplicatorVirtualQueueSize;
            if (_configuration.TargetCacheConfigList == null)
            {
                _configuration.TargetCacheConfigList = new List<TargetCacheCofiguration>();
            }
            _configuration.TargetCacheConfigList.Add(bridgeCacheConfig);
        }

        private void RemoveCacheFromBridgeConfig(TargetCacheCofiguration bridgeCacheConfig)
        {
            // Both fields must match exactly, so an entry whose Environment differs from the given
            // configuration's is kept.
            _configuration.TargetCacheConfigList.RemoveAll(x => x.CacheID == bridgeCacheConfig.CacheID &&
            x.Environment == bridgeCacheConfig.Environment);
        }

        /// <summary>
        /// Each cache manager receives the full node string produced by AddBridgeNodeInConfig and
        /// returns its own tasks, which are gathered into one list.
        /// </summary>
        private List<Task> UpdatedCachesonNodeAdded(string bridgeServerNode, CancellationToken cancellationToken)
        {
            List<Task> tasks = new List<Task>();
            if (_cacheManagers.Count > 0)
            {
                foreach (TargetCacheCofiguration bridgeCacheConfig in _configuration.TargetCacheConfigList)
                {
                    var bridgeCacheManager = _cacheManagers[bridgeCacheConfig.CacheID];
                    tasks.AddRange(bridgeCacheManager.AddBridgeNodeFromCache(bridgeServerNode, cancellationToken));
                }
            }
            return tasks;
        }

        /// <summary>
        /// Unregisters the bridge from every node still in the configuration, concurrently. This is
        /// the second half of RemoveBridgeAsync, after the caches have been detached.
        /// </summary>
        private Task RemoveBridgeContinuityAsync(CancellationToken cancellationToken)
        {
            var bridgeNodes = _configuration.GetBridgeNodeList();
            List<Task> operations = new List<Task>();
            foreach (string bridgeNode in bridgeNodes)
            {
                var serverNode = _nodeManager.CreateOrGet(bridgeNode);
                var task = TaskHelper.RunTaskAsync(() => serverNode.CommunicationServer.UnRegisterBridge(BridgeName), cancellationToken);
                operations.Add(task);
            }
            return Task.WhenAll(operations);
        }

        /// <summary>
        /// Queries nodes one at a time and blocks on each answer. Nodes that throw, time out or
        /// return null are simply left out, and a repeated node name keeps the first answer.
        /// </summary>
        private IDictionary<string, ConfigurationVersion> GetConfigurationVersionFromAllServer(CancellationToken cancellationToken)
        {
            var bridgeNodes = _configuration.GetBridgeNodeList();
            IDictionary<string, ConfigurationVersion> configurationVersion = new Dictionary<string, ConfigurationVersion>();
            foreach (string node in bridgeNodes)
            {
                try
                {
                    var bridgeNode = _nodeManager.CreateOrGet(node);
                    var task = TaskHelper.RunTaskAsync(() => bridgeNode.CommunicationServer.GetBridgeConfigurationVersion(BridgeName), cancellationToken);
                    if (task.Result != null && !configurationVersion.ContainsKey(node))
                                       configurationVersion.Add(node, task.Result);
                }
                catch (Exception)
                {
                }
            }
            return configurationVersion;
        }

        /// <summary>
        /// Non-blocking counterpart of the per-node query above, for callers that want to await a
        /// single node.
        /// </summary>
        public Task<ConfigurationVersion> GetBridgeConfigurationVersion(BridgeNode bridgeNode, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => bridgeNode.CommunicationServer.GetBridgeConfigurationVersion(BridgeName), cancellationToken);
        }

        /// <summary>
        /// Replaces the whole local configuration with the node's copy. This changes BridgeName,
        /// node lists and version numbers at once, while the cache managers are left as they are.
        /// </summary>
        private Task ResyncBridgeConfigFromServer(BridgeNode connection, CancellationToken cancellationToken)
        {
            // Reload Bridge configuration from server
            var fetchChangesFromServerNodeTask = TaskHelper.RunTaskAsync(() => connection.CommunicationServer.GetBridgeConfiguration(BridgeName), cancellationToken);
            return fetchChangesFromServerNodeTask.ContinueWith(antecedent =>
            {
                if (antecedent.Result != null)
                {
                    _configuration = antecedent.Result;
                }
                else
                {
                    // A null configuration from the node is raised as an error so the chained
                    // continuation below faults instead of keeping the old configuration silently.
                    throw new System.Management.ManagementException(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.BRIDGE_NOT_REGISTERED, null));
                }
            })
                .ContinueWith(e =>
                {
                    // Rethrows any failure from the fetch or the replacement, so BridgeChanged
                    // fires only after a successful reload and the returned task faults otherwise.
                    e.GetAwaiter().GetResult();
                    BridgeChanged?.Invoke(this.Hook, this, BridgeChangeType.Updated);
                });
        }

        /// <summary>
        /// Used only by the OverrideConfig path of SynchronizeConfiguration; the deployment version
        /// is not touched.
        /// </summary>
        private void UpdatedConfigVersion(double configVersion)
        {
            this._configuration.ConfigVersion = configVersion;
        }

        private string AddBridgeNodeInConfig(string bridgeNode)
        {

            // Contains is an exact, case-sensitive string match, so the same host in different
            // case is added twice.
            if (!_configuration.GetBridgeNodeList().Contains(bridgeNode))
            {
                // When the list is empty, the first node added also becomes the active node. Later
                // nodes are appended with a comma and leave BridgeActive unchanged.
                if (_configuration.GetBridgeNodeList().Count > 0)
                {
                    _configuration.BridgeNodes = _configuration.BridgeNodes + "," + bridgeNode;
                }
                else
                {

                    _configuration.BridgeNodes = bridgeNode;
                    _configuration.BridgeActive = bridgeNode;
                }
            }
            return _configuration.BridgeNodes;
        }

        private bool RemoveBridgeNodeFromConfig(string bridgeNode)
        {
            var serverNodeList = _configuration.GetBridgeNodeList();
            // The node's resolved IP and name are used below so that a node stored by IP can be
            // removed by host name, and the reverse.
            var bridgeNodetManager = _nodeManager.CreateOrGet(bridgeNode);
            // Iterates over a copy so entries can be removed from the list while looping. A node
            // matches by its given string, by the resolved IP, or, for entries that are not IP
            // addresses, by the resolved name.
            foreach (string node in serverNodeList.ToArray())
            {
                System.Net.IPAddress ipAddress;
                if (node.Equals(bridgeNode, StringComparison.OrdinalIgnoreCase) ||
                    bridgeNodetManager != null && node.Equals(bridgeNodetManager.IP, StringComparison.OrdinalIgnoreCase) ||
                    bridgeNodetManager != null && !System.Net.IPAddress.TryParse(node, out ipAddress) && node.Equals(bridgeNodetManager.Name, StringComparison.OrdinalIgnoreCase))
                {
                    serverNodeList.Remove(node);
                }
            }

            _configuration.BridgeNodes = string.Join(",", serverNodeList.ToArray());
            // Keeps the active node if it survived, otherwise falls back to the first remaining
            // node, or an empty string when none are left. Example: nodes "a,b,c" with active "b",
            // removing "b" gives "a,c" with active "a".
            _configuration.BridgeActive = serverNodeList.Contains(_configuration.BridgeActive) ? _configuration.BridgeActive : (serverNodeList.Count > 0 ? (string)serverNodeList[0] : string.Empty);

            // Returns true if any bridge node is left otherwise false
            return serverNodeList.Count > 0 ? true : false;
        }

        /// <summary>
        /// Bumped by node and cache additions and removals, while ApplyConfigurationAsync bumps the
        /// config version. ConfigSynchronizationValidity compares the deployment version first.
        /// </summary>
        private void IncrementDepVersion()
        {
            _configuration.DeploymentVersion++;
        }

        private void DecrementDepVersion()
        {
            _configuration.DeploymentVersion--;
        }

        private void DecrementConfigVersion()
        {
            _configuration.ConfigVersion--;
        }

        private void IncrementConfigVersion()
        {
            _configuration.ConfigVersion++;
        }

        /// <summary>
        /// Returns a new list copied from the configuration, so changes to it do not affect the
        /// bridge.
        /// </summary>
        public List<string> GetIPList()
        {
            List<string> bridgeSettingsList = new List<string>();
            foreach (string node in _configuration.GetBridgeNodeList())
            {
                bridgeSettingsList.Add(node);
            }
            return bridgeSettingsList;
        }

        /// <summary>
        /// Returns one entry per configured node. If a node cannot be reached or its server does
        /// not implement IWebStatistics, the requested counters list itself is stored for that
        /// node, so several keys may share that one instance.
        /// </summary>
        public Dictionary<string, List<PerfmonCounterDetails>> GetAllPerfmonValues(List<PerfmonCounterDetails> counters)
        {
            Dictionary<string, List<PerfmonCounterDetails>> resultList = new Dictionary<string, List<PerfmonCounterDetails>>();

            foreach (string item in _configuration.GetBridgeNodeList())
            {
                var bridgeNode = _nodeManager.CreateOrGet(item);
                try
                {
                    var status = ((IWebStatistics)bridgeNode.CommunicationServer).GetPerfmonValues(counters, BridgeName);
                    resultList.Add(item, status);
                }
                catch (Exception)
                {
                    resultList.Add(item, counters);
                }
            }
            return resultList;
        }

        /// <summary>
        /// The cast throws InvalidCastException if the node's communication server does not
        /// implement IWebStatistics; this and the next two methods do not catch it.
        /// </summary>
        public Dictionary<string, string> GetPerfmonCategoryNames(string ipAddress)
        {
            var bridgeNode = _nodeManager.CreateOrGet(ipAddress);
            return ((IWebStatistics)bridgeNode.CommunicationServer).GetPerfmonCategoryNames();
        }

        public List<string> GetPerfmonInstanceNames(string ipAddress, string categoryName)
        {
            var bridgeNode = _nodeManager.CreateOrGet(ipAddress);
            return ((IWebStatistics)bridgeNode.CommunicationServer).GetPerfmonInstanceNames(categoryName).ToList();
        }

        public List<string> GetPerfmonCounterNames(string ipAddress, string categoryName, string instanceName)
        {
            var bridgeNode = _nodeManager.CreateOrGet(ipAddress);
            return ((IWebStatistics)bridgeNode.CommunicationServer).GetPerfmonCounterNames(categoryName, instanceName).ToList();
        }

        public JArray GetDefaultCounters()
        {
            // The path is relative, so it is resolved against the process's current working
            // directory.
            return Helper.ParseJsonArray("Resources/BridgeStatisticsDefaultCounters.json");

        }
        public virtual List<NotificationInfo> GetNotification()
        {
            // Throttles refreshes to one per five seconds. Calls inside that window get an empty
            // list, not the last batch, so a caller polling every second sees each batch only
            // once.
            if ((DateTime.Now - _lastNotificationsUpdate).TotalSeconds > _notificationUpdateInterval)
            {
                UpdateNotifications();
                _lastNotificationsUpdate = DateTime.Now;

                return _notificationsList.ToList();
            }
            return new List<NotificationInfo>();
        }

        /// <summary>
        /// Moves finished operations out of RunningTask into fresh notifications. IsCompleted is
        /// also true for faulted and cancelled tasks, so failures are reported and removed the same
        /// way.
        /// </summary>
        private void UpdateNotifications()
        {
            var toRemoveTasks = new List<IAsyncOperation>();
            // The list is cleared first, so notifications from the previous refresh are not
            // repeated.
            lock (_notificationsList)
            {
                _notificationsList.Clear();
                foreach (IAsyncOperation operation in RunningTask.ToArray())
                {
                    if (operation.Task.IsCompleted || operation.Task.IsFaulted)
                    {
                        _notificationsList.Add(new NotificationInfo() { Message = operation.ToString() });
                        toRemoveTasks.Add(operation);
                    }
                }
            }
            lock (RunningTask)
            {
                // Builds a new list without the finished operations and replaces the property's
                // value, which is why the lock is taken on the old list instance.
                RunningTask = RunningTask.Except(toRemoveTasks).ToList();
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the configured node strings; unlike
        /// RemoveBridgeNodeFromConfig, no IP or name resolution is done.
        /// </summary>
        public bool IsNodeAlreadyAdded(string newServer)
        {
            return _configuration.GetBridgeNodeList().Contains(newServer);
        }

        /// <summary>
        /// A synchronous remote call; any communication failure is thrown to the caller.
        /// </summary>
        public bool IsActiveNode(string server)
        {
            var node = _nodeManager.CreateOrGet(server);
            return node.CommunicationServer.IsActiveNode(BridgeName);
        }

        /// <summary>
        /// Queries each managed cache one after another. A cache whose status call throws is
        /// recorded as an already-faulted error operation, so it appears in the next notification
        /// batch instead of failing this call.
        /// </summary>
        public List<string> GetBridgeRunningCaches(CancellationToken cancellationToken)
        {
            List<string> runningCaches = new List<string>();

            foreach (var cache in _cacheManagers)
            {
                try
                {
                    var result = cache.Value.GetCacheStatus(cancellationToken);
                    // Compares the status by its string form, so only a value whose name is
                    // exactly "Running" counts.
                    if (result.Status.ToString() == "Running")
                    {
                        runningCaches.Add(result.CacheName);
                    }
                }
                catch (Exception)
                {
                    AsyncOperation asyncOperation = new AsyncOperation()
                    {
                        Task = Task.FromException(new Exception("")),
                        IsError = true,
                        Type = OperationType.RUNNINGCACHESTATUS,
                        Name = "RUNNING_CACHE_STATUS",
                        Parameters = new string[] { cache.Value.CacheName }
                    };
                    RunningTask.Add(asyncOperation);
                }
            }
            return runningCaches;
        }

        /// <summary>
        /// Example: with EnvironmentCount 3 this returns "env3". The count only grows through
        /// AddBridgeCacheAsync, so the name does not change between calls that add no cache.
        /// </summary>
        public string GetBrideCacheEnvironmentName()
        {
            return "env" + EnvironmentCount;
        }

        /// <summary>
        /// Maps each input name to a display string, falling back to the input itself when the
        /// lookup throws. A name repeated in the array makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public Dictionary<string, string> GetNodeIpAndNameList(string[] nodeNamesList)
        {
            Dictionary<string, string> nodenamesAndIps = new Dictionary<string, string>();

            for (int i = 0; i < nodeNamesList.Length; i++)
            {
                string result = nodeNamesList[i];
                try
                {
                    result = NodeManager.Instance.CreateOrGet(nodeNamesList[i]).GetNodeIpAndName();
                    // A result with no space is treated as an IP without a resolved name and
                    // logged as an error.
                    if (result.Split(" ").Length == 1 && _logger != null)
                    {
                        _logger.LogError("Unable to fetch name of node :" + nodeNamesList[i]);
                    }
                }
                catch { }
                nodenamesAndIps.Add(nodeNamesList[i], result);
            }
            return nodenamesAndIps;
        }

        /// <summary>
        /// Falls back to the given address on any failure, so callers always get a displayable
        /// string.
        /// </summary>
        public string GetNodeIpAndName(string nodeIp)
        {
            try
            {
                string nodeNameAndIp = NodeManager.Instance.CreateOrGet(nodeIp).GetNodeIpAndName();
                if (nodeNameAndIp.Split(" ").Length == 1 && _logger != null)
                {

                    // Logs at Information level, but only when Debug logging is enabled, so with
                    // the default level the message never appears.
                    if (_logger.IsEnabled(LogLevel.Debug))
                        _logger.LogInformation("Unable to fetch name of node: " + nodeIp);
                }

                return nodeNameAndIp;
            }
            catch
            {
                return nodeIp;
            }
        }

        /// <summary>
        /// Overwrites any earlier value, and nothing checks the string.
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

        #endregion
    }
}
