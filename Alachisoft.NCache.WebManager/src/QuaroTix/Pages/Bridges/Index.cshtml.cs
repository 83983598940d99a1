/*
 * Backs the bridges list page. On load it fills the session's bridge managers and the
 * ExistingBridges view map, either from a bridge node reachable at one of this machine's own IP
 * addresses or from bridge states saved for this state ID, and then synchronizes every known
 * bridge configuration. The post handlers start, stop, restart, refresh or remove selected bridges
 * by config ID. Each handler looks up the bridge's manager in the session bridge manager and logs
 * per-bridge failures instead of aborting the batch. Node connections come from the shared
 * BridgeNodeManager instance, and saved states whose nodes no longer return a configuration are
 * pruned from the persistent store.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.PremiseProvider.Model;
using Microsoft.AspNetCore.Mvc;
using CacheType = Alachisoft.NCache.WebManager.State.Model.CacheType;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.WebManager.State;
using Alachisoft.NCache.WebManager.State.Model;
using Alachisoft.NCache.WebManager.State.Management;
using Alachisoft.NCache.PremiseProvider;

namespace QuaroTix.Pages.Bridges
{
    public class IndexModel : AbstractPageModel
    {
        private ILogger _logger;

        /// <summary>
        /// Maps each config ID to the display details of a bridge shown on the page.
        /// LoadLocalNodeBridges and LoadBridgesFromLastState add to this map, so OnGet must assign
        /// it before calling them.
        /// </summary>
        public IDictionary<string, BridgeDetails> ExistingBridges { get; set; }

        /// <summary>
        /// Process-wide node manager shared with other pages. Callers here treat both a null result
        /// and an exception from CreateOrGet as an unreachable node.
        /// </summary>
        private readonly BridgeNodeManager _nodeManager = BridgeNodeManager.Instance;

        public IndexModel(ILogger<IndexModel> logger, IDependencyInverter inverter) : base(inverter)
        {
            _logger = logger;
          
        }

        public void OnGet()
        {
            PreOnGet();
            var sessionBridgeManager = SessionBridgeManager;
            ExistingBridges = sessionBridgeManager.GetExistingBridges();
            // An empty session map means this session has loaded nothing yet, so bridges are
            // pulled either from this machine or from the persisted state.
            if (ExistingBridges.Count < 1)
            {
                if (PersistentStateStore.IsFirstSession(StateId, CacheType.Bridge))
                {
                    this.LoadLocalNodeBridges(sessionBridgeManager);
                }
                else
                {
                    // On a later session for the same state ID, the bridges remembered in the
                    // persistent store are reloaded from their own nodes.
                    this.LoadBridgesFromLastState(
                    sessionBridgeManager: sessionBridgeManager,
                    bridgeStates: this.PersistentStateStore.GetBridges(StateId));
                }
            }
            // Runs on every load, including right after the first-session load above. It only adds
            // config IDs not yet in ExistingBridges, so bridges restored from saved state keep
            // their entries.
            this.LoadLocalNodeBridges(sessionBridgeManager);
            // Re-read from the session manager so the page shows what the managers hold after both
            // loads.
            ExistingBridges = sessionBridgeManager.GetExistingBridges();

            ICollection<string> configkeys = sessionBridgeManager.GetBridgeConfigKeys();
            // Synchronizes every session bridge with its node's configuration. The JSON result is
            // discarded here, and per-bridge errors are only logged.
            this.OnPostRefreshBridge(configkeys.ToArray<string>());
        }

        /// <summary>
        /// Drops the managers from this session only; unlike OnPostRemoveBridge, it sends nothing
        /// to the bridge nodes.
        /// </summary>
        public JsonResult OnPostRemoveBridgeFromView(string[] selectedbridges)
        {
            var sessionBridgeManager = SessionBridgeManager;
            for (int i = 0; i < selectedbridges.Length; i++)
            {
                sessionBridgeManager.RemoveBridgeManager(selectedbridges[i]);
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Returns a map of bridge name to error text for bridges refused for having fewer than two
        /// caches, so an empty map means none were refused. Exceptions thrown while starting are
        /// logged but not added to the map.
        /// </summary>
        public JsonResult OnPostStartBridge(string[] selectedbridges)
        {
            Dictionary<string, string> errNodes = new Dictionary<string, string>();
            CancellationToken cancellationToken = new CancellationToken();
            var sessionBridgeManager = SessionBridgeManager;
            var tasks = new List<Task>();
            try
            {
                foreach (var bridgeId in selectedbridges)
                {
                    try
                    {
                        var bridge = sessionBridgeManager.GetBridgeManager(bridgeId);
                        // Example: a bridge with one cache has CachesCount 1, so it is not
                        // started, and "Name: Minimum two caches are required..." is recorded
                        // under its name.
                        if(bridge.CachesCount > 1)
                        {
                            Task task = bridge.StartBridgeAsync(cancellationToken);
                            // Each start is awaited before the next bridge is handled, so bridges
                            // start one after another. A failure surfaces here as an
                            // AggregateException caught by the per-bridge catch, and the later
                            // WaitAll only sees finished tasks.
                            task.Wait();
                            tasks.Add(task);
                        }
                        else
                        {
                            string error = bridge.BridgeName + ": Minimum two caches are required to start the bridge.";
                            _logger.LogError(error);
                            errNodes.Add(bridge.BridgeName, error);
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception Occurred While Starting Bridge Against ConfigID {0}", bridgeId);
                    }
                }
                Task.WaitAll(tasks.ToArray());
            }
            catch(Exception ex)
            {
                _logger.LogError("Error occured while executing the start command", ex);
            }
            return new JsonResult(errNodes);
        }

        /// <summary>
        /// Issues all stop calls first and then waits for them together. A bridge whose lookup or
        /// stop call throws synchronously is logged and skipped, and the result is true regardless.
        /// </summary>
        public JsonResult OnPostStopBridge(string[] selectedbridges)
        {
            CancellationToken cancellationToken = new CancellationToken();
            var sessionBridgeManager = SessionBridgeManager;
            var tasks = new List<Task>();
            try
            {
                foreach (var bridgeId in selectedbridges)
                {
                    try
                    {
                        var stopTask = sessionBridgeManager
                            .GetBridgeManager(bridgeId)
                            .StopBridgeAsync(cancellationToken);
                        tasks.Add(stopTask); 
                    }
                    catch (Exception ex)
                    {

                        _logger.LogError(ex, "Exception occurred while stopping bridge against configId {0}", bridgeId);
                    }
                }
                // If a stop task faulted, WaitAll throws an AggregateException once every task has
                // ended, and the outer catch logs it.
                Task.WaitAll(tasks.ToArray());;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error occured while executing the stop command", ex); 
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Asks each bridge's manager to remove the bridge, then drops that manager from the
        /// session.
        /// </summary>
        public JsonResult OnPostRemoveBridge(string[] selectedbridges)
        {
            CancellationToken cancellationToken = new CancellationToken();
            var sessionBridgeManager = SessionBridgeManager;
            for (var i = 0; i < selectedbridges.Length; i++)
            {
                var bridgeManger = sessionBridgeManager.GetBridgeManager(selectedbridges[i]);
                bridgeManger.RemoveBridgeAsync(cancellationToken);

                sessionBridgeManager.RemoveBridgeManager(selectedbridges[i]);
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Polled by the page for a single bridge; returns whatever GetBridgeServerStatus reports,
        /// serialized as JSON.
        /// </summary>
        public JsonResult OnGetPollForBridgeStatus(string configId)
        {
            var sessionBridgeManager = SessionBridgeManager;
            var bridgeManager = sessionBridgeManager.GetBridgeManager(configId);
            return new JsonResult(bridgeManager.GetBridgeServerStatus());
        }

        /// <summary>
        /// Pulls the current configuration for each listed bridge using the Compatible version
        /// option. A failing bridge is logged and the rest still run. OnGet also calls this with
        /// all session config keys.
        /// </summary>
        public JsonResult OnPostRefreshBridge(string[] bridgeIds)
        {
            CancellationToken cancellationToken = new CancellationToken();
            var sessionBridgeManager = SessionBridgeManager;
            foreach(var id in bridgeIds)
            {
                try
                {
                    var bridgeManager = sessionBridgeManager.GetBridgeManager(id);
                    bridgeManager.SynchronizeConfiguration(cancellationToken, ConfigurationVersionOption.Compatible);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception occurred while refresh bridge {0}", id);
                }
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Same shape as OnPostStopBridge: restart tasks are collected and awaited together,
        /// failures are only logged, and the result is always true.
        /// </summary>
        public JsonResult OnPostRestartBridge(string[] selectedbridges)
        {
            CancellationToken cancellationToken = new CancellationToken();
            var sessionBridgeManager = SessionBridgeManager;
            var tasks = new List<Task>();
            try
            {
                foreach (var bridgeId in selectedbridges)
                {
                    try
                    {
                        var restartTask = sessionBridgeManager
                            .GetBridgeManager(bridgeId)
                            .RestartBridge(cancellationToken);
                        tasks.Add(restartTask);
                    }
                    catch (Exception ex)
                    {

                        _logger.LogError(ex, "Exception occurred while stopping bridge against configid {0}", bridgeId);
                    }
                }
                Task.WaitAll(tasks.ToArray());
                ;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error occured while executing the restart command", ex); ;
            }

            return new JsonResult(true);
        }

        /// <summary>
        /// Looks for a bridge node at this machine's own IP addresses and adds every bridge
        /// configured on it to the session managers and to ExistingBridges, which must already be
        /// non-null.
        /// </summary>
        public void LoadLocalNodeBridges(SessionBridgeManager manager)
        {
            BridgeNode bridgeNode = null;
            
            var allIps = Helper.GetLocalIPAddress();
            // Tries addresses in order and stops at the first one that yields a node. An exception
            // from CreateOrGet counts as no node for that address.
            for(int i = 0; i < allIps.Count; i ++)
            {
                try
                {
                    bridgeNode = _nodeManager.CreateOrGet(allIps[i]);
                }
                catch(Exception) { }
                if (bridgeNode != null )
                {
                    break;
                }
            }
            if (bridgeNode != null)
            {
                // Blocks on the async call, which returns the configurations of the bridges hosted
                // on the node.
                var bridgesConfigurationsMap = bridgeNode.GetAllBridgesConfigurationAsync(CancellationToken.None).Result;
                foreach (var bridgeConfigurations in bridgesConfigurationsMap)
                {
                    var bridgeManager = manager.CreateOrGetBridgeManager(bridgeConfigurations, _logger);
                    // The status is cast to ArrayList for ServerInfos, so GetBridgeServerStatus
                    // must return one here.
                    var infos = (ArrayList)bridgeManager.GetBridgeServerStatus();
                    var details = new BridgeDetails()
                    {
                        ConfigId = bridgeConfigurations.ConfigID,
                        Name = bridgeConfigurations.ID,
                        ServerInfos = infos
                    };
                    details.BridgeCaches = new Dictionary<string, BridgeCacheDetails>();
                    foreach (var targetCacheCofiguration in bridgeConfigurations.TargetCacheConfig)
                    {
                        var cacheDetails = new BridgeCacheDetails()
                        {
                            Name = targetCacheCofiguration.CacheID,
                            Status = targetCacheCofiguration.Status
                        };
                        details.BridgeCaches.Add(targetCacheCofiguration.CacheID, cacheDetails);
                    }

                    // Entries already present, for example those restored from saved state, are
                    // kept rather than overwritten.
                    if (!this.ExistingBridges.ContainsKey(bridgeConfigurations.ConfigID))
                        this.ExistingBridges.Add(bridgeConfigurations.ConfigID, details);
                }
            }
        }

        /// <summary>
        /// Loads the bridges saved in the last state from their bridge nodes
        /// </summary>
        /// <param name="sessionBridgeManager"></param>
        /// <param name="bridgeStates"></param>
        private void LoadBridgesFromLastState(SessionBridgeManager sessionBridgeManager, IList<BridgeState> bridgeStates)
        {
            // Creates one lookup task per saved bridge, all running in parallel. Each task carries
            // its BridgeState as AsyncState so results can be matched back afterwards.
            var tasks = new List<Task<BridgeConfiguration>>(bridgeStates.Count);
            foreach (var bridgeState in bridgeStates)
            {
                tasks.Add(GetBridgeConfigAsync(bridgeState, sessionBridgeManager, CancellationToken.None));
            }
            Task[] taskArray = tasks.ToArray();
            try
            {
                // Waits at most 60 seconds in total. Tasks still running after that are not
                // IsCompletedSuccessfully below, so their saved state is dropped. If a task
                // faulted, WaitAll throws; this is logged and every task is still examined.
                Task.WaitAll(taskArray, TimeSpan.FromSeconds(60));
            }
            catch (AggregateException ex)
            {
                _logger.LogError(ex, "Exception occurred while loading bridges from last state");
            }
            foreach (var task in tasks)
            {
                // Recovers the saved state from the tuple passed as state to Task.Factory.StartNew
                // in GetBridgeConfigAsync.
                var (bridgeState, _) = ((BridgeState, SessionBridgeManager))task.AsyncState;
                // A lookup that faulted, was canceled or is still running removes the bridge from
                // the persistent store, so it is not tried again on the next session.
                if (!task.IsCompletedSuccessfully)
                {
                    this.PersistentStateStore.RemoveState(stateId: this.StateId, bridgeState: bridgeState);
                    continue;
                }

                BridgeConfiguration config = task.Result;
                // Null means none of the saved node IPs returned a configuration for this bridge
                // name, so that state is removed too. Example: a saved bridge whose two nodes are
                // both unreachable ends here.
                if (config == null)
                {
                    this.PersistentStateStore.RemoveState(stateId: this.StateId, bridgeState: bridgeState);
                    continue;
                }

                var bridgeManager = sessionBridgeManager.CreateOrGetBridgeManager(config, _logger);

                var infos = bridgeManager.GetBridgeServerStatus();
                var details = new BridgeDetails
                {
                    Name = config.ID,
                    ConfigId = config.ConfigID,
                    ServerInfos = infos,
                    BridgeCaches = new Dictionary<string, BridgeCacheDetails>()
                };

                foreach (var targetCacheCofiguration in config.TargetCacheConfig)
                {
                    var cacheDetails = new BridgeCacheDetails
                    {
                        Name = targetCacheCofiguration.CacheID,
                        Status = targetCacheCofiguration.Status
                    };

                    // A repeated cache ID keeps its first entry instead of throwing.
                    if (!details.BridgeCaches.ContainsKey(targetCacheCofiguration.CacheID))
                        details.BridgeCaches.Add(targetCacheCofiguration.CacheID, cacheDetails);
                }
                // Indexer assignment replaces any existing entry for this config ID.
                this.ExistingBridges[config.ConfigID] = details;
            }
        }

        /// <summary>
        /// Queues a task that walks the saved node IPs in order and returns the first non-null
        /// configuration found under the bridge's name, or null if no node returns one. Failing to
        /// connect to a node moves on to the next IP, but an exception from GetBridgeConfig faults
        /// the task.
        /// </summary>
        private Task<BridgeConfiguration> GetBridgeConfigAsync(BridgeState bridgeState, SessionBridgeManager sessionBridgeManager, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(state =>
            {
                var (bridgeStateInner, _) = ((BridgeState, SessionBridgeManager))state;
                var bridgeNodeIps = bridgeStateInner.BridgeNodes;
                foreach (var bridgeNodeIp in bridgeNodeIps)
                {
                    BridgeNode bridgeNode = null;
                    try
                    {
                        bridgeNode = this._nodeManager.CreateOrGet(bridgeNodeIp);
                    }
                    catch
                    {
                    }

                    if (bridgeNode != null)
                    {
                        BridgeConfiguration config = bridgeNode.GetBridgeConfig(bridgeStateInner.BridgeName, cancellationToken).Result;
                        if (config != null)
                        {
                            return config;
                        }
                    }
                    
                }
                return null;
            }, state: (bridgeState, sessionBridgeManager), cancellationToken);
        }
    }
}
