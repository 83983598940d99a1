/*
 * Creates a client cache attached to a clustered cache through a Razor page. OnGet records the
 * cluster config id, whether the cluster is running, and a suggested client-cache name.
 * OnPostAsync first fills the bound ClientCache with fixed client-cache settings through
 * SetConfigValues. It then checks that the cluster configuration is synchronized and asks the
 * ClusterCacheManager to create the cache, redirecting to SyncConfig instead when the check fails.
 * Other POST handlers check a proposed name and extract type trees from uploaded assemblies,
 * merging JSON type metadata into session-held type info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.Management;
using Microsoft.AspNetCore.Mvc;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Utility;
using Microsoft.Extensions.Logging;
using Alachisoft.NCache.Config.Dom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.Pages;
using CacheServerConfig = Alachisoft.NCache.Config.NewDom.CacheServerConfig;
using CacheTopology = Alachisoft.NCache.Config.NewDom.CacheTopology;

namespace QuaroTix.Pages.ClusteredCaches
{
    public class NewClientCacheModel : AbstractPageModel
    {
        private CancellationToken cancellationToken;
        /// <summary>
        /// One helper per page instance; ExtractFiles fills its JsonTypes, which
        /// AddJsonTypeInCacheSession reads afterwards, so the two must run in that order.
        /// </summary>
        private readonly TreeHelper _treeHelper;
        private ILogger _logger;
        /// <summary>
        /// Value of the clientcachetype form field that turns on reference-dataset handling and
        /// forces eviction on.
        /// </summary>
        private const string fullDataClientCache = "full-data";
        
        /// <summary>
        /// Passed unchanged to CreateClientCacheAsync; no form field overrides it.
        /// </summary>
        private const int DefaultResyncPoint = 20;
        

        [BindProperty]
        public CacheServerConfig ClientCache { get; set; }

        [BindProperty]
        public string ClusterConfigId { get; set; }

        [BindProperty]
        public bool IsCacheRunning { get; set; }

        [BindProperty]
        public string ListOfRefDataset { get; set; }

        /// <summary>
        /// Any value containing "inproc" makes the client cache in-process and switches its format
        /// to Object.
        /// </summary>
        [BindProperty]
        public string IsolationCC { get; set; }

        public NewClientCacheModel(ILogger<NewClientCacheModel> logger, IDependencyInverter inverter) : base(inverter)
        {
            _treeHelper = new TreeHelper();
            _logger = logger;
        }


        public string DerivedClientCacheName { get; set; }

        public void OnGet(string configId)
        {
            ClusterConfigId = configId;
            var cacheManager = SessionCacheManager.GetCacheManager(ClusterConfigId) as ClusterCacheManager;
            // The server status is fetched first, and GetNodeStatus reduces it to the single
            // running flag the page shows.
            IsCacheRunning = cacheManager.GetNodeStatus(cacheManager.GetServerStatus(true));
            DerivedClientCacheName = ClientCacheNaming.Derive(cacheManager.CacheName);
        }

        public async Task<ActionResult> OnPostAsync()
        {
            // Returns false when no name was bound; then nothing is created, but the redirect at
            // the end still runs.
            if (SetConfigValues())
            {
                string cacheType = Request.Form["clientcachetype"].ToString();
                var cacheManager = SessionCacheManager.GetCacheManager(ClusterConfigId) as ClusterCacheManager;
                // Must follow SetConfigValues, because that replaces ClientCacheSettings with a
                // new instance and would discard a value set earlier.
                ClientCache.CacheSettings.ClientCacheSettings.ServerCache = cacheManager.CacheName;
                ValidationInfo result = cacheManager.ValidateConfigSynchronization(cancellationToken);
                // Any code other than Success sends the user to the sync page, and no cache is
                // created.
                if (result.validationCode != (int)ValidationCodes.Success)
                {
                    return RedirectToPage("../SyncConfig",
                        new
                        {
                            resultCode = result.validationCode.ToString(),
                            configId = ClusterConfigId,
                            cacheName = cacheManager.CacheName
                        });
                }
                // These defaults apply to every non-full-data cache: no datasets, SQL queries off,
                // and L2 fallback on a miss disabled.
                string[] refDatasetList = null;
                bool isSQLQueryAllowed = false;
                bool disableL2FallbackOnMiss = true;
                int asyncResyncPoint = DefaultResyncPoint;


                // Full-data with an empty ListOfRefDataset keeps the defaults above, so the two
                // SQL and fallback form flags are read only when datasets are given.
                if (cacheType.Equals(fullDataClientCache, StringComparison.CurrentCultureIgnoreCase) && !string.IsNullOrEmpty(ListOfRefDataset))
                {                  
                    // ListOfRefDataset arrives as a JSON string array, e.g. ["A","B"] becomes a
                    // two-element array.
                    refDatasetList = JsonConvert.DeserializeObject<string[]>(ListOfRefDataset);
                    isSQLQueryAllowed = IsSqlQueryAllowedOnClientCache();
                    disableL2FallbackOnMiss = IsDisableL2FallbackOnMiss();
                }

                await cacheManager.CreateClientCacheAsync(ClientCache, securityModel, refDatasetList, isSQLQueryAllowed, asyncResyncPoint, disableL2FallbackOnMiss, cancellationToken);
            }

            // ConfigID is the GUID assigned in SetConfigValues on this request.
            return RedirectToPage("./details", new { configId = ClusterConfigId, cacheId = ClientCache.ConfigID });
        }


        /// <summary>
        /// Only the exact lowercase text "true" counts; "True", "on" or a missing field yield
        /// false.
        /// </summary>
        private bool IsSqlQueryAllowedOnClientCache()
        {
            var value = Request.Form["isSqlQueryAllowedOnClientCache"].ToString();
            return value == "true";
        }

        private bool IsDisableL2FallbackOnMiss()
        {
            var value = Request.Form["disableL2FallbackOnMiss"].ToString();
            return value == "true";
        }
        

        /// <summary>
        /// Replies with the JSON string "true" when no client cache with that name exists,
        /// otherwise with the exception message, so the caller tells the cases apart by value.
        /// </summary>
        public JsonResult OnPostCheckClientCacheName(string cacheName, string configId)
        {
            var cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            try
            {
                cacheManager.VerifyNoClientCacheExists(cacheName, cancellationToken);
            }
            catch (Exception e)
            {
                return new JsonResult(e.Message);
            }
            return new JsonResult("true");
        }

        public bool SetConfigValues()
        {
            // Covers both a missing ClientCache and an empty name.
            if (string.IsNullOrEmpty(ClientCache?.Name))
            {
                return false;
            }
            
            string cacheType = Request.Form["clientcachetype"].ToString();
            bool extractRefData = cacheType.Equals(fullDataClientCache, StringComparison.CurrentCultureIgnoreCase);       
            // A new GUID on every post, so each submission creates a distinct configuration.
            ClientCache.ConfigID = Guid.NewGuid().ToString();
            // Replacing these sections discards any posted values for them. EvictionPolicy and
            // Storage below keep posted values when present.
            ClientCache.CacheSettings.CacheTopology = new CacheTopology();
            ClientCache.CacheSettings.CacheTopology.Topology =  "client-cache";
            ClientCache.CacheSettings.ClientCacheFormat = "Serialized";
            ClientCache.CacheSettings.AutoLoadBalancing = new AutoLoadBalancing();
            ClientCache.CacheSettings.ClientCacheSettings = new ClientCacheSettings();
            ClientCache.CacheSettings.SynchronizationStrategy = new SynchronizationStrategy();
            ClientCache.CacheSettings.PerfCounters = new PerfCounters();
            ClientCache.CacheSettings.SQLDependencyConfig = new SQLDependencyConfig();

            ClientCache.CacheSettings.PerfCounters.Enabled = true;
            ClientCache.CacheSettings.SQLDependencyConfig.UseDefault = true;
            ClientCache.CacheSettings.AutoStart = false;
            if (ClientCache.CacheSettings.EvictionPolicy == null)
            {
                ClientCache.CacheSettings.EvictionPolicy = new EvictionPolicy();
            }
            if (extractRefData )
            {
                // Full-data caches always get eviction enabled, whatever the form sent.
                ClientCache.CacheSettings.EvictionPolicy.Enabled = true;
            }
            if (IsolationCC != null && IsolationCC.Contains("inproc"))
            {
                ClientCache.CacheSettings.InProc = true;
                ClientCache.CacheSettings.ClientCacheFormat = "Object";
            }
            else
            {
                ClientCache.CacheSettings.InProc = false;
            }
            ClientCache.CacheSettings.ClientCacheSettings.Type = cacheType;
            if (ClientCache.CacheSettings.Storage == null)
            {
                ClientCache.CacheSettings.Storage = new Storage();
                // The 1024 size applies only when no storage section was posted; a posted size is
                // kept, but the type is forced to heap either way.
                ClientCache.CacheSettings.Storage.Size = 1024;
            }
            ClientCache.CacheSettings.Storage.Type = "heap";
            ClientCache.Store = "distributed-cache";
            return true;
        }

        /// <summary>
        /// Caps the request body at 100,000,000 bytes.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostRefDatasetExtractAssembly(List<Microsoft.AspNetCore.Http.IFormFile> files, string configid)
        {
            try
            {
                // Both arguments being null is treated as the upload limit having been exceeded.
                if (files == null && configid == null)
                {
                    _logger.LogError("Error during extract assembly information files uploading limit reached. Max limit to  upload files is 100 MB ");
                    return new JsonResult("Error during extract assembly. See log files for details ");
                }

                // Session entries are cleared before extraction, so the type info built below
                // starts from this upload.
                Helper.ClearSessionEntries();
                List<TreeObject> treeObjects = this._treeHelper.ExtractFiles(files, "", true, false);
                AddJsonTypeInCacheSession();
                // The tree list is serialized and reparsed into a JArray so it is returned as a
                // plain JSON array.
                return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(treeObjects)));
            }
            catch (Exception e)
            {
                return new JsonResult(e.Message);
            }
        }

        /// <summary>
        /// Existing keys in the session dictionary are kept and only new type names are added; with
        /// no entry yet, the helper's whole dictionary is stored.
        /// </summary>
        private void AddJsonTypeInCacheSession()
        {
            if (Helper.ContainTypeInfo(Constants.JsonType))
            {
                Dictionary<string, List<JsonAttribute>> jsonType = Helper.GetCacheObject<Dictionary<string, List<JsonAttribute>>>(Constants.JsonType);
                foreach (KeyValuePair<string, List<JsonAttribute>> kvp in _treeHelper.JsonTypes)
                {
                    if (!jsonType.ContainsKey(kvp.Key))
                    {
                        jsonType.Add(kvp.Key, kvp.Value);
                    }
                }

            }
            else
            {
                Helper.AddCacheObject(Constants.JsonType, _treeHelper.JsonTypes);
            }

        }
    }
}
