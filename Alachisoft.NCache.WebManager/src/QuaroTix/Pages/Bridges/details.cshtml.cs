/*
 * Backs a bridge details page: the GET handler loads one bridge's settings from the session's
 * bridge manager by config id and fills the view properties. The POST handlers, mostly called from
 * page scripts, start, stop, add or remove bridge nodes and caches and return JSON results keyed
 * by node or cache. The handlers that save settings, add nodes, remove nodes or remove caches
 * first call ConfigSynchronizationValidity and stop with its non-zero code instead of acting.
 * Remote nodes are reached through the BridgeNodeManager singleton. Every async call is blocked on
 * with Wait or Result, so each handler returns only after the remote work ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.WebManager.State.Management;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace QuaroTix.Pages.Bridges
{
    /// <summary>
    /// Page model whose handlers all resolve a bridge through the SessionBridgeManager inherited
    /// from AbstractPageModel, using the config id posted with the request or bound to
    /// BridgeConfigId.
    /// </summary>
    public class detailsModel : AbstractPageModel
    {
        private ILogger _logger;
        /// <summary>
        /// Never assigned in this class, so it stays default(CancellationToken), which never
        /// signals cancellation; every remote call below therefore runs until it finishes or fails.
        /// </summary>
        private CancellationToken cancellationToken;
        /// <summary>
        /// Shared singleton; CreateOrGet(ip) hands back a per-node manager used to query or control
        /// that bridge node's service.
        /// </summary>
        private readonly BridgeNodeManager _nodeManager = BridgeNodeManager.Instance;
        /// <summary>
        /// Starts empty so GetBridgeActiveNode knows it has not yet been worked out for this
        /// request.
        /// </summary>
        public string BridgeActiveNode { get; set; } = "";

        [BindProperty]
        public int BulkOpSize { get; set; } = 500;

        [BindProperty]
        public int ConnectionRetryInterval { get; set; } = 3;
        public detailsModel(ILogger<detailsModel> logger, IDependencyInverter inverter) : base(inverter) 
        {
            _logger = logger;
        }
        public string Name { get; private set; }

        [BindProperty]
        public string BridgeConfigId { get; set; }

        [BindProperty]
        public BridgeConfiguration BridgeConfig { get; set; }
        public string[] BridgeNodes { get; set; }
        public Dictionary<string, string> BridgeNodeNames { get; set; }
        /// <summary>
        /// Loads the bridge named by bridgeConfigId and prepares everything the page renders.
        /// BridgeNodes comes from splitting the comma-separated BridgeNodes setting, so "a,b" gives
        /// ["a","b"] and an empty setting gives one empty entry. BulkOpSize and
        /// ConnectionRetryInterval are read from the first target cache only, matching OnPost,
        /// which writes the same values to every target cache. RefreshBridge is started but not
        /// awaited, and AddBridgeCachesInBridgeManager runs afterwards.
        /// </summary>
        public void OnGet(string bridgeConfigId)
        {
            BridgeConfigId = bridgeConfigId;
            var bridgeManager = SessionBridgeManager.GetBridgeManager(bridgeConfigId);
            BridgeConfig = bridgeManager.BridgeSettings;
            BridgeNodes = BridgeConfig.BridgeNodes.Split(',');
            BridgeNodeNames = bridgeManager.GetNodeIpAndNameList(BridgeNodes);
            if (BridgeConfig.TargetCacheConfigList.Count > 0)
            {
                BulkOpSize = BridgeConfig.TargetCacheConfigList[0].BulkSize;
                ConnectionRetryInterval = BridgeConfig.TargetCacheConfigList[0].ConnectionRetryInterval;

            }
            Name = bridgeManager.BridgeName;
            RefreshBridge(bridgeConfigId);
            bridgeManager.AddBridgeCachesInBridgeManager();
        }
        /// <summary>
        /// Asks the bridge manager to synchronize its configuration. A missing manager means
        /// nothing to refresh, and any exception is logged rather than thrown, since OnGet does not
        /// wait on the returned task.
        /// </summary>
        private async Task RefreshBridge(string bridgeId)
        {
            try
            {
                var manager = SessionBridgeManager.GetBridgeManager(bridgeId);
                if (manager == null) 
                    return;
                await manager.SynchronizeConfiguration(cancellationToken);
            }
            catch (Exception ex) 
            {
                _logger.LogError(ex, "Exception Occured While refreshing bridge {0}", bridgeId);
            }
        }

        /// <summary>
        /// Saves the edited settings. The posted BridgeConfig is only a carrier of form values; its
        /// fields are copied onto the session manager's own BridgeSettings, which
        /// ApplyConfigurationAsync then pushes out. If ConfigSynchronizationValidity reports a
        /// non-zero code, nothing is copied and the user is sent to the SyncBridgeConfig page with
        /// that code.
        /// </summary>
        public ActionResult OnPost()
        {
            var data = Request.Form["bridgeNodes"];
            var bridgeManager = SessionBridgeManager.GetBridgeManager(BridgeConfigId);
            var bridgeConfiguration = bridgeManager.BridgeSettings;
            int errorCode = bridgeManager.ConfigSynchronizationValidity(cancellationToken);
            if (errorCode != 0)
            {
                return RedirectToPage("../SyncBridgeConfig", new { errorCode = errorCode.ToString(), configId = BridgeConfigId,bridgeId = BridgeConfig.ID});
            }
            bridgeConfiguration.BridgePort = BridgeConfig.BridgePort;
            bridgeConfiguration.QueueConfig.OptimizationEnabled = BridgeConfig.QueueConfig.OptimizationEnabled;
            bridgeConfiguration.QueueConfig.Size = BridgeConfig.QueueConfig.Size;
            bridgeConfiguration.ReplicatorVirtualQueueSize = BridgeConfig.ReplicatorVirtualQueueSize;
            bridgeConfiguration.PerfCounterConfig.PerfEnabled = BridgeConfig.PerfCounterConfig.PerfEnabled;
            bridgeConfiguration.AutoStartBridge = BridgeConfig.AutoStartBridge;
            // The single posted bulk size, retry interval and virtual queue size are applied to
            // every target cache, e.g. BulkOpSize 500 sets BulkSize 500 on both caches of a
            // two-cache bridge.
            foreach (var cache in bridgeConfiguration.TargetCacheConfigList)
            {
                cache.BulkSize = BulkOpSize;
                cache.ConnectionRetryInterval = ConnectionRetryInterval;
                cache.ReplicatorVirtualQueueSize = BridgeConfig.ReplicatorVirtualQueueSize;
            }
            bridgeManager.ApplyConfigurationAsync(cancellationToken).Wait();
            // Redirects back to this page so OnGet reloads the saved settings.
            return RedirectToPage("./details", new { bridgeConfigId = BridgeConfigId });
        }

        /// <summary>
        /// Starts the bridge on each listed node and returns a node-to-message dictionary.
        /// Dictionary.Add throws on a repeated key, so each node is expected once in the array.
        /// </summary>
        public JsonResult OnPostStartNode(string[] nodesToStart, string configId, string bridgeName)
        {
            IDictionary<string, string> details = new Dictionary<string, string>();
            var manager = SessionBridgeManager;
            foreach (var node in nodesToStart)
            {
                try
                {
                    // Checks that this bridge is registered on the node before starting it; a
                    // failed remote check surfaces through Result as an AggregateException,
                    // handled in the catch.
                    bool bridgeExists = _nodeManager.CreateOrGet(node).IsBridgeAlreadyExistAsync(bridgeName, cancellationToken).Result;
                    if (bridgeExists)
                    {
                        var bridgeMngr = manager.GetBridgeManager(configId);
                        // A bridge needs at least two caches; with one or none the node is
                        // reported with a message and no start is attempted.
                        if (bridgeMngr.CachesCount > 1)
                        {
                            var task = bridgeMngr.StartBridgeNodeAsync(cancellationToken, node);
                            task.Wait();
                            if (task.IsCompletedSuccessfully)
                                details.Add(node, "started on node");
                        }
                        else
                            details.Add(node, "Minimum two caches are required to start the bridge.");
                    }
                    else
                    {
                        string message = string.Empty;
                        if (!bridgeExists)
                        {
                            message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.BRIDGE_NOT_REGISTERED, new string[] { bridgeName, node });
                            _logger.LogError(message);
                            details.Add(node, message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message, node);
                    // Wait and Result wrap failures in an AggregateException, so the inner
                    // exception's message is preferred when present.
                    details.Add(node, (ex.InnerException ?? ex).Message);
                }
            }
            return new JsonResult(details);
        }

        /// <summary>
        /// Stops the bridge on each listed node, passing false as the last argument of
        /// StopBridgeNodeAsync, and returns a node-to-message dictionary in the same form as
        /// OnPostStartNode.
        /// </summary>
        public JsonResult OnPostStopNode(string[] nodesToStop, string configId, string bridgeName)
        {
            IDictionary<string, string> details = new Dictionary<string, string>();
            var manager = SessionBridgeManager;
            foreach (var node in nodesToStop)
            {
                try
                {
                    var remoteMananger = _nodeManager.CreateOrGet(node);
                    // Registration is checked per node before stopping; an unregistered node gets
                    // the CACHE_NOT_REGISTERED message built from the bridge name and node.
                    bool bridgeExists = remoteMananger.IsBridgeAlreadyExistAsync(bridgeName, cancellationToken).Result;
                    if (bridgeExists)
                    {
                        var task = manager.GetBridgeManager(configId).StopBridgeNodeAsync(cancellationToken, node, false);
                        task.Wait();
                        if (task.IsCompletedSuccessfully)
                            details.Add(node, "stopped on node");
                    }
                    else
                    {
                        string message = string.Empty;
                        if (!bridgeExists) 
                        {
                            message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_NOT_REGISTERED, new string[] { bridgeName, node });
                            _logger.LogError(message);
                            details.Add(node, message);
                            
                        }
                        else
                        {
                            message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", remoteMananger.IP });
                            _logger.LogError(message);
                            details.Add(node, message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message, node);
                    details.Add(node, ex.Message);
                }
            }
            return new JsonResult(details);
        }

        /// <summary>
        /// Starts the service on each listed node and reports "service started" or the innermost
        /// exception message per node; the restart and stop handlers below follow the same pattern.
        /// </summary>
        public JsonResult OnPostStartServiceOnNode(string[] nodesToStartService)
        {
            IDictionary<string, string> details = new Dictionary<string, string>();
            foreach (var node in nodesToStartService)
            {
                try
                {
                    var task = _nodeManager.CreateOrGet(node).StartService(cancellationToken);
                    task.Wait();
                    if (task.IsCompletedSuccessfully)
                        details.Add(node, "service started");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message, node);
                    // Reported message comes from the exception returned by
                    // Helper.GetInnerMostExceptionIfThere, while the log entry uses the outer
                    // message.
                    ex = Helper.GetInnerMostExceptionIfThere(ex);
                    details.Add(node, ex.Message);
                }
            }
            return new JsonResult(details);
        }

        /// <summary>
        /// Restarts the service on each listed node; one node failing does not stop the loop, since
        /// each node has its own try block.
        /// </summary>
        public JsonResult OnPostRestartServiceOnNode(string[] nodesToRestartService)
        {
            IDictionary<string, string> details = new Dictionary<string, string>();
            foreach (var node in nodesToRestartService)
            {
                try
                {
                    var task = _nodeManager.CreateOrGet(node).RestartService(cancellationToken);
                    task.Wait();
                    if (task.IsCompletedSuccessfully)
                        details.Add(node, "service restarted");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message, node);
                    ex = Helper.GetInnerMostExceptionIfThere(ex);
                    details.Add(node, ex.Message);
                }
            }
            return new JsonResult(details);
        }

        /// <summary>
        /// Stops the service on each listed node, collecting a per-node result message in the
        /// returned dictionary.
        /// </summary>
        public JsonResult OnPostStopServiceOnNode(string[] nodesToStopService)
        {
            IDictionary<string, string> details = new Dictionary<string, string>();
            foreach (var node in nodesToStopService)
            {
                try
                {
                    var task = _nodeManager.CreateOrGet(node).StopService(cancellationToken);
                    task.Wait();
                    if (task.IsCompletedSuccessfully)
                        details.Add(node, "service stopped");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message, node);
                    ex = Helper.GetInnerMostExceptionIfThere(ex);
                    details.Add(node, ex.Message);
                }
            }
            return new JsonResult(details);
        }
        

        /// <summary>
        /// Adds one node to the bridge and returns a single JSON value: a status string, an error
        /// message, or the numeric code from ConfigSynchronizationValidity. The steps run in order:
        /// node availability, sync validity, whether the node already holds another bridge
        /// configuration, whether it is already in this bridge, then the add itself.
        /// </summary>
        public JsonResult OnPostAddNode(string ip, string configId, string bridgeName)
        {
            string msg;
            try
            {
                var bridgeManagerNode = _nodeManager.CreateOrGet(ip);
                // Any result not containing "Success" skips all later checks and is returned as
                // is.
                msg = QuaroTix.Handler.BridgeHandler.CheckServerNodeAvailability(bridgeManagerNode, _logger, bridgeName);
                if (msg.Contains("Success"))
                {
                    var manager = SessionBridgeManager.GetBridgeManager(configId);
                    var validityMessage = manager.ConfigSynchronizationValidity(cancellationToken);
                    if (validityMessage != 0)
                    {
                        return new JsonResult(validityMessage);
                    }
                    var TaskVersion = manager.GetBridgeConfigurationVersion(bridgeManagerNode, cancellationToken);
                    TaskVersion.Wait();
                    // A node reporting no ConfigID passes; one reporting a ConfigID different from
                    // this bridge's is treated as registered to another bridge and rejected.
                    if (TaskVersion.Result?.ConfigID != null && manager.BridgeSettings.ConfigID != TaskVersion.Result.ConfigID)
                    {
                        msg = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.BRIDGE_ALREADY_REGISTERED, new string[] { bridgeManagerNode.IP });
                        _logger.LogError(msg, ip);
                        return new JsonResult(msg);
                    }

                    if (manager.IsNodeAlreadyAdded(bridgeManagerNode.IP))
                    {
                        string errorMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_ALREADY_ADDED, new string[] { ip });
                        _logger.LogError(errorMessage, ip);
                        // This rejection alone is prefixed with "Error: ", unlike the other
                        // failure strings from this handler.
                        return new JsonResult("Error: " + errorMessage);
                    }
                    var task = manager.AddBridgeNodeAsync(bridgeManagerNode.IP, cancellationToken);
                    task.Wait();
                    if (task.IsCompletedSuccessfully)
                        return new JsonResult("Node added to ");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message, ip);
                return new JsonResult(ex.Message);
            }
            return new JsonResult(msg);
        }

        /// <summary>
        /// Removes each listed node from the bridge and returns a node-to-message dictionary. The
        /// sync check runs once per node, so a non-zero code on a later node returns just that code
        /// and drops the results gathered for earlier nodes.
        /// </summary>
        public JsonResult OnPostRemoveNode(string[] nodesToRemove, string configId, string bridgeName)
        {
            IDictionary<string, string> details = new Dictionary<string, string>();
            var manager = SessionBridgeManager;
            foreach (var node in nodesToRemove)
            {
                try
                {
                    var bridgeManagerNode = _nodeManager.CreateOrGet(node);
                    var bridgeManager = manager.GetBridgeManager(configId);
                    int errorCode = bridgeManager.ConfigSynchronizationValidity(cancellationToken);
                    if (errorCode != 0)
                    {
                        return new JsonResult(errorCode);
                    }
                    var task = bridgeManager.RemoveBridgeNodeAsync(node, cancellationToken);
                    task.Wait();
                    if (task.IsCompletedSuccessfully)
                        details.Add(node, "Node removed from ");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message, node);
                    details.Add(node, ex.Message);
                }
            }
            return new JsonResult(details);
        }

        /// <summary>
        /// Removes each named cache from the bridge, passing isRunning through to
        /// RemoveBridgeCacheAsync. A non-zero sync code is returned as a number and no cache is
        /// removed.
        /// </summary>
        public JsonResult OnPostRemoveBridgeCache(string[] cachenames, string configID, bool isRunning)
        {
            IDictionary<string, string> result = new Dictionary<string, string>();
            var bridgeMngr = SessionBridgeManager.GetBridgeManager(configID);
            int errorCode = bridgeMngr.ConfigSynchronizationValidity(cancellationToken);
            if (errorCode != 0)
            {
                RedirectToPage("../SyncBridgeConfig", new { errorCode = errorCode.ToString(), configId = configID,bridgeId = bridgeMngr.BridgeName });
                return new JsonResult(errorCode);
            }

            // Each removal is waited on in turn; a failure throws out of the handler and skips the
            // remaining names.
            foreach (var cachename in cachenames)
            {
                var task = bridgeMngr.RemoveBridgeCacheAsync(cachename, isRunning, cancellationToken);
                task.Wait();
                if (task.IsCompletedSuccessfully)
                    result.Add(cachename, "cache successfully removed from bridge ");
            }
            return new JsonResult(result);
        }

        /// <summary>
        /// Sets one cache's replication role and returns the updated target cache list, or false if
        /// the list is null or empty.
        /// </summary>
        public JsonResult OnPostChangeBridgeCacheRole(string cacheCompleteName, string configID, string cacheRole)
        {
            BridgeReplicatorRole role = BridgeReplicatorRole.Active;
            var bridgeMngr = SessionBridgeManager.GetBridgeManager(configID);
            // Matching ignores case and surrounding spaces, so " Passive " selects Passive; any
            // text other than "active" or "passive" leaves the default Active.
            switch (cacheRole.Trim().ToLower())
            {
                case "active":
                    role = BridgeReplicatorRole.Active;
                    break;
                case "passive":
                    role = BridgeReplicatorRole.Passive;
                    break;
            }
            var task = bridgeMngr.ChangeBridgeCacheStatusAsync(cacheCompleteName, role, cancellationToken);
            task.Wait();
            if (task.IsCompletedSuccessfully) 
            {
                var bridgeCacheConfigs = bridgeMngr.BridgeSettings.TargetCacheConfigList;
                if(bridgeCacheConfigs != null && bridgeCacheConfigs.Count > 0)
                    return new JsonResult(bridgeCacheConfigs);
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Starts a state transfer from sourcecache to targetcache. Returns true on success, the
        /// exception message on failure, or a fixed message when the source is passive.
        /// </summary>
        public JsonResult OnPostStartStateTransfer(string sourcecache, string targetcache, string configId)
        {
            bool result = false;
            var bridgeAPI = SessionBridgeManager.GetBridgeManager(configId);
            foreach (var item in bridgeAPI.BridgeSettings.TargetCacheConfig)
            {
                // Cache id and status are compared case-insensitively, so a source whose status is
                // "PASSIVE" is rejected before any transfer starts.
                if (sourcecache.Equals(item.CacheID, StringComparison.InvariantCultureIgnoreCase) && item.Status.Equals("passive", StringComparison.InvariantCultureIgnoreCase))
                    return new JsonResult("Source Cache cannot be passive.");
            }            
            try
            {
                var task = bridgeAPI.StartBridgeCacheStateTrasnferAsync(sourcecache, targetcache, cancellationToken);
                task.Wait();
                if (task.IsCompletedSuccessfully)
                    result = true;
            }
            catch (Exception ex)
            {
                return new JsonResult(ex.Message);
            }
            return new JsonResult(result);
        }
        /// <summary>
        /// JSON form of GetNodeStatus for calls that pass the config id instead of relying on the
        /// bound BridgeConfigId.
        /// </summary>
        public JsonResult OnPostGetNodeStatus(string nodeIP, string configId)
        {
            var manager = SessionBridgeManager.GetBridgeManager(configId);
            return new JsonResult(manager.GetNodeStatus(nodeIP));
        }
        /// <summary>
        /// Used during rendering; depends on BridgeConfigId having been set by OnGet.
        /// </summary>
        public string GetNodeStatus(string nodeIP)
        {
            return SessionBridgeManager.GetBridgeManager(BridgeConfigId).GetNodeStatus(nodeIP);
        }
        public string GetPlatform(string nodeIp)
        {
            return SessionBridgeManager.GetBridgeManager(BridgeConfigId).GetPlatform(nodeIp);
        }

        /// <summary>
        /// Asks the manager to make serverIp the active node. A non-zero code returns a three-item
        /// array of code, config id and bridge name, e.g. [code, configId, bridgeName]; otherwise
        /// true, or the exception message on failure.
        /// </summary>
        public JsonResult OnPostMakeNodeActive(string serverIp, string configId, bool isRestartRequest, bool isGraceFul)
        {
            try
            {
                var result = new List<object>();
                var manager = SessionBridgeManager.GetBridgeManager(configId);
                int errorCode = manager.MakeNodeActive(serverIp, isRestartRequest, isGraceFul, cancellationToken);
                if(errorCode != 0)
                {
                    result.Add(errorCode);
                    result.Add(configId);
                    result.Add(manager.BridgeName);
                    return new JsonResult(result); 
                }
            }
            catch (Exception ex) { 
                _logger.LogError(ex.Message, serverIp);
                return new JsonResult(ex.Message);
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Stops one node, passing true as the last argument of StopBridgeNodeAsync where
        /// OnPostStopNode passes false. Returns a status string, the BRIDGE_NOT_REGISTERED message,
        /// or a "securityException" key-value pair.
        /// </summary>
        public JsonResult OnPostStopNodeGracefully(string configId, string ip, string bridgeName)
        {
            try
            {
                bool bridgeExists = _nodeManager.CreateOrGet(ip).IsBridgeAlreadyExistAsync(bridgeName, cancellationToken).Result;
                if (bridgeExists)
                {
                    var task = SessionBridgeManager.GetBridgeManager(configId).StopBridgeNodeAsync(cancellationToken, ip, true);
                    task.Wait();
                    if (task.IsCompletedSuccessfully)
                        return new JsonResult("stopped on node");
                }
                else
                {
                    string message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.BRIDGE_NOT_REGISTERED, new string[] { bridgeName, ip });
                    _logger.LogError(message);
                    return new JsonResult(message);
                }
            }
            catch(SecurityException)
            {
                // The user name is quoted when a security model exists and left empty otherwise,
                // before being placed in the NODE_NOT_AUTHORIZED message.
                string message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", ip });
                _logger.LogError(message);
                return new JsonResult(new KeyValuePair<string, string>("securityException", message));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, ip);
                return new JsonResult(ex.Message);
            }
            return new JsonResult("Could not stop node.");
        }


        /// <summary>
        /// Returns whatever GetBridgeRunningCaches reports for the bridge, serialized as JSON.
        /// </summary>
        public JsonResult OnPostGetRunningCaches(string configId)
        {
            var manager = SessionBridgeManager.GetBridgeManager(configId);
            var cachesInUse = manager.GetBridgeRunningCaches(cancellationToken);
            return new JsonResult(cachesInUse);
        }

        /// <summary>
        /// Returns true when no bridge node status equals "Running"; otherwise a dictionary keyed
        /// by bridge name telling the user to stop the bridge first. The scan ends at the first
        /// running node.
        /// </summary>
        public JsonResult OnPostCheckBridgeStopped( string configId)
        {
            IDictionary<string, string> result = new Dictionary<string, string>();
            var bridgeManager = SessionBridgeManager.GetBridgeManager(configId);
            bool running = false;
            foreach (var status in bridgeManager.GetBridgeServerStatus())
            {
                // Each status item is cast to ServerStatus; the comparison with "Running" is exact
                // and case-sensitive.
                if (((ServerStatus)status).NodeStatus == "Running")
                {
                    running = true;
                    break;
                }
            }
            if (running)
            {
                result.Add(bridgeManager.BridgeName, "bridge is running. Stop bridge and then try to add/remove cache from it.");
                return new JsonResult(result);
            }
            else return new JsonResult(true);
        }

        /// <summary>
        /// Returns the target cache list exactly as held in the session's bridge settings.
        /// </summary>
        public JsonResult OnPostGetBridgeCaches(string configId)
        {
            var bridgeManager = SessionBridgeManager.GetBridgeManager(configId);
            return new JsonResult(bridgeManager.BridgeSettings.TargetCacheConfigList);
        }
        
        
        /// <summary>
        /// Works out the active node once per page model and caches it in BridgeActiveNode; needs
        /// BridgeNodes from OnGet. Once any running node has been seen, the first node from there
        /// on that IsActiveNode accepts is chosen, running or not. Example: A stopped, B running
        /// but not active, C stopped and active gives C. With no running node, the configured
        /// BridgeActive is used; with running nodes but none accepted, the result stays empty.
        /// </summary>
        public string GetBridgeActiveNode()
        {
            if (string.IsNullOrEmpty(BridgeActiveNode))
            {
                BridgeManager bridgeManager = SessionBridgeManager.GetBridgeManager(BridgeConfigId);
                int count = 0;
                foreach (var node in BridgeNodes)
                {
                    var status = GetNodeStatus(node);
                    if (status.Equals("Running"))
                        count++;
                    if (count > 0 && bridgeManager.IsActiveNode(node))
                    {
                        BridgeActiveNode = node;
                        break;
                    }
                }
                if (count == 0)
                {
                    BridgeActiveNode = BridgeConfig.BridgeActive;
                }
            }
            return BridgeActiveNode;
        }


        /// <summary>
        /// Wraps the synchronous lookup in TaskHelper.RunTaskAsync so the page can request a node's
        /// display name.
        /// </summary>
        public Task<JsonResult> OnGetNodeIpAndName(string nodeIp)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                return new JsonResult(GetNodeIpAndName(nodeIp));
            });
        }
        
        /// <summary>
        /// Looks up a display string for a node through NodeManager.Instance rather than the bridge
        /// node manager. Only the text before the first space is used as the address, so "host
        /// extra" is looked up as "host". A result without a space is treated as lacking a name and
        /// noted, but only when debug logging is enabled. Any exception returns the input
        /// unchanged.
        /// </summary>
        public string GetNodeIpAndName(string nodeIp)
        {
            try
            {
                var nodeIpWithPort = nodeIp.Split(' ')[0];
                var nodeIpAndName = NodeManager.Instance.CreateOrGet(nodeIpWithPort).GetNodeIpAndName();
                if (nodeIpAndName.Split(" ").Length == 1 && _logger != null && _logger.IsEnabled(LogLevel.Debug))
                    _logger.LogInformation("Unable to fetch name of node: " + nodeIp);
                return nodeIpAndName;
            }
            catch
            {
                return nodeIp;
            }
        }
    }
}
