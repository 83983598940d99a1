/*
 * Backs the clustered-caches list page: on GET it rebuilds the session's set of clustered caches,
 * and the POST handlers act on the caches the user selects. OnGet first refreshes the
 * configuration of every cache manager the session already holds. It then fills ExistingCaches
 * from the session, from this machine's bound node, or from the persisted state store, merges in
 * the local node's caches and writes the result back to the session. Most handlers look up a
 * ClusterCacheManager by config ID in SessionCacheManager and report a SecurityException as a
 * "securityException" key/value pair built from NODE_NOT_AUTHORIZED. The server IP for that
 * message comes from the exception's Data. ExistingCaches is shared state: GetNonlocalNodeCaches
 * reads it and LoadLocalNodeCaches replaces it, so it must be set before either runs.
 */
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.WebManager.State.Management;
using Alachisoft.NCache.WebManager.State.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using QuaroTix.DataSource.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Threading.Tasks;
using System.Threading;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Cache.Config.Dom;

namespace QuaroTix.Pages.ClusteredCaches
{
    public class IndexModel : AbstractPageModel
    {
        private ILogger _logger;
        /// <summary>
        /// Shared singleton; this page uses it only to open a secured connection when credentials
        /// are saved.
        /// </summary>
        private readonly NodeManager _nodeManager = NodeManager.Instance;

        [BindProperty]
        public bool Registered
        {
            // Evaluated on every read, and there is no setter, so model binding cannot change it.
            get
            {
                return Helper.GetMachineStatus();
            }
        }

        /// <summary>
        /// Captured from PlaygroundState when the page model is constructed, and getter-only
        /// afterwards.
        /// </summary>
        [BindProperty]
        public string CacheID { get; } = PlaygroundState.CacheID;

        [BindProperty]
        public bool IsPlaygroundEnv { get; } = PlaygroundState.PlaygroundEnvironment;
        /// <summary>
        /// Keyed by config ID. OnGet assigns it, and LoadLocalNodeCaches replaces it with a rebuilt
        /// dictionary.
        /// </summary>
        public IDictionary<string, CacheDetails> ExistingCaches { get; set; }

        public IndexModel(ILogger<IndexModel> logger, IDependencyInverter inverter) : base(inverter)
        {
            _logger = logger;
        }
        public void OnGet()
        {
            // PreOnGet runs before anything else touches the session or the state store.
            PreOnGet();
            var sessionCacheManager = SessionCacheManager;
            // Every config the session already knows is resynchronised first, with a wait of up to
            // Helper.DefualtTimeout, so the details built below read current settings.
            OnPostRefreshCache(sessionCacheManager.GetCachesConfigKeys().ToArray());
            ExistingCaches = sessionCacheManager.GetExistingClusteredCaches();

            // An empty session list is seeded once. The first session for this StateId takes every
            // local cache, including those removed from view, and a later session rebuilds the
            // list from the persisted clustered-cache state.
            if (ExistingCaches.Count < 1)
            {
                if (PersistentStateStore.IsFirstSession(StateId, Alachisoft.NCache.WebManager.State.Model.CacheType.Clustered))
                    LoadLocalNodeCaches(sessionCacheManager, true);
                else
                    LoadCachesFromLastState(sessionCacheManager, PersistentStateStore.GetClusteredCaches(StateId));
            }
            // This call always runs, even right after seeding. It keeps the non-local entries and
            // rebuilds the local ones, skipping caches the user removed from view. For example, a
            // first session loads local cache A with true, and if A is in the removed list, this
            // call with false drops it again.
            LoadLocalNodeCaches(sessionCacheManager, false);
            // The merged dictionary is saved back, so the next request starts from it.
            sessionCacheManager.UpdateExistingClusteredCaches(ExistingCaches);
        }

        public string GetStoreDisplayName(string storeName)
        {
            return StoreTypeUtil.GetStoreDisplayName(storeName);
        }

        /// <summary>
        /// Removing from view only drops the session's manager and does not touch the server.
        /// </summary>
        public JsonResult OnPostRemoveCachesFromView(string[] selectedcaches)
        {
            var sessionCacheManager = SessionCacheManager;
            for (int x = 0; x < selectedcaches.Length; x++)
            {
                sessionCacheManager.RemoveCacheManager(selectedcaches[x]);
                // The removed-view list lets LoadLocalNodeCaches skip the cache on later GETs, so
                // it does not come back from the local node.
                sessionCacheManager.AddCacheInRemovedViewList(selectedcaches[x]);
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Failures are logged per cache and the loop goes on, so the result is always true.
        /// </summary>
        public JsonResult OnPostSavePerfmonLogs(string[] selectedcaches)
        {
            string dumpPath = DataContext.GetManagerSettings("PerfmonLogsPath");
            // An empty setting falls back to Constants.PERFMON_DUMP_PATH.
            if (dumpPath.Equals(string.Empty))
                dumpPath = Constants.PERFMON_DUMP_PATH;

            // If both the setting and the constant are empty, nothing is saved and true is still
            // returned.
            if (string.IsNullOrEmpty(dumpPath))
                return new JsonResult(true);

            // A token built with new CancellationToken() can never be cancelled.
            var cancellationToken = new CancellationToken();
            var sessionCacheManager = SessionCacheManager;
            for (int x = 0; x < selectedcaches.Length; x++)
            {
                try
                {
                    ClusterCacheManager cacheManager = sessionCacheManager.GetCacheManager(selectedcaches[x]) as ClusterCacheManager;
                    cacheManager.SavePerfmonLogs(dumpPath, cancellationToken);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Exception Occurred While Saving Perfmon Logs for Cache Against ConfigID {0}", selectedcaches[x]);
                }

            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Caches are processed in the order selected. The first SecurityException returns at once,
        /// and the caches after it are not started.
        /// </summary>
        public ActionResult OnPostStartCache(string[] selectedcaches)
        {
            CancellationToken cancellationToken = new CancellationToken();

            var sessionCacheManager = SessionCacheManager;
            for (int x = 0; x < selectedcaches.Length; x++)
            {
                try
                {
                    ClusterCacheManager cacheManager = sessionCacheManager.GetCacheManager(selectedcaches[x]) as ClusterCacheManager;
                    // The returned task is not waited on, so only a SecurityException thrown
                    // before the task is returned reaches the catch below.
                    cacheManager.StartCacheAsync(securityModel, cancellationToken);
                }
                catch (SecurityException se)
                {
                    // The exception is expected to carry the address of the node that refused,
                    // under "ServerIP".
                    string serverIP = se.Data["ServerIP"].ToString();
                    // The user name is quoted in the message when a security model is present, and
                    // left empty otherwise.
                    string errMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, securityModel == null || securityModel == null ? "" : "'" + securityModel.UserName + "'", serverIP);

                    return new JsonResult(new KeyValuePair<string, string>("securityException", errMessage));
                }
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Same flow as starting: each stop is issued without waiting, and a synchronous
        /// SecurityException ends the loop with an error result.
        /// </summary>
        public JsonResult OnPostStopCache(string[] selectedcaches)
        {
            CancellationToken cancellationToken = new CancellationToken();

            var sessionCacheManager = SessionCacheManager;
            for (int x = 0; x < selectedcaches.Length; x++)
            {
                try
                {
                    ClusterCacheManager cacheManager = sessionCacheManager.GetCacheManager(selectedcaches[x]) as ClusterCacheManager;
                    cacheManager.StopCacheAsync(securityModel, cancellationToken, false);
                }
                catch (SecurityException se)
                {
                    string serverIP = se.Data["ServerIP"].ToString();
                    string errMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, securityModel == null || securityModel == null ? "" : "'" + securityModel.UserName + "'", serverIP);

                    return new JsonResult(new KeyValuePair<string, string>("securityException", errMessage));
                }
            }

            return new JsonResult(true);
        }

        /// <summary>
        /// Unlike start and stop, every restart task is collected and then waited on together.
        /// </summary>
        public JsonResult OnPostRestartCache(string[] selectedcaches)
        {
            CancellationToken cancellationToken = new CancellationToken();

            var sessionCacheManager = SessionCacheManager;
            List<Task> taskList = new List<Task>();
            for (int x = 0; x < selectedcaches.Length; x++)
            {
                try
                {
                    ClusterCacheManager cacheManager = sessionCacheManager.GetCacheManager(selectedcaches[x]) as ClusterCacheManager;
                    // A SecurityException thrown while a restart is being issued returns before
                    // any of the collected tasks are waited on.
                    var task = cacheManager.RestartCacheAsync(securityModel, cancellationToken);
                    taskList.Add(task);
                }
                catch (SecurityException se)
                {
                    string serverIP = se.Data["ServerIP"].ToString();
                    string errMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, securityModel == null || securityModel == null ? "" : "'" + securityModel.UserName + "'", serverIP);

                    return new JsonResult(new KeyValuePair<string, string>("securityException", errMessage));
                }
            }

            try
            {
                // The wait has no timeout. A SecurityException inside any task, even one nested in
                // another AggregateException, is matched through Flatten by the filter below. Any
                // other aggregate failure is not matched by that filter.
                Task.WaitAll(taskList.ToArray());
            }
            catch (AggregateException ae) when (ae.Flatten().InnerExceptions.OfType<SecurityException>().Any())
            {
                // With several refusals, only the first is reported.
                SecurityException se = ae.Flatten().InnerExceptions.OfType<SecurityException>().First();
                string serverIP = se.Data["ServerIP"].ToString();
                string errMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, securityModel == null || securityModel == null ? "" : "'" + securityModel.UserName + "'", serverIP);

                return new JsonResult(new KeyValuePair<string, string>("securityException", errMessage));
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Returns whatever Helper.CheckOrCreateDirectoryPath reports for the path.
        /// </summary>
        public JsonResult OnPostCheckDirectoryPath(string path)
        {
            return new JsonResult(Helper.CheckOrCreateDirectoryPath(path));
        }

        /// <summary>
        /// Returns a list of error messages. An empty list means every selected cache with a
        /// session manager was removed.
        /// </summary>
        public JsonResult OnPostRemoveCaches(string[] selectedcaches, bool removePersistedData,bool askedToRemovedemoCache)
        {
            CancellationToken cancellationToken = new CancellationToken();
            ClusterCacheManager cacheManager = null;
            List<string> lstError = new List<string>();
            var sessionCacheManager = SessionCacheManager;
            for (int x = 0; x < selectedcaches.Length; x++)
            {
                try
                {
                    // The cache leaves the removed-view list before the attempt, so even if
                    // removal fails, a later GET can show it again.
                    sessionCacheManager.RemoveCacheFromRemovedViewList(selectedcaches[x]);
                    cacheManager = sessionCacheManager.GetCacheManager(selectedcaches[x]) as ClusterCacheManager;
                    if(cacheManager != null)
                    {
                        // Blocks on the playground check for each cache.
                        bool isPlaygroundInstalled = cacheManager.IsPlaygroundInstalled(cancellationToken).Result;
                        if (!askedToRemovedemoCache &&isPlaygroundInstalled )
                        {
                            // The name is compared in lower case, so "DemoCache" also matches.
                            // This returns at once with only this message, and caches later in the
                            // selection are left untouched, while earlier removals stand.
                            if (cacheManager.CacheName.ToLower() == "democache")
                            {
                                string msg = "demoCache require for playground";
                                lstError.Add(msg);
                                return new JsonResult(lstError);
                            }
                        }
                        string bridgeName;
                        // A cache that belongs to a bridge is kept, its message is collected, and
                        // the loop moves on to the next cache.
                        if (cacheManager.IsConnectedToBridge(cacheManager.CacheSettings.CacheDeployment.Servers.ServerNodeList, out bridgeName, cancellationToken))
                        {
                            string msg = "Cannot not remove cache " + cacheManager.CacheName + " as it is part of bridge " + bridgeName + ". First remove cluster cache from bridge.";
                            lstError.Add(msg);                            
                        }
                        else
                        {
                            // Removal is waited on before the session manager is dropped, so a
                            // failed removal leaves the manager in place.
                            cacheManager.RemoveCacheAsync(securityModel, cancellationToken, removePersistedData).GetAwaiter().GetResult();
                            sessionCacheManager.RemoveCacheManager(selectedcaches[x]);
                        }
                    }
                }
                catch (SecurityException se)
                {
                    string serverIP = se.Data["ServerIP"].ToString();
                    string errMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, securityModel == null || securityModel == null ? "" : "'" + securityModel.UserName + "'", serverIP);

                    return new JsonResult(new KeyValuePair<string, string>("securityException", errMessage));
                }
                catch(Exception ex)
                {
                    // Other failures are collected with the cache's config ID, and the remaining
                    // caches are still processed.
                    lstError.Add("Cache '" + selectedcaches[x] + "' is not removed; error: " + ex.Message);
                    _logger.LogError("Cache '" + selectedcaches[x] + "' is not removed; error: " + ex.StackTrace);
                }
            }

            return new JsonResult(lstError);
        }

        /// <summary>
        /// Returns the status of each server as reported by the session's manager for this config
        /// ID.
        /// </summary>
        public JsonResult OnGetPollForCacheStatus(string configId)
        {
            ClusterCacheManager manager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            return new JsonResult(manager.GetServerStatus());
        }

        /// <summary>
        /// Returns true whatever the exit call does.
        /// </summary>
        public JsonResult OnPostExitMaintenanceMode(string configId)
        {
            ClusterCacheManager manager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            manager.ExitMaintenanceMode(securityModel, new CancellationToken());
            return new JsonResult(true);
        }
        public JsonResult OnPostClearCacheContents(string configId)
        {
            try
            {
                ClusterCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                // This local is scoped to the try block, so the message built in the catch reads
                // the inherited securityModel and not this session value.
                Alachisoft.NCache.PremiseProvider.Model.SecurityModel securityModel = GetSessionValue<Alachisoft.NCache.PremiseProvider.Model.SecurityModel>("GetSecurityModel");
                cacheManager.ClearCacheAsync(securityModel, new CancellationToken()).GetAwaiter().GetResult();
            }
            catch (SecurityException se)
            {
                string serverIP = se.Data["ServerIP"].ToString();
                string errMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, securityModel == null || securityModel == null ? "" : "'" + securityModel.UserName + "'", serverIP);

                return new JsonResult(new KeyValuePair<string, string>("securityException", errMessage));
            }
            catch (Exception e)
            {
                // Any other failure is only logged, and the handler still returns true.
                _logger.LogError(e, "Exception Occurred While Clearing Contents of Cache Against ConfigID {0}", configId);
            }

            return new JsonResult(true);
        }

        /// <summary>
        /// OnGet also calls this with the session's keys, so it is part of every page load.
        /// </summary>
        public JsonResult OnPostRefreshCache(string[] configIds)
        {
            CancellationToken cancellationToken = new CancellationToken();
            List<Task> taskList = new List<Task>();

            var sessionCacheManager = SessionCacheManager;
            foreach (string configId in configIds)
            {
                try
                {
                    ClusterCacheManager cacheManager = sessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                    // Config IDs without a clustered manager are skipped silently.
                    if (cacheManager == null)
                        continue;
                    // Each manager syncs with ConfigurationVersionOption.Current, and all the
                    // syncs run at the same time.
                    taskList.Add(cacheManager.SynchronizeConfiguration(securityModel, cancellationToken, ConfigurationVersionOption.Current));
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Exception Occurred While Refreshing Contents of Cache Against ConfigID {0}", configId);
                }
            }

            try
            {
                // If the timeout passes first, WaitAll returns false, which is ignored, and the
                // page goes on while the syncs keep running.
                Task.WaitAll(taskList.ToArray(), Helper.DefualtTimeout);
            }
            catch (AggregateException ae)
            {
                // Each inner failure is logged separately, and the result is still true.
                foreach (Exception error in ae.InnerExceptions)
                {
                    _logger.LogError(error, "Exception Occurred While Refreshing Contents of Caches");
                }
            }

            return new JsonResult(true);
        }


        /// <summary>
        /// Builds a fresh security model from the posted name and password and tries it against one
        /// server.
        /// </summary>
        public JsonResult OnPostSaveSecurityCredentials(string serverIP, string userName, string password)
        {
            Alachisoft.NCache.PremiseProvider.Model.SecurityModel securityModel = new Alachisoft.NCache.PremiseProvider.Model.SecurityModel();
            securityModel.UserName = userName;
            securityModel.Password = password;

            // The nullable result lets the node manager report an unknown outcome.
            bool? connected = _nodeManager.CreateSecureConnection(serverIP, securityModel);

            // A null result counts as false through GetValueOrDefault.
            if (connected.GetValueOrDefault())
            {
                return new JsonResult(true);
            }
            else
            {
                return new JsonResult(false);
            }
        }

        /// <summary>
        /// The node manager from the session is passed as it is, not cast to a clustered manager.
        /// </summary>
        public JsonResult OnPostDeployLibraries(List<Microsoft.AspNetCore.Http.IFormFile> files, string configId)
        {
            try
            {
                var cacheManager = SessionCacheManager.GetCacheManager(configId);
                Helper.DeployLibraries(files, cacheManager, new CancellationToken());
            }
            catch (Exception ex)
            {
                _logger.LogError("Error occurred while deploying provider" + ex);
                return new JsonResult(ex.Message);
            }
            // An empty string means success, and any other string is the error message.
            return new JsonResult("");
        }
        /// <summary>
        /// Returns true on success, or a message with the error text.
        /// </summary>
        public JsonResult OnPostLeaveBridge(string configId)
        {
            try
            {
                ClusterCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                cacheManager.LeaveBridge(securityModel,new CancellationToken());                
            }
            catch (Exception ex)
            {
                return new JsonResult("Unable to leave cache. Error: " + ex.Message);
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// Returns a bool when the cache has bridge settings, and a message string when it has
        /// none.
        /// </summary>
        public JsonResult OnPostCheckIfBridgeAvailable(string configId)
        {
            ClusterCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;            
            if(cacheManager.CacheSettings.CacheSettings.Bridge != null)
            {
                var bridgeServers = cacheManager.CacheSettings.CacheSettings.Bridge.Servers;
                var node = BridgeNodeManager.Instance;
                bool bridgeAvailable = false;               
                // The loop does not stop at the first answer, so every bridge server is contacted.
                // For example, with two servers where the first fails and the second answers, the
                // result is true.
                foreach (BridgeServerInfo server in bridgeServers)
                {                    

                    try
                    {
                        NCBridgeRPCService cBridge = new NCBridgeRPCService(server.ServerName, BridgeConfigurationManager.NCacheTcpPort);
                        cBridge.GetBridgeServer(Helper.DefualtTimeout);

                        // Reached only if GetBridgeServer did not throw within
                        // Helper.DefualtTimeout. Failures are swallowed, so a server that is down
                        // just leaves the flag unchanged.
                        bridgeAvailable = true;
                    }
                    catch(Exception)
                    {

                    }
                }

                return new JsonResult(bridgeAvailable);
            }
            // Without a Bridge section there are no servers to try.
            return new JsonResult("No bridge information exists for cache '" + cacheManager.CacheName + "'.");
        }

        /// <summary>
        /// On success returns true. Other failures return the message and stack trace as text.
        /// </summary>
        public ActionResult OnPostStartTestStress(string configID, string executionTime)
        {
            try
            {
                ClusterCacheManager cacheManager = SessionCacheManager.GetCacheManager(configID) as ClusterCacheManager;
                // Convert.ToInt32 throws on a non-numeric value, which goes to the general catch.
                // Wait blocks the request until the stress-test call completes.
                cacheManager.StartStressTestAsync(Convert.ToInt32(executionTime), securityModel, new CancellationToken(), false).Wait();
            }
            catch (SecurityException se)
            {
                string serverIP = se.Data["ServerIP"].ToString();
                string errMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, securityModel == null || securityModel == null ? "" : "'" + securityModel.UserName + "'", serverIP);

                return new JsonResult(new KeyValuePair<string, string>("securityException", errMessage));
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception occurred while start test stress cache against configID {0}", configID);
                return new JsonResult(e.Message + "\n" + e.StackTrace);
            }
            return new JsonResult(true);
        }

        /// <summary>
        /// A cache counts as local when any of its servers has the IP of this machine's bound node.
        /// </summary>
        public Dictionary<string, CacheDetails> GetNonlocalNodeCaches()
        {
            var nonLocalCaches = new Dictionary<string, CacheDetails>();
            // With no bound node the IP is null, Equals never matches, and every cache counts as
            // non-local.
            string binIPAddress = Helper.GetBindedIPAddressNode()?.IP;

            foreach (KeyValuePair<string, CacheDetails> entry in ExistingCaches)
            {
                CacheDetails cd = entry.Value;
                bool flag = false;
                foreach (ServerNode server in cd.Servers)
                {
                    if (server.IP.Equals(binIPAddress))
                    {
                        flag = true;
                    }
                }
                // Only caches with no server on this machine are copied into the new dictionary.
                if (flag == false)
                {
                    nonLocalCaches.Add(entry.Key, cd);
                }
            }

            return nonLocalCaches;
        }
        /// <summary>
        /// loadRemovedFromView set to true brings back caches the user hid. Set to false, it
        /// respects the removed-view list.
        /// </summary>
        public void LoadLocalNodeCaches(SessionCacheManager sessionCacheManager, bool loadRemovedFromView = true)
        {
            CacheNode node = Helper.GetBindedIPAddressNode();
            // Local entries are dropped here so they are rebuilt from the node's current cache
            // list below.
            ExistingCaches = GetNonlocalNodeCaches();
            if (node != null)
            {
                // Host info is read once and given to every local cache manager.
                string osInfo = node.GetHostInfo().ToString();
                // Blocks until the bound node lists its clustered caches.
                foreach (var cacheEntry in node.GetCachesAsync(Alachisoft.NCache.Common.Enum.CacheTopology.Clustered, CancellationToken.None).Result)
                {
                    // A config ID already present is a non-local entry whose details are kept.
                    // Only its manager is ensured.
                    if (ExistingCaches.ContainsKey(cacheEntry.Value.ConfigID))
                    {
                        sessionCacheManager.CreateOrGetClusterCacheManager(new CacheManagerParams { Logger = _logger, CacheConfig = cacheEntry.Value }, false);
                    }
                    else if (loadRemovedFromView || !sessionCacheManager.IsCacheRemovedFromView(cacheEntry.Value.ConfigID))
                    {
                        // This branch runs only when hidden caches are allowed or this cache is
                        // not hidden.
                        var cacheManager = sessionCacheManager.CreateOrGetClusterCacheManager(new CacheManagerParams { Logger = _logger, CacheConfig = cacheEntry.Value }, false);
                        cacheManager.OSPlatform = osInfo;
                        var cacheDetails = new CacheDetails
                        {
                            ConfigId = cacheEntry.Value.ConfigID,
                            Name = cacheEntry.Value.Name,
                            Servers = new System.Collections.ArrayList(cacheEntry.Value.CacheDeployment.Servers.NodesList),
                            Topology = cacheEntry.Value.CacheSettings.CacheTopology.Topology,
                            ClientCacheConfigId = cacheManager.GetClientCacheConfigId,
                            ClientCacheEnabled = cacheManager.CacheSettings.CacheSettings.ClientCache != null && cacheManager.CacheSettings.CacheSettings.ClientCache.Enabled,
                            StoreType = cacheManager.CacheSettings.Store
                        };
                        // The bridge flag follows whether the configuration has a Bridge section.
                        if (cacheEntry.Value.CacheSettings.Bridge != null)
                        {
                            cacheDetails.IsBridgeCache = true;
                        }
                        // Each deployment node starts with "--" placeholders for node and license
                        // status.
                        cacheDetails.ServerInfos = new System.Collections.ArrayList();
                        cacheDetails.OSPlatform = cacheManager.OSPlatform;
                        foreach (ServerNode server in cacheEntry.Value.CacheDeployment.Servers.NodesList)
                        {
                            var serverStatus = new ServerStatus
                            {
                                NodeIP = server.IP,
                                NodeStatus = "--",
                                LicenseStatus = "--"
                            };

                            cacheDetails.ServerInfos.Add(serverStatus);
                        }

                        // Add cannot meet a duplicate key here, because any config ID already
                        // present goes to the ContainsKey branch above.
                        ExistingCaches.Add(cacheEntry.Value.ConfigID, cacheDetails);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds cache entries from persisted state, one lookup task per saved cache, and prunes
        /// saved states that cannot be resolved.
        /// </summary>
        private void LoadCachesFromLastState(SessionCacheManager sessionCacheManager, IList<ClusteredCacheState> clusteredCacheStates)
        {
            List<Task<CacheServerConfig>> tasks = new List<Task<CacheServerConfig>>();
            foreach (var state in clusteredCacheStates)
            {
                tasks.Add(GetConfigurationAsync(state, sessionCacheManager));
            }

            // All lookups run at the same time, so the total wait is bounded by one timeout and
            // not one per cache.
            Task[] taskArray = tasks.ToArray();
            try
            {
                // Waits at most 60000 ms. Faulted tasks make WaitAll throw, which is logged, and
                // every task is still inspected below.
                Task.WaitAll(taskArray, 60000);
            }
            catch (AggregateException ex)
            {
                _logger.LogError(ex, "Exception occurred while loading caches from last state");
            }
            // Tasks still running after the timeout are not completed successfully, so their saved
            // state is removed below.
            foreach (Task<CacheServerConfig> task in tasks)
            {
                ClusteredCacheState current = task.AsyncState as ClusteredCacheState;
                // AsyncState is the ClusteredCacheState passed to the Task constructor, which ties
                // each result back to its saved entry.
                if (task.IsCompletedSuccessfully)
                {
                    var config = task.Result;

                    // A null configuration means no saved node returned the cache, so the saved
                    // state is deleted.
                    if (config == null)
                    {
                        PersistentStateStore.RemoveState(StateId, current);
                        continue;
                    }
                    var cacheManager = sessionCacheManager.CreateOrGetClusterCacheManager(new CacheManagerParams { Logger = _logger, CacheConfig = config }, false);

                    CacheDetails cacheDetails = new CacheDetails
                    {
                        Name = config.Name,
                        ServerInfos = new System.Collections.ArrayList(),
                        ConfigId = config.ConfigID,
                        OSPlatform = cacheManager.OSPlatform,
                        Servers = new System.Collections.ArrayList(config.CacheDeployment.Servers.NodesList),
                        Topology = config.CacheSettings.CacheTopology.Topology,
                        ClientCacheConfigId = cacheManager.GetClientCacheConfigId,
                        ClientCacheEnabled = cacheManager.CacheSettings.CacheSettings.ClientCache != null && cacheManager.CacheSettings.CacheSettings.ClientCache.Enabled,
                        StoreType = cacheManager.CacheSettings.Store
                    };
                    if (config.CacheSettings.Bridge != null)
                    {
                        cacheDetails.IsBridgeCache = true;
                    }

                    foreach (ServerNode node in config.CacheDeployment.Servers.NodesList)
                    {
                        var serverStatus = new ServerStatus
                        {
                            NodeStatus = "--",
                            LicenseStatus = "--",
                            NodeIP = node.IP
                        };
                        cacheDetails.ServerInfos.Add(serverStatus);
                    }

                    // The indexer overwrites any entry with the same config ID instead of
                    // throwing.
                    ExistingCaches[config.ConfigID] = cacheDetails;
                }
                else
                {
                    // Faulted or unfinished lookups also delete the saved state.
                    PersistentStateStore.RemoveState(StateId, current);
                }
            }
        }

        /// <summary>
        /// Returns a started task whose AsyncState is the given state, which
        /// LoadCachesFromLastState relies on.
        /// </summary>
        private Task<CacheServerConfig> GetConfigurationAsync(ClusteredCacheState clusteredCacheState, SessionCacheManager sessionCacheManager)
        {
            Task<CacheServerConfig> task = new Task<CacheServerConfig>((state) =>
            {
                // Nodes are tried in their saved order, and the first one that returns the cache
                // wins.
                foreach (string cacheNode in clusteredCacheState.CacheNodes)
                {
                    CacheNode node = Helper.GetNodeFromAddress(cacheNode);
                    if (node != null)
                    {
                        var serverConfig = node.GetCacheAsync(clusteredCacheState.CacheName, CancellationToken.None).Result;
                        if (serverConfig != null)
                        {
                            var cacheManager = sessionCacheManager.CreateOrGetClusterCacheManager(new CacheManagerParams { Logger = _logger, CacheConfig = serverConfig }, false);
                            cacheManager.OSPlatform = node.GetHostInfo().ToString();
                            // The manager's OS platform is taken from the node that answered,
                            // before the configuration is returned.
                            return serverConfig;
                        }
                    }
                }

                // Null is returned when no listed node resolved or returned the cache.
                return null;

            }, clusteredCacheState);

            // The task is created cold, so it must be started here. Without this, WaitAll would
            // only end at its timeout.
            task.Start();
            return task;
        }
    }
}
