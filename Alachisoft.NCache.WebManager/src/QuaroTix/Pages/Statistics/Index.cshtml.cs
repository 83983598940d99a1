/*
 * Razor page model behind a statistics view for a cache, a bridge, or a client cache on one node.
 * OnGet reads the query string and resolves a manager: a bridge manager; a client-cache manager
 * obtained through the server's cluster manager; or a plain cache manager. It then builds the
 * counter rows, the selected-counter list and the custom counters the view starts from. The other
 * handlers repeat that resolution from their own parameters and return node lists, perfmon names
 * and values, or save settings. OnPostCustomCounters writes the counter selection under the same
 * settings key that OnGet later reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.Exceptions;
using QuaroTix.DataSource.Models;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.Exceptions;
using Alachisoft.NCache.WebManager.Handler;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.WebManager.State.Management;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaroTix.DataSource.Models;

namespace QuaroTix.Pages.Statistics
{
    /// <summary>
    /// Each OnGet/OnPost method is a Razor Pages handler, picked by the request's handler name by
    /// the usual convention. Each one sets the public properties on its own page instance.
    /// </summary>
    public class IndexModel : AbstractPageModel
    {
        /// <summary>
        /// Passed into CacheManagerParams by LoadRequestedCache, and used to log failures in the
        /// node-name and stress-test handlers.
        /// </summary>
        private ILogger _logger;

        /// <summary>
        /// Always taken from the resolved manager, or from the bridge name for bridges. Its
        /// lowercased form is the default "Instance" of every counter row.
        /// </summary>
        public string CacheName { get; set; }
        public string CacheStoreDisplayName { get; set; }
        /// <summary>
        /// Comes from the query string, but is replaced by a freshly generated id when OnGet has to
        /// load a cache that was found only by name.
        /// </summary>
        public string ConfigId { get; set; }
        public string ClientCacheConfigId { get; set; }
        public bool IsBridge { get; set; }
        public bool IsClientCache { get; set; }
        public string ClientCacheNodeIp { get; set; }
        public int StatisticsHeight { get; set; }
        public bool disablePerfmon { get; set; } = false;

        /// <summary>
        /// Rows are JObjects holding category, counter and "Instance". Rows built by AddNewCounters
        /// also carry a value of zero. Both AddNewCounters overloads append to this array, so it
        /// must already exist before they are called.
        /// </summary>
        public JArray StatisticsCounters { get; set; }
        /// <summary>
        /// Keyed by category name; each value supplies "counters" and "instances" lists. OnGet
        /// leaves it as an empty JObject when the manager has no custom counters.
        /// </summary>
        public JObject CustomCounters { get; set; }
        /// <summary>
        /// JSON array text: "[]" for bridges, the counter names of the defaults, or the saved
        /// selection text as stored.
        /// </summary>
        public string SelectedNCacheCounters { get; set; }

        public IndexModel(
            ILogger<IndexModel> logger,
            IDependencyInverter inverter
        ) : base(inverter)
        {
            _logger = logger;
        }

        /// <summary>
        /// Builds the initial page state. It resolves the manager, picks saved or default counters,
        /// adds per-instance rows, and then expands the custom counters into further rows.
        /// </summary>
        public void OnGet()
        {
            ConfigId = (string)Request.Query["configId"];
            ClientCacheConfigId = (string)Request.Query["clientCacheConfigId"];
            ClientCacheNodeIp = (string)Request.Query["clientCacheNodeIp"];
            // Only the exact text "true" sets the flag. A missing value, or "True", leaves it
            // false.
            IsBridge = Request.Query["isBridge"] == "true" ? true : false;
            IsClientCache = Request.Query["isClientCache"] == "true" ? true : false;
            string cacheName = (string)Request.Query["cacheName"];
            string cacheTopology = (string)Request.Query["topology"];
            // Stays empty when the manager reports no custom counters, which makes CustomCounters
            // an empty JObject at the end.
            string customCountersStr = string.Empty;

            if (IsBridge)
            {
                IsBridge = true;
                BridgeManager bridgeManager = SessionBridgeManager.GetBridgeManager(ConfigId);
                CacheName = bridgeManager.BridgeName;

                // A saved bridge selection wins over the bridge manager's defaults.
                // OnPostCustomCounters writes this key.
                string counters = DataContext.GetManagerSettings(StatisticsHandler.DEFAULT_BRIDGE_COUNTERS_KEY);
                if (!string.IsNullOrEmpty(counters))
                {
                    StatisticsCounters = JArray.Parse(counters);
                }
                else
                {
                    StatisticsCounters = bridgeManager.GetDefaultCounters();
                }

                // Loops over a snapshot, so the copies appended inside the loop are not visited
                // themselves. Example: 2 counters and 3 target caches give the 2 originals plus 6
                // copies, 8 rows in all. The copies are made before the original is tagged, so
                // each copy gets its target cache's id and each original gets the bridge name.
                // TryAdd keeps any "Instance" that a saved row already carries.
                foreach (JObject item in StatisticsCounters.ToList())
                {
                    foreach (Alachisoft.NCache.Bridging.Configuration.TargetCacheCofiguration cache in bridgeManager.BridgeSettings.TargetCacheConfigList)
                    {
                        JObject itemCopy = new JObject(item);
                        itemCopy.TryAdd("Instance", cache.CacheID.ToLower());
                        StatisticsCounters.Add(itemCopy);
                    }

                    item.TryAdd("Instance", CacheName.ToLower());
                }

                // Bridges have no selected counter names to pass to the view.
                SelectedNCacheCounters = "[]";
                customCountersStr = bridgeManager.GetCustomStatisticsCounters;
            }
            else
            {
                CacheManagerBase cacheManager;

                // When cache created using CLI, ConfigId will be empty and should be loaded and cached
                if (string.IsNullOrEmpty(ConfigId) && !string.IsNullOrEmpty(cacheName))
                {
                    // Any topology text other than "clustered", compared without case, loads the
                    // cache as Local. The topology query value must be present on this path.
                    CacheTopology requestedTopology = cacheTopology.ToLower().Equals("clustered") ? CacheTopology.Clustered : CacheTopology.Local;

                    // A false result means the bound node lists no cache with this name, so the
                    // page fails with CacheRemovedCompletelyException.
                    if (!LoadRequestedCache(SessionCacheManager, cacheName, requestedTopology))
                        throw new CacheRemovedCompletelyException(cacheName);
                    else
                    {
                        // After loading cache, new ConfigId will be generated, so reloading it again
                        ConfigId = SessionCacheManager.GetConfigIdCacheName(cacheName);
                    }
                }

                cacheManager = null;

                // A client cache is reached through its server cache's cluster manager. In-proc
                // client caches are rejected first, and then the manager for the given client node
                // is requested.
                if (IsClientCache)
                {
                    ClusterCacheManager serverCache = SessionCacheManager.GetCacheManager(ConfigId) as ClusterCacheManager;

                    // If any link of this chain is null, the comparison is false and nothing is
                    // thrown here.
                    if (serverCache?.CacheSettings?.CacheSettings?.ClientCache?.InProc == true)
                        throw new InProcClientCacheStatisticsException(serverCache.CacheSettings.CacheSettings.ClientCache.Name, ClientCacheNodeIp);

                    cacheManager = serverCache.GetClientCacheManager(ClientCacheConfigId, ClientCacheNodeIp);

                    // A null manager means the named client node could not supply one.
                    if (cacheManager == null)
                        throw new UnavailableClientNodeException(ClientCacheNodeIp);
                }
                else
                {
                    cacheManager = SessionCacheManager.GetCacheManager(ConfigId);
                }

                CacheName = cacheManager.CacheName;

                // The key depends on the manager, and is the same key OnPostCustomCounters saves
                // the selection under.
                string counters = DataContext.GetManagerSettings(cacheManager.GetDefaultCounterKey());
                if (string.IsNullOrEmpty(counters))
                {
                    // With nothing saved, the rows are the manager's defaults, and the selection
                    // becomes their counter names. Example: defaults for counters A and B give a
                    // JSON array holding "A" and "B".
                    StatisticsCounters = cacheManager.GetDefaultCounters();
                    JArray countersArray = new JArray();
                    foreach (JObject item in StatisticsCounters.ToList())
                    {
                        countersArray.Add(item[StatisticsHandler.CounterKey].ToString());
                    }
                    SelectedNCacheCounters = countersArray.ToString();
                }
                else
                {
                    // With a saved selection, the rows are rebuilt from its category and counter
                    // pairs. Each row gets the lowercased cache name as instance and a zero value.
                    // The saved text, after a round trip through JArray, becomes the selection.
                    StatisticsCounters = new JArray();
                    List<string> instanceList = new List<string> { CacheName.ToLower() };
                    List<JObject> cachedCounters = JsonConvert.DeserializeObject<List<JObject>>(counters);
                    AddNewCounters(cachedCounters, instanceList);
                    SelectedNCacheCounters = JsonConvert.DeserializeObject<JArray>(counters).ToString();
                }

                // For the "partitioned-replica" topology, each row gets a copy whose instance is
                // the name plus "-replica". Example: cache "Demo" with 3 rows ends with 6: three
                // for "demo" and three for "demo-replica". The indexer overwrites the instance on
                // the copy. TryAdd leaves rows that already have one unchanged.
                foreach (JObject item in StatisticsCounters.ToList())
                {
                    if (cacheManager.CacheSettings.CacheSettings.CacheTopology.Topology.Equals("partitioned-replica"))
                    {
                        JObject itemCopy = new JObject(item);
                        itemCopy["Instance"] = $"{CacheName.ToLower()}-replica";
                        StatisticsCounters.Add(itemCopy);
                    }

                    item.TryAdd("Instance", CacheName.ToLower());
                }

                customCountersStr = cacheManager.GetCustomStatisticsCounters;

                // Display text for the store type, derived from the manager's store type and cache
                // settings.
                CacheStoreDisplayName = Helper.GetStoreTypeDisplayName(cacheManager.StoreType, cacheManager.CacheSettings.CacheSettings);
            }
            if (!string.IsNullOrEmpty(customCountersStr))
            {
                CustomCounters = JObject.Parse(customCountersStr);
            }
            if (CustomCounters != null)
            {
                // Each property name is used as the category. Every listed counter is added once
                // per listed instance, so 2 counters and 3 instances add 6 rows with zero values.
                foreach (JProperty item in CustomCounters.Properties())
                {
                    JArray arr = new JArray(item.Value);
                    AddNewCounters(arr.First.Children()["counters"].First().Select(arr => (string)arr).ToList(),
                                    arr.First.Children()["instances"].First().Select(arr => (string)arr).ToList(),
                                    item.Name);
                }
            }
            else
            {
                CustomCounters = new JObject();
            }
        }

        /// <summary>
        /// Looks up the cache by name, without regard to case, among those the bound node reports
        /// for the topology, and blocks on the async listing. The first match creates or reuses a
        /// session manager; the Local case also passes the node's IP. It returns false when there
        /// is no bound node or no match.
        /// </summary>
        public bool LoadRequestedCache(SessionCacheManager sessionCacheManager, string cacheName, CacheTopology cacheTopology)
        {
            CacheNode node = Helper.GetBindedIPAddressNode();
            if (node != null)
            {
                foreach (KeyValuePair<string, Alachisoft.NCache.Config.NewDom.CacheServerConfig> item in node.GetCachesAsync(cacheTopology, System.Threading.CancellationToken.None).Result)
                {
                    if (item.Value.Name.ToLower().Equals(cacheName.ToLower()))
                    {
                        CacheManagerParams cacheManagerParams = new CacheManagerParams { Logger = _logger, CacheConfig = item.Value };
                        switch (cacheTopology)
                        {
                            case CacheTopology.Local:
                                sessionCacheManager.CreateOrGetLocalCacheManager(node.IP, cacheManagerParams);
                                break;
                            case CacheTopology.Clustered:
                                sessionCacheManager.CreateOrGetClusterCacheManager(cacheManagerParams);
                                break;
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same resolution as OnGet, but it never loads a cache by name, so configId must already
        /// be known. It returns the node IPs of the bridge or cache.
        /// </summary>
        public JsonResult OnGetNodeList(string configId, bool isBridge, string clientCacheConfigId, bool isClientCache, string clientCacheNodeIp)
        {
            if (isBridge)
            {
                BridgeManager bridgeManager = SessionBridgeManager.GetBridgeManager(configId);
                CacheName = bridgeManager.BridgeName;

                return new JsonResult(bridgeManager.GetIPList());
            }

            CacheManagerBase cacheManager = null;

            if (isClientCache)
            {
                ClusterCacheManager serverCache = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;

                if (serverCache?.CacheSettings?.CacheSettings?.ClientCache?.InProc == true)
                    throw new InProcClientCacheStatisticsException(serverCache.CacheSettings.CacheSettings.ClientCache.Name, clientCacheNodeIp);

                cacheManager = serverCache.GetClientCacheManager(clientCacheConfigId, clientCacheNodeIp);

                if (cacheManager == null)
                    throw new UnavailableClientNodeException(clientCacheNodeIp);
            }
            else
            {
                cacheManager = SessionCacheManager.GetCacheManager(configId);
            }

            CacheName = cacheManager.CacheName;

            return new JsonResult(cacheManager.GetIPList());
        }

        /// <summary>
        /// Returns the perfmon category names reported for one node IP, resolved through the same
        /// bridge, client-cache or cache path.
        /// </summary>
        public JsonResult OnGetPerfmonCategoryNames(string configId, bool isBridge, string ipAddress, string clientCacheConfigId, bool isClientCache, string clientCacheNodeIp)
        {
            if (isBridge)
            {
                BridgeManager bridgeManager = SessionBridgeManager.GetBridgeManager(configId);
                CacheName = bridgeManager.BridgeName;

                return new JsonResult(bridgeManager.GetPerfmonCategoryNames(ipAddress));
            }

            CacheManagerBase cacheManager = null;

            if (isClientCache)
            {
                ClusterCacheManager serverCache = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;

                if (serverCache?.CacheSettings?.CacheSettings?.ClientCache?.InProc == true)
                    throw new InProcClientCacheStatisticsException(serverCache.CacheSettings.CacheSettings.ClientCache.Name, clientCacheNodeIp);

                cacheManager = serverCache.GetClientCacheManager(clientCacheConfigId, clientCacheNodeIp);

                if (cacheManager == null)
                    throw new UnavailableClientNodeException(clientCacheNodeIp);
            }
            else
            {
                cacheManager = SessionCacheManager.GetCacheManager(configId);
            }

            CacheName = cacheManager.CacheName;

            return new JsonResult(cacheManager.GetPerfmonCategoryNames(ipAddress));
        }

        /// <summary>
        /// Narrows the lookup to one category and returns the instance names reported for it on the
        /// given node.
        /// </summary>
        public JsonResult OnGetPerfmonInstanceNames(string configId, bool isBridge, string ipAddress, string category, string clientCacheConfigId, bool isClientCache, string clientCacheNodeIp)
        {
            if (isBridge)
            {
                BridgeManager bridgeManager = SessionBridgeManager.GetBridgeManager(configId);
                CacheName = bridgeManager.BridgeName;

                return new JsonResult(bridgeManager.GetPerfmonInstanceNames(ipAddress, category));
            }

            CacheManagerBase cacheManager = null;

            if (isClientCache)
            {
                ClusterCacheManager serverCache = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;

                if (serverCache?.CacheSettings?.CacheSettings?.ClientCache?.InProc == true)
                    throw new InProcClientCacheStatisticsException(serverCache.CacheSettings.CacheSettings.ClientCache.Name, clientCacheNodeIp);

                cacheManager = serverCache.GetClientCacheManager(clientCacheConfigId, clientCacheNodeIp);

                if (cacheManager == null)
                    throw new UnavailableClientNodeException(clientCacheNodeIp);
            }
            else
            {
                cacheManager = SessionCacheManager.GetCacheManager(configId);
            }

            CacheName = cacheManager.CacheName;

            return new JsonResult(cacheManager.GetPerfmonInstanceNames(ipAddress, category));
        }

        /// <summary>
        /// Narrows further to one category and instance, returning the counter names on the given
        /// node.
        /// </summary>
        public JsonResult OnGetPerfmonCounterNames(string configId, bool isBridge, string ipAddress, string category, string instance, string clientCacheConfigId, bool isClientCache, string clientCacheNodeIp)
        {
            // Counters without an instance are requested with an empty string rather than null.
            if (instance == null)
                instance = string.Empty;

            if (isBridge)
            {
                BridgeManager bridgeManager = SessionBridgeManager.GetBridgeManager(configId);
                CacheName = bridgeManager.BridgeName;

                return new JsonResult(bridgeManager.GetPerfmonCounterNames(ipAddress, category, instance));
            }

            CacheManagerBase cacheManager = null;

            if (isClientCache)
            {
                ClusterCacheManager serverCache = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;

                if (serverCache?.CacheSettings?.CacheSettings?.ClientCache?.InProc == true)
                    throw new InProcClientCacheStatisticsException(serverCache.CacheSettings.CacheSettings.ClientCache.Name, clientCacheNodeIp);

                cacheManager = serverCache.GetClientCacheManager(clientCacheConfigId, clientCacheNodeIp);

                if (cacheManager == null)
                    throw new UnavailableClientNodeException(clientCacheNodeIp);
            }
            else
            {
                cacheManager = SessionCacheManager.GetCacheManager(configId);
            }

            CacheName = cacheManager.CacheName;

            return new JsonResult(cacheManager.GetPerfmonCounterNames(ipAddress, category, instance));
        }

        /// <summary>
        /// Expects counters as a JSON list of PerfmonCounterDetails. Any exception is caught,
        /// including bad JSON, a rejected in-proc client cache or an unavailable node, and the
        /// caller receives JSON false instead of an error.
        /// </summary>
        public JsonResult OnPostFetchAllPerfmonValues(string configId, bool isBridge, string counters, string clientCacheConfigId, bool isClientCache, string clientCacheNodeIp)
        {
            try
            {
                List<PerfmonCounterDetails> perfReqParams = JsonConvert.DeserializeObject<List<PerfmonCounterDetails>>(counters);
                if (isBridge)
                {
                    BridgeManager bridgeManager = SessionBridgeManager.GetBridgeManager(configId);
                    CacheName = bridgeManager.BridgeName;

                    return new JsonResult(bridgeManager.GetAllPerfmonValues(perfReqParams));
                }

                CacheManagerBase cacheManager = null;

                if (isClientCache)
                {
                    ClusterCacheManager serverCache = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;

                    if (serverCache?.CacheSettings?.CacheSettings?.ClientCache?.InProc == true)
                        throw new InProcClientCacheStatisticsException(serverCache.CacheSettings.CacheSettings.ClientCache.Name, clientCacheNodeIp);

                    cacheManager = serverCache.GetClientCacheManager(clientCacheConfigId, clientCacheNodeIp);

                    if (cacheManager == null)
                        throw new UnavailableClientNodeException(clientCacheNodeIp);
                }
                else
                {
                    cacheManager = SessionCacheManager.GetCacheManager(configId);
                }

                CacheName = cacheManager.CacheName;

                return new JsonResult(cacheManager.GetAllPerfmonValues(perfReqParams));
            }
            catch (Exception)
            {
                return new JsonResult(false);
            }
        }

        /// <summary>
        /// Stores the height as text under the fixed "StatisticsHeight" settings key and always
        /// reports true.
        /// </summary>
        public JsonResult OnPostHeight(int height)
        {
            DataContext.InsertManagerSettings("StatisticsHeight", height.ToString());
            return new JsonResult(true);
        }

        /// <summary>
        /// Hands customCounters to the manager unchanged, then updates the selected NCache counter
        /// list under the manager's default-counter key.
        /// </summary>
        public JsonResult OnPostCustomCounters(bool isBridge, string configID, bool isClientCache, string clientCacheConfigId, string clientCacheNodeIp, IList<string> ncacheCounters, string customCounters, string category)
        {
            string key = "";
            string defaultCounters = "";

            if (isBridge)
            {
                BridgeManager bridgeManager = SessionBridgeManager.GetBridgeManager(configID);

                bridgeManager.SaveCustomStatisticsCounters(customCounters);

                key = StatisticsHandler.DEFAULT_BRIDGE_COUNTERS_KEY;
                defaultCounters = bridgeManager.GetDefaultCounters().ToString();
            }
            else
            {
                CacheManagerBase cacheManager = null;

                if (isClientCache)
                {
                    ClusterCacheManager serverCache = SessionCacheManager.GetCacheManager(configID) as ClusterCacheManager;

                    if (serverCache?.CacheSettings?.CacheSettings?.ClientCache?.InProc == true)
                        throw new InProcClientCacheStatisticsException(serverCache.CacheSettings.CacheSettings.ClientCache.Name, clientCacheNodeIp);

                    cacheManager = serverCache.GetClientCacheManager(clientCacheConfigId, clientCacheNodeIp);

                    if (cacheManager == null)
                        throw new UnavailableClientNodeException(clientCacheNodeIp);
                }
                else
                {
                    cacheManager = SessionCacheManager.GetCacheManager(configID);
                }

                cacheManager.SaveCustomStatisticsCounters(customCounters);
                key = cacheManager.GetDefaultCounterKey();
                defaultCounters = cacheManager.GetDefaultCounters().ToString();
            }

            // The posted selection is stored; without one, the default counter list is written
            // only when no selection is saved yet, so the key always holds a value after saving
            // custom counters.
            string value = DataContext.GetManagerSettings(key);
            // Example: counters A and B posted with an empty category are stored as two objects,
            // each with category "NCache" and counter A or B.
            if (ncacheCounters != null && ncacheCounters.Count > 0)
            {
                JArray selectedCounters = new JArray();
                foreach (string counter in ncacheCounters)
                {
                    selectedCounters.Add(new JObject
                    {
                        {StatisticsHandler.CategoryKey, string.IsNullOrEmpty(category) ? "NCache" : category},
                        {StatisticsHandler.CounterKey, counter}
                    });
                }
                value = selectedCounters.ToString();
            }
            else if (string.IsNullOrEmpty(value))
            {
                value = defaultCounters;
            }
            // Written on every call, even when the value is the one already stored.
            DataContext.InsertManagerSettings(key, value);

            return new JsonResult(true);
        }

        /// <summary>
        /// Copies only the category and counter fields of each saved item, so other stored fields
        /// are dropped. A null instance list means one row with an empty instance, and "--" also
        /// becomes an empty instance. Rows = counters × instances.
        /// </summary>
        private void AddNewCounters(List<JObject> countersList, List<string> instanceList = null)
        {
            if (instanceList == null)
                instanceList = new List<string> { "" };

            foreach (JObject item in countersList)
            {
                foreach (string instance in instanceList)
                {
                    JObject newItem = new JObject
                    {
                        {StatisticsHandler.CategoryKey, item[StatisticsHandler.CategoryKey]},
                        {StatisticsHandler.CounterKey, item[StatisticsHandler.CounterKey]},
                        {"Instance", instance == "--" ? "" : instance},
                        {StatisticsHandler.ValueKey, 0}
                    };

                    StatisticsCounters.Add(newItem);
                }

            }
        }

        /// <summary>
        /// Same expansion for plain counter names. Each name gets the given category, which is
        /// "NCache" when none is passed.
        /// </summary>
        private void AddNewCounters(List<string> countersList, List<string> instanceList = null, string category = "NCache")
        {
            if (instanceList == null)
                instanceList = new List<string> { "" };

            foreach (string item in countersList)
            {
                foreach (string instance in instanceList)
                {
                    JObject newItem = new JObject
                    {
                        {StatisticsHandler.CategoryKey, category},
                        {StatisticsHandler.CounterKey, item},
                        {"Instance", instance == "--" ? "" : instance},
                        {StatisticsHandler.ValueKey, 0}
                    };

                    StatisticsCounters.Add(newItem);
                }

            }
        }

        /// <summary>
        /// Runs through TaskHelper and asks the node manager for the node's name text. A result
        /// with no space in it is logged as a failed name fetch but still returned. Any exception
        /// returns the IP itself.
        /// </summary>
        public Task<JsonResult> OnGetNodeIpAndName(string nodeIp)
        {
            return TaskHelper.RunTaskAsync(() =>
            {
                try
                {
                    var name = NodeManager.Instance.CreateOrGet(nodeIp, null, 60d).GetNodeIpAndName();

                    if (name.Split(" ").Length == 1)
                    {
                        _logger.LogError(new FailedFetchingNodeNameException(nodeIp).Message);
                    }
                    return new JsonResult(name);
                }
                catch
                {
                    return new JsonResult(nodeIp);
                }
            });
        }

        /// <summary>
        /// Bridges return true without starting anything. For caches, executionTime must convert to
        /// an integer, and the call blocks until the returned task, when there is one, completes.
        /// </summary>
        public ActionResult OnPostStartTestStress(bool isBridge, string configID, string executionTime, bool isClientCache, string clientCacheConfigId, string clientCacheNodeIp)
        {
            try
            {
                if (isBridge)
                    return new JsonResult(true);

                CacheManagerBase cacheManager = null;

                if (isClientCache)
                {
                    ClusterCacheManager serverCache = SessionCacheManager.GetCacheManager(configID) as ClusterCacheManager;

                    if (serverCache?.CacheSettings?.CacheSettings?.ClientCache?.InProc == true)
                        throw new InProcClientCacheStatisticsException(serverCache.CacheSettings.CacheSettings.ClientCache.Name, clientCacheNodeIp);

                    cacheManager = serverCache.GetClientCacheManager(clientCacheConfigId, clientCacheNodeIp);

                    if (cacheManager == null)
                        throw new UnavailableClientNodeException(clientCacheNodeIp);
                }
                else
                {
                    cacheManager = SessionCacheManager.GetCacheManager(configID);
                }

                Task task = cacheManager.StartStressTestAsync(Convert.ToInt32(executionTime), securityModel, System.Threading.CancellationToken.None);
                if (task != null)
                    task.Wait();

                return new JsonResult(true);
            }
            catch (Alachisoft.NCache.Runtime.Exceptions.SecurityException e)
            {
                // Builds the not-authorized message from the "ServerIP" entry in the exception
                // data. It includes the quoted user name when a security model is set, and an
                // empty string when it is not.
                var serverIp = e.Data["ServerIP"].ToString();
                var message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", serverIp });
                _logger.LogError(message);
                return new JsonResult(message);
            }
            catch (Exception e)
            {
                // Any other failure is logged, and the JSON result carries its message and stack
                // trace.
                _logger.LogError(e, string.Format("Exception occurred while start test stress cache against configID {0}", configID));
                return new JsonResult(e.Message + "\n" + e.StackTrace);
            }
        }
    }
}
