/*
 * Serves the web manager page that lists local-topology caches and runs operations on them. On GET
 * it builds ExistingLocalCaches from three sources: entries kept in the session for other nodes,
 * local caches reported by the first reachable IP of this machine, and, when that finds nothing,
 * either a full reload or the caches saved in the persistent state store for this StateId. Each
 * POST handler turns the selected config IDs into LocalCacheManager instances held by the
 * session's SessionCacheManager. It then starts, stops, restarts, removes, clears, refreshes,
 * deploys libraries to, saves perfmon logs for or stress-tests those caches and answers with a
 * JsonResult. Most handlers turn a SecurityException into a "securityException" key/value message
 * and log any other failure. Service handlers reach a node by IP through the shared NodeManager
 * singleton.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.WebManager.State.Management;
using Alachisoft.NCache.WebManager.State.Model;
using Alachisoft.NCache.WebManager.State.Model.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using QuaroTix.DataSource.Models;

namespace QuaroTix.Pages.LocalCaches
{
    /// <summary>
    /// Page model for the local caches list. Cache managers live in the session-scoped
    /// SessionCacheManager from the base class, while ExistingLocalCaches is rebuilt on every GET
    /// request.
    /// </summary>
    public class IndexModel : AbstractPageModel
    {
        private ILogger _logger;
        /// <summary>
        /// Shared singleton, so a node created by CreateOrGet in LoadLocalNodeCaches is the same
        /// one the service handlers below get back for that IP.
        /// </summary>
        private NodeManager nodeManager = NodeManager.Instance;

        /// <summary>
        /// Read-only and recomputed from Helper.GetMachineStatus() on every access, so model
        /// binding can never set it.
        /// </summary>
        [BindProperty] 
        public bool Registered => Helper.GetMachineStatus();
        
        /// <summary>
        /// Captured once, when this page model instance is constructed.
        /// </summary>
        [BindProperty] 
        public bool IsPlaygroundEnv { get; }=PlaygroundState.PlaygroundEnvironment;
        
        /// <summary>
        /// Returns an empty string for a null store. Otherwise it takes the display name from
        /// StoreTypeUtil, always with the flag set to true.
        /// </summary>
        public string GetStoreDisplayName(string store)
        {
            string storeDisplayName = string.Empty;
            if (store != null)
            {
                return StoreTypeUtil.GetStoreDisplayName(store, true);
            }
            return storeDisplayName;
        }

        /// <summary>
        /// ExistingLocalCaches starts as an empty dictionary so that GetNonlocalNodeCaches and the
        /// view can enumerate it before OnGet fills it.
        /// </summary>
        public IndexModel(ILogger<IndexModel> logger, IDependencyInverter inverter) : base(inverter)
        {
            _logger = logger;
            ExistingLocalCaches = new Dictionary<string, LocalCacheDetails>();
        }

        public void OnGet()
        {
            // The base class's pre-GET step runs before the session manager is read below.
            PreOnGet();
            
            SessionCacheManager sessionCacheManager = SessionCacheManager;
            // Starts from the caches already known to the session. LoadLocalNodeCaches then keeps
            // only the entries on other nodes and queries this machine again for its own.
            ExistingLocalCaches = sessionCacheManager.GetExistingLocalCaches();
            
            // Passing false keeps caches the user hid with OnPostRemoveCachesFromView out of the
            // list.
            LoadLocalNodeCaches(sessionCacheManager, false);
            // The fallbacks run only when neither the session nor this machine's node produced a
            // single cache.
            if (ExistingLocalCaches.Count < 1)
            {
                // In a first session for this state ID, the default loadRemovedFromView of true is
                // used, so hidden caches are listed as well.
                if (PersistentStateStore.IsFirstSession(StateId, Alachisoft.NCache.WebManager.State.Model.CacheType.Local))
                {
                    LoadLocalNodeCaches(sessionCacheManager);
                }
                else
                {
                    var id=StateId;
                    // In later sessions, the list saved for this state ID is restored. Entries
                    // that can no longer be resolved are pruned from the store inside
                    // LoadCachesFromLastState.
                    var localCacheStates = PersistentStateStore.GetLocalCaches(id);
                    LoadCachesFromLastState(sessionCacheManager, localCacheStates);
                }
            }
        }

        /// <summary>
        /// Only hides caches from this session's view. The manager is dropped and the ID is put on
        /// the removed-view list, which LoadLocalNodeCaches(manager, false) checks. Nothing on the
        /// server is changed, and the result is always true.
        /// </summary>
        public JsonResult OnPostRemoveCachesFromView(string[] selectedcaches)
        {
            var manager = SessionCacheManager;
            
            for (int i = 0; i < selectedcaches.Length; i++)
            {
                manager.RemoveCacheManager(selectedcaches[i]);
                manager.AddCacheInRemovedViewList(selectedcaches[i]);
            }

            return new JsonResult(true);
        }

        /// <summary>
        /// Keys are config IDs. A key whose value is true is not started; its cache name goes into
        /// the returned list instead. Every other cache is started without waiting, and all the
        /// start tasks are awaited together afterwards.
        /// </summary>
        public JsonResult OnPostStartCache(Dictionary<string, bool> selectedcaches)
        {
            List<string> cachesWithoutStatus = new List<string>();
            // A new CancellationToken can never be cancelled, so the operations run until they
            // finish or fail.
            var cancellationToken = new CancellationToken();
            LocalCacheManager localCacheManager = null;
            var sessionCacheManager = SessionCacheManager;
            var startTasks=new List<Task>();
            try
            {
                foreach (var cache in selectedcaches)
                {
                    try
                    {
                        Task startCacheTask = null;
                        // If no manager is registered for the key, or it is not a
                        // LocalCacheManager, this yields null. The next use then throws, and the
                        // general catch below logs that.
                        localCacheManager = sessionCacheManager.GetCacheManager(cache.Key) as LocalCacheManager;
                        if (cache.Value)
                        {
                            cachesWithoutStatus.Add(localCacheManager.CacheName);
                            continue;
                        }
                        // securityModel is inherited from the base page model and carries the
                        // credentials sent to the cache server.
                        startCacheTask = localCacheManager.StartCacheAsync(securityModel, cancellationToken);
                        startTasks.Add(startCacheTask);
                    }
                    catch (SecurityException sec)
                    {
                        // The server address comes from the exception's Data["ServerIP"]. The user
                        // name is quoted, or left empty when there is no security model. Returning
                        // here skips the rest of the dictionary and leaves tasks already started
                        // unawaited.
                        string severIP = sec.Data["ServerIP"].ToString();
                        string message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                            new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", severIP });
                        return new JsonResult(new KeyValuePair<string, string>("securityException", message));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception Occurred While Starting Cache Against ConfigID {0}", cache);
                    }
                }

                // WaitAll throws an AggregateException if any start task faulted. The outer catch
                // logs it, so the client still receives the list of caches that were not started.
                Task.WaitAll(startTasks.ToArray());
            }
            catch(Exception ex)
            {
                _logger.LogError( "Error occured while executing the start command", ex);
            }

            return new JsonResult(cachesWithoutStatus);
        }
        
        /// <summary>
        /// Same flow as OnPostStartCache, except that each selected cache is stopped instead of
        /// started.
        /// </summary>
        public JsonResult OnPostStopCache(Dictionary<string, bool> selectedcaches)
        {
            List<string> cachesWithoutStatus = new List<string>();
            var cancellationToken = new CancellationToken();
            LocalCacheManager localCacheManager = null;
            var sessionCacheManager = SessionCacheManager;
            var stopTasks = new List<Task>();
            try
            {
                foreach (var cache in selectedcaches)
                {
                    try
                    {
                        Task stopCacheTask = null;
                        localCacheManager = sessionCacheManager.GetCacheManager(cache.Key) as LocalCacheManager;
                        if (cache.Value)
                        {
                            cachesWithoutStatus.Add(localCacheManager.CacheName);
                            continue;
                        }
                        stopCacheTask =localCacheManager.StopCacheAsync(securityModel, cancellationToken);
                        stopTasks.Add(stopCacheTask);
                    }
                    catch (SecurityException sec)
                    {
                        string severIP = sec.Data["ServerIP"].ToString();
                        string message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                            new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", severIP });
                        return new JsonResult(new KeyValuePair<string, string>("securityException", message));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception Occurred While Stopping Cache Against ConfigID {0}", cache);
                    }
                }

                // Waits for every stop to finish. A faulted stop surfaces here and is only logged
                // by the outer catch.
                Task.WaitAll(stopTasks.ToArray());
            }
            catch(Exception ex)
            {
                _logger.LogError( "Error occured while executing the stop command", ex);
            }
            
            return new JsonResult(cachesWithoutStatus);
        }

        /// <summary>
        /// Removes each cache from the server one at a time, blocking until each removal finishes.
        /// removePersistedData is passed straight to the manager. askedToRemovedemoCache lets the
        /// caller confirm the removal of the playground's cache.
        /// </summary>
        public JsonResult OnPostRemoveCaches(string[] selectedcaches,bool removePersistedData,bool askedToRemovedemoCache)
        {
            CancellationToken cancellationToken = new CancellationToken();
            LocalCacheManager localCacheManager = null;
            var manager = SessionCacheManager;
            
            for (int i = 0; i < selectedcaches.Length; i++)
            {
                try
                {
                    // The ID is taken off the removed-view list first, so the session no longer
                    // tracks it as a hidden cache.
                    manager.RemoveCacheFromRemovedViewList(selectedcaches[i]);
                    localCacheManager = manager.GetCacheManager(selectedcaches[i]) as LocalCacheManager;
                    // Blocks until the playground check completes.
                    var isPlaygroundInstalled=localCacheManager.IsPlaygroundInstalled(cancellationToken).Result;
                    // The name is lower-cased before the comparison, so "DemoCache" matches too.
                    // With the playground installed and no confirmation, the handler stops here.
                    // For example, with ["a", "DemoCache"] and the flag false, "a" is already
                    // removed before the message comes back.
                    if (!askedToRemovedemoCache && isPlaygroundInstalled && localCacheManager.CacheName.ToLower() == "democache")
                    {
                        return new JsonResult("demoCache require for playground");
                    }
                    
                    localCacheManager.RemoveCacheAsync(securityModel, cancellationToken,removePersistedData).GetAwaiter().GetResult();
                    // The session manager is dropped only after the server removal succeeds. If
                    // the removal throws, the manager stays registered.
                    manager.RemoveCacheManager(selectedcaches[i]);
                }
                catch (SecurityException sec)
                {
                    string severIP = sec.Data["ServerIP"].ToString();
                    string message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                        new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", severIP });
                    return new JsonResult(new KeyValuePair<string, string>("securityException", message));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception Occurred While Removing Cache Against ConfigID {0}", localCacheManager.ConfigId);
                }
            }

            return new JsonResult(true);
        }
        
        /// <summary>
        /// Polled by the page for a single cache. It returns the manager's current server status as
        /// JSON.
        /// </summary>
        public JsonResult OnGetPollForCacheStatus(string configId)
        {
            var localCacheManager = SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            var liveServerStatus = localCacheManager.GetServerStatus();
            return new JsonResult(liveServerStatus);
        }

        /// <summary>
        /// Same flow as OnPostStartCache, using RestartCacheAsync. The restarts run concurrently
        /// and are awaited together.
        /// </summary>
        public JsonResult OnPostRestartCache(Dictionary<string, bool> selectedcaches)
        {
            CancellationToken cancellationToken = new CancellationToken();
            LocalCacheManager localCacheManager = null;
            List<string> cachesWithoutStatus = new List<string>();
            var sessionCacheManager = SessionCacheManager;
            var restartTasks = new List<Task>();
            try
            {
                foreach (var cache in selectedcaches)
                {
                    try
                    {
                        Task restartCacheTask = null;
                        localCacheManager = sessionCacheManager.GetCacheManager(cache.Key) as LocalCacheManager;
                        if (cache.Value)
                        {
                            cachesWithoutStatus.Add(localCacheManager.CacheName);
                            continue;
                        }

                        restartCacheTask= localCacheManager.RestartCacheAsync(securityModel, cancellationToken);
                        restartTasks.Add(restartCacheTask);
                    }
                    catch (SecurityException sec)
                    {
                        string severIP = sec.Data["ServerIP"].ToString();
                        string message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                            new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", severIP });
                        return new JsonResult(new KeyValuePair<string, string>("securityException", message));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception Occurred While Starting Cache Against ConfigID {0}", cache);
                    }
                }
                // A failed restart surfaces here as an AggregateException, which the outer catch
                // only logs.
                Task.WaitAll(restartTasks.ToArray());
            }
            catch(Exception ex)
            {
                _logger.LogError( "Error occured while executing the retstart command", ex);
            }

            return new JsonResult(cachesWithoutStatus);
        }

        /// <summary>
        /// Needs the "PerfmonLogsPath" manager setting. When the setting is missing or empty, the
        /// handler returns null instead of a JsonResult.
        /// </summary>
        public JsonResult OnPostSavePerfmonLogs(Dictionary<string, bool> selectedcaches)
        {
            string path = DataContext.GetManagerSettings("PerfmonLogsPath");

            if(string.IsNullOrEmpty(path))
            {
                return null;
            }
            var cancellationToken = new CancellationToken();
            LocalCacheManager localCacheManager = null;
            List<string> cachesWithoutStatus = new List<string>();
            var sessionCacheManager = SessionCacheManager;
            // Caches are processed one after another. There is no SecurityException branch here,
            // so a security failure is logged like any other error and the loop moves on.
            foreach (var cache in selectedcaches)
            {
                try
                {
                    localCacheManager = sessionCacheManager.GetCacheManager(cache.Key) as LocalCacheManager;
                    if (cache.Value)
                    {
                        cachesWithoutStatus.Add(localCacheManager.CacheName);
                        continue;
                    }
                    // Every selected cache is given the same target path.
                    localCacheManager.SavePerfmonLogs(path, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception Occurred While Saving Perfmon Logs for Cache Against ConfigID {0}", cache);
                }
            }
            return new JsonResult(cachesWithoutStatus);
        }

        public JsonResult OnPostClearCacheContents(string configId)
        {
            try
            {
                // A null manager for an unknown ID leads to an exception that the general catch
                // logs, and the handler still returns true.
                LocalCacheManager localCacheManager =
                    SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
                // Reads the security model from the session under "GetSecurityModel". This local
                // exists only inside the try, so the catch below builds its message from the
                // inherited securityModel.
                SecurityModel securityModel = GetSessionValue<SecurityModel>("GetSecurityModel");
                CancellationToken cancellationToken = new CancellationToken();
                // Blocks until the clear finishes, so a failure is raised here and handled by the
                // catches below.
                localCacheManager.ClearCacheAsync(securityModel, cancellationToken).GetAwaiter().GetResult();
            }
            catch (SecurityException sec)
            {
                string severIP = sec.Data["ServerIP"].ToString();
                string message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                    new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", severIP });
                return new JsonResult(new KeyValuePair<string, string>("securityException", message));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception Occurred While Clearing Contents of Cache Against ConfigID {0}", configId);
            }

            return new JsonResult(true);
        }

        /// <summary>
        /// Asks the manager to reload the cache configuration. Apart from a security failure, the
        /// result is true even when the reload throws.
        /// </summary>
        public JsonResult OnPostRefreshCache(string configId)
        {
            try
            {
                LocalCacheManager localCacheManager =
                    SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
                CancellationToken cancellationToken = new CancellationToken();
                localCacheManager.ReloadConfiguration(securityModel, cancellationToken);
            }
            catch (SecurityException sec)
            {
                string severIP = sec.Data["ServerIP"].ToString();
                string message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                    new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", severIP });
                return new JsonResult(new KeyValuePair<string, string>("securityException", message));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception Occurred While Refreshing Configuration of Cache Against ConfigID {0}", configId);
            }

            return new JsonResult(true);
        }

        /// <summary>
        /// Every uploaded file is read fully into memory and keyed by its file name. Two uploads
        /// with the same name make Dictionary.Add throw. There is no catch here, so any failure
        /// propagates to the framework.
        /// </summary>
        public void OnPostDeployLibraries(List<IFormFile> files, string configId)
        {
            LocalCacheManager localCacheManager =
                SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            Dictionary<string, byte[]> DLLFiles = new Dictionary<string, byte[]>();
            foreach (var file in files)
            {
                using (var stream = new MemoryStream())
                {
                    file.CopyTo(stream);
                    DLLFiles.Add(file.FileName, stream.ToArray());
                }
            }

            // The whole set of files goes to the manager in one call, with a token that is never
            // cancelled.
            localCacheManager.DeployProvider(DLLFiles, CancellationToken.None);
        }

        public Dictionary<string, LocalCacheDetails> GetNonlocalNodeCaches()
        {
            var localNodeCaches = new Dictionary<string, LocalCacheDetails>();
            string nodeIP = Helper.GetBindedIPAddressNode().IP;

            foreach (var cache in ExistingLocalCaches)
            {
                LocalCacheDetails cacheDetails = cache.Value;
                bool nodefound = false;

                if (cacheDetails.ServerInfo.NodeIP.Equals(nodeIP))
                {
                    nodefound = true;
                }

                if (!nodefound)
                {
                    localNodeCaches.Add(cache.Key, cacheDetails);
                }
            }

            return localNodeCaches;
        }

        /// <summary>
        /// Keyed by cache ConfigID. The view reads this dictionary to render the list.
        /// </summary>
        public IDictionary<string,LocalCacheDetails> ExistingLocalCaches { get; set; }

        /// <summary>
        /// Replaces ExistingLocalCaches with the non-local subset and then adds fresh details for
        /// each local-topology cache on this machine. As a result, session entries for this node
        /// are always queried again rather than reused.
        /// </summary>
        public void LoadLocalNodeCaches(SessionCacheManager manager, bool loadRemovedFromView = true)
        {
            CacheNode cacheNode = null;
            List<string> nodeIP = Helper.GetLocalIPAddress();

            ExistingLocalCaches = GetNonlocalNodeCaches();

            // Tries the machine's IPs in order. The first one that yields a node without throwing
            // wins, and exceptions from the earlier IPs are ignored. If none works, no local
            // caches are added.
            for (var j = 0; j < nodeIP.Count; j++)
            {
                try
                {
                    cacheNode = nodeManager.CreateOrGet(nodeIP[j]);
                }
                catch (Exception e)
                {
                }

                if (cacheNode != null)
                    break;
            }

            if (cacheNode != null)
            {
                // Blocks on the node query. A failure here reaches OnGet wrapped in an
                // AggregateException.
                IDictionary<string, CacheServerConfig> localNodeCachesFromCacheServer =
                    cacheNode.GetCachesAsync(Alachisoft.NCache.Common.Enum.CacheTopology.Local, CancellationToken.None).Result;
                foreach (var cacheServerConfig in localNodeCachesFromCacheServer)
                {
                    // With loadRemovedFromView true every cache is listed; with false, caches
                    // hidden in this session are skipped.
                    if (loadRemovedFromView || !manager.IsCacheRemovedFromView(cacheServerConfig.Value.ConfigID))
                    {
                        LocalCacheManager cacheManager = null;
                        // Only configurations whose topology string is exactly "local-cache" get a
                        // manager. Any other configuration leaves cacheManager null and is
                        // skipped.
                        if (cacheServerConfig.Value.CacheSettings.CacheTopology.Topology == "local-cache")
                        {
                            cacheManager = SessionCacheManager.CreateOrGetLocalCacheManager(cacheNode.IP,new CacheManagerParams
                            {
                                CacheConfig = cacheServerConfig.Value
                            });
                        }

                        if (cacheManager != null)
                        {
                            LocalCacheDetails localCacheDetails = new LocalCacheDetails()
                            {
                                Name = cacheServerConfig.Value.Name,
                                ConfigId = cacheServerConfig.Value.ConfigID,
                                IsInproc = cacheServerConfig.Value.CacheSettings.InProc,
                                Topology = cacheServerConfig.Value.CacheSettings.CacheTopology.Topology,
                                StoreType = cacheManager.CacheSettings.Store
                            };

                            // Live status and OS platform are queried from the server once for
                            // each cache listed.
                            localCacheDetails.ServerInfo = cacheManager.GetServerStatus();
                            localCacheDetails.OSPlatform = cacheManager.GetOSPlatForm();
                            // Add throws if this ConfigID is already present, for example when the
                            // non-local subset kept from the session holds the same ID.
                            ExistingLocalCaches.Add(cacheServerConfig.Value.ConfigID, localCacheDetails);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the configuration for every saved cache state in parallel and waits up to 60
        /// seconds. It then keeps the caches that resolved and deletes from the persistent store
        /// every state that did not, so those are not tried again.
        /// </summary>
        private void LoadCachesFromLastState(SessionCacheManager sessionCacheManager,
            IList<LocalCacheState> localCacheStates)
        {
            List<Task<CacheServerConfig>> tasks = new List<Task<CacheServerConfig>>(localCacheStates.Count);
            foreach (var localCacheState in localCacheStates)
            {
                tasks.Add(GetCacheServerConfigAsync(localCacheState,sessionCacheManager));
            }

            var remainingTasks = tasks.ToArray();
            try
            {
                // If the timeout passes, WaitAll returns without throwing. If every task finished
                // and any of them faulted, it throws the AggregateException that is caught below.
                Task.WaitAll(remainingTasks,TimeSpan.FromSeconds(60));
            }
            catch (AggregateException ex)
            {
                _logger.LogError(ex, "Exception occurred while loading caches from last state");
            }
            
            foreach (var task in tasks)
            {
                // AsyncState is the tuple handed to StartNew, so the original saved state can be
                // recovered even from a faulted or unfinished task.
                var cacheState = ((ValueTuple<LocalCacheState, SessionCacheManager>)task.AsyncState).Item1;
                // A task still running after the timeout, faulted or cancelled counts here as not
                // successful, and its state is removed.
                if (!task.IsCompletedSuccessfully)
                {
                    PersistentStateStore.RemoveState(StateId,cacheState);
                    continue;
                }
                var cacheServerConfig = task.Result;
                // A null result means the node address did not resolve, the cache was not found,
                // or no manager could be created.
                if (cacheServerConfig == null)
                {
                    PersistentStateStore.RemoveState(StateId,cacheState);
                    continue;
                }
                LocalCacheManager cacheManager = null;
                // Fetches the manager again on this thread so its status and platform can be read
                // for the list entry.
                cacheManager = sessionCacheManager.CreateOrGetLocalCacheManager(cacheState.CacheNode,new CacheManagerParams
                {
                    CacheConfig = cacheServerConfig
                });

                if (cacheManager == null)
                {
                    PersistentStateStore.RemoveState(StateId,cacheState);
                    continue;
                }
                LocalCacheDetails localCacheDetails = new LocalCacheDetails()
                {
                    Name = cacheServerConfig.Name, ConfigId = cacheServerConfig.ConfigID,
                    IsInproc = cacheServerConfig.CacheSettings.InProc,
                    OSPlatform = cacheManager.GetOSPlatForm()
                    , ServerInfo = cacheManager.GetServerStatus(), 
                    Topology = cacheServerConfig.CacheSettings.CacheTopology.Topology, StoreType = cacheServerConfig.Store
                };
                // Uses the indexer, so a duplicate ConfigID overwrites the existing entry instead
                // of throwing.
                ExistingLocalCaches[cacheServerConfig.ConfigID] = localCacheDetails;
            }
        }

        /// <summary>
        /// Runs the lookup on a worker task. The static lambda takes its inputs from the state
        /// tuple instead of capturing them, which is also what lets the caller read them back from
        /// AsyncState. The result is the cache configuration only when the node resolves, the cache
        /// exists and a manager is registered; otherwise it is null.
        /// </summary>
        private static Task<CacheServerConfig> GetCacheServerConfigAsync(LocalCacheState localCacheState,
            SessionCacheManager sessionCacheManager,CancellationToken cancellationToken = default)
        {
            return Task.Factory.StartNew(static (state) =>
            {
                var (localCacheState, sessionCacheManager) = (ValueTuple<LocalCacheState, SessionCacheManager>)state;
                CacheNode cacheNode = Helper.GetNodeFromAddress(localCacheState.CacheNode);
                if (cacheNode != null)
                {
                    // Blocks the worker until the node returns the named cache's configuration.
                    var cacheConfig = cacheNode.GetCacheAsync(localCacheState.CacheName, CancellationToken.None).Result;
                    if (cacheConfig != null &&
                        sessionCacheManager.CreateOrGetLocalCacheManager(cacheNode.IP,new CacheManagerParams
                        {
                            CacheConfig = cacheConfig
                        }) != null)
                    {
                        return cacheConfig;
                    }
                }

                return null;

            },(localCacheState,sessionCacheManager),cancellationToken);
        }
        
        /// <summary>
        /// serviceName is matched case-insensitively against "ncache" (cache service) and
        /// "ncexecution" (execution service). Any other name returns a Failure result. The reply
        /// maps the node IP to a status text or to an error message.
        /// </summary>
        public JsonResult OnPostStartServiceOnNode(string nodeIP, string serviceName)
        {
            IDictionary<string, string> dic = new Dictionary<string, string>();
            try
            {
                CacheNode cacheNode = nodeManager.CreateOrGet(nodeIP);
                switch (serviceName.ToLowerInvariant())
                {
                    case "ncache":
                        var task=cacheNode.StartService(CancellationToken.None);
                        // Wait throws an AggregateException when the task faults, so the success
                        // text is added only after a clean start.
                        task.Wait();
                        if (task.IsCompletedSuccessfully)
                        {
                            dic.Add(nodeIP, "service started");
                        }
                        break;
                    case "ncexecution":
                        var executionServiceTask=cacheNode.StartExecutionService(CancellationToken.None);
                        executionServiceTask.Wait();
                        if (executionServiceTask.IsCompletedSuccessfully)
                        {
                            dic.Add(nodeIP, "service started");
                        }
                        break;
                    default:
                        return new JsonResult(new Result<string, string>("Failure", "Failed to determine operation."));
                }

                
            }
            catch (Exception ex)
            {
                // The exception message is passed as the log message template, and the node IP as
                // its argument.
                _logger.LogError(ex.Message, nodeIP);
                // The innermost exception is taken so that the client sees the underlying cause
                // rather than the AggregateException wrapper.
                ex = Helper.GetInnerMostExceptionIfThere(ex);
                dic.Add(nodeIP, ex.Message);
            }

            return new JsonResult(dic);
        }

        /// <summary>
        /// Same shape as OnPostStartServiceOnNode, but it restarts the selected service on the
        /// node.
        /// </summary>
        public JsonResult OnPostRestartServiceOnNode(string nodeIP, string serviceName)
        {
            IDictionary<string, string> dic = new Dictionary<string, string>();
            try
            {
                CacheNode cacheNode = nodeManager.CreateOrGet(nodeIP);
                switch (serviceName.ToLowerInvariant())
                {
                    case "ncache":
                        var task=cacheNode.RestartService(CancellationToken.None);
                        task.Wait();
                        if (task.IsCompletedSuccessfully)
                        {
                            dic.Add(nodeIP, "service restarted");
                        }
                        break;
                    case "ncexecution":
                        var executionServiceTask=cacheNode.RestartExecutionService(CancellationToken.None);
                        executionServiceTask.Wait();
                        if (executionServiceTask.IsCompletedSuccessfully)
                        {
                            dic.Add(nodeIP, "service restarted");
                        }
                        break;
                    default:
                        return new JsonResult(new Result<string, string>("Failure", "Failed to determine operation."));
                }

                
            }
            catch (Exception ex)
            {
                // As in the start handler, failures are logged and the innermost message is
                // returned under the node IP.
                _logger.LogError(ex.Message, nodeIP);
                ex = Helper.GetInnerMostExceptionIfThere(ex);
                dic.Add(nodeIP, ex.Message);
            }

            return new JsonResult(dic);
        }

        /// <summary>
        /// Same shape as OnPostStartServiceOnNode, but it stops the selected service on the node.
        /// </summary>
        public JsonResult OnPostStopServiceOnNode(string nodeIP, string serviceName)
        {
            IDictionary<string, string> dic = new Dictionary<string, string>();
            try
            {
                CacheNode cacheNode = nodeManager.CreateOrGet(nodeIP);
                switch (serviceName.ToLowerInvariant())
                {
                    case "ncache":
                        var task=cacheNode.StopService(CancellationToken.None);
                        task.Wait();
                        if (task.IsCompletedSuccessfully)
                        {
                            dic.Add(nodeIP, "service stopped");
                        }
                        break;
                    case "ncexecution":
                        var executionServiceTask=cacheNode.StopExecutionService(CancellationToken.None);
                        executionServiceTask.Wait();
                        if (executionServiceTask.IsCompletedSuccessfully)
                        {
                            dic.Add(nodeIP, "service stopped");
                        }
                        break;
                    default:
                        return new JsonResult(new Result<string, string>("Failure", "Failed to determine operation."));
                }
            
                
            }
            catch (Exception ex)
            {
                // As in the start handler, failures are logged and the innermost message is
                // returned under the node IP.
                _logger.LogError(ex.Message, nodeIP);
                ex = Helper.GetInnerMostExceptionIfThere(ex);
                dic.Add(nodeIP, ex.Message);
            }

            return new JsonResult(dic);
        }

        /// <summary>
        /// executionTime arrives as a string and is converted with Convert.ToInt32. A value such as
        /// "abc" throws a FormatException, which the general catch returns as the message text. The
        /// request blocks until the stress test call completes.
        /// </summary>
        public ActionResult OnPostStartTestStress(string configID, string executionTime)
        {
            try
            {
                LocalCacheManager localCacheManager =
                    SessionCacheManager.GetCacheManager(configID) as LocalCacheManager;
                localCacheManager.StartStressTestAsync(Convert.ToInt32(executionTime), this.securityModel, CancellationToken.None).Wait();
            }
            catch (SecurityException sec)
            {
                string severIP = sec.Data["ServerIP"].ToString();
                string message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                    new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", severIP });
                return new JsonResult(new KeyValuePair<string, string>("securityException", message));
            }
            catch (Exception ex)
            {
                // Unlike most handlers here, a non-security failure is reported back to the client
                // instead of being hidden behind a true result.
                _logger.LogError(ex, "Exception occurred while start test stress cache against configID {0}", configID);
                ex = Helper.GetInnerMostExceptionIfThere(ex);
                return new JsonResult(ex.Message);
            }

            return new JsonResult(true);
        }
    }
}
