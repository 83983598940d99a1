/*
 * Razor Pages handler for adding a clustered cache from a chosen server node as a target cache of
 * a bridge. The GET handler records the bridge configuration id, the redirect path and the bridge
 * environment name, and clears any earlier cache selection from session. AJAX handlers check that
 * a node is reachable and authorized, load the node's Replicated, Partitioned and PartitionReplica
 * caches into session, and validate a chosen cache and its full name. The final post reads those
 * session entries back, adds the selected cache to the bridge, chains a configuration sync for
 * that cache, and redirects to the page saved on GET.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using CacheTopology = Alachisoft.NCache.Common.Enum.CacheTopology;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Common.Enum;

namespace QuaroTix.Pages.Bridges
{
    public class addclusteredcacheModel : Alachisoft.NCache.WebManager.Pages.AbstractPageModel
    {
        private readonly CancellationToken cancellationToken;

        private ILogger _logger;

        const string KeyReferrerPage = "Page.Settings.ReferrerPage";

        private NodeManager nodeManager = NodeManager.Instance;

        private Dictionary<string, CacheServerConfig> existingCaches = new Dictionary<string, CacheServerConfig>();

        private Dictionary<string, string> caches = new Dictionary<string, string>();
        public addclusteredcacheModel(ILogger<addclusteredcacheModel> logger, Alachisoft.NCache.WebManager.DependencyInjection.IDependencyInverter inverter) : base(inverter)
        {
            _logger = logger;
        }
        public string ReferrerAddress { get; private set; }
        public string Name { get; set; }

        [BindProperty]
        public string BridgeConfigId { get; set; }

        [BindProperty]
        public string Environment { get; set; }
        [BindProperty]
        public string SelectedCache { get; set; }
        private string redirectRequest { get; set; }
        public string EnvironmentName { get; set; }
        /// <summary>
        /// Reads the cache configurations stored by OnPostAddExistingCaches back from session on
        /// every access, so a later post sees what an earlier request loaded; with no session entry
        /// it returns the field's current contents.
        /// </summary>
        public Dictionary<string, CacheServerConfig> ExistingCaches
        {
            get
            {
                byte[] jObject;
                if (HttpContext.Session.TryGetValue("ExistingClusteredCaches", out jObject))
                {
                    existingCaches = (Dictionary<string, CacheServerConfig>)Helper.DeSerialize(jObject);
                }
                return existingCaches;
            }
        }
        /// <summary>
        /// Same session pattern for the selection map of cache name to topology name kept under
        /// "SelectedClusteredCaches".
        /// </summary>
        public Dictionary<string, string> Caches
        {
            get
            {
                byte[] jObject;
                if (HttpContext.Session.TryGetValue("SelectedClusteredCaches", out jObject))
                {
                    caches = (Dictionary<string, string>)Helper.DeSerialize(jObject);
                }
                return caches;
            }
        }

        public void OnGet(string configId, string bridgename)
        {
            // The redirect target comes only from the GET query string and is kept in session
            // because OnPost runs in a later request, which reads it back and removes it.
            redirectRequest = Request.Query["redirect"];
            HttpContext.Session.Set(Alachisoft.NCache.PremiseProvider.Utility.Constants.RedirectRequest, Helper.Serialize(redirectRequest));
            this.BridgeConfigId = configId;
            var bridgeManager = SessionBridgeManager.GetBridgeManager(configId);
            EnvironmentName = bridgeManager.GetBrideCacheEnvironmentName();
            this.Name = bridgename;
            // Clearing both keys makes each fresh visit start with no node caches loaded and
            // nothing selected.
            HttpContext.Session.Remove("ExistingClusteredCaches");
            HttpContext.Session.Remove("SelectedClusteredCaches");
        }

        public JsonResult OnPostCheckNode(string ip)
        {
            try
            {
                var node = nodeManager.CreateOrGet(ip, default, 60);

                // Blocks on the async authorization check; an unauthorized node returns error
                // 10012 filled with the current user name (empty when there is no security model)
                // and the node's IP and name.
                if(!node.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result)
                {
                    return new JsonResult(Alachisoft.NCache.PremiseProvider.ErrorHandling.ErrorMessages.GetErrorMessage(10012, new string[] { securityModel == null ? "" : securityModel.UserName, node.GetNodeIpAndName() }));
                }
            }
            
            catch(Exception ex)
            {
                // Any failure, including while connecting to the node, is logged and reported to
                // the client as error 10014 for the given IP rather than thrown.
                _logger.LogError(ex.Message, ip);
                return new JsonResult(Alachisoft.NCache.PremiseProvider.ErrorHandling.ErrorMessages.GetErrorMessage(10014, new string[] { ip }));
            }
            // On success the client receives the string "true", not a boolean.
            return new JsonResult("true");
        }
        public JsonResult OnPostAddExistingCaches(string ip)
        {
            CacheNode node = null;
            try
            {
                node = nodeManager.CreateOrGet(ip, default, 60);
            }
            catch(Exception ex)
            {
                _logger.LogError(ex.Message);
                return new JsonResult(ex.Message);
            }
            Dictionary<string, CacheServerConfig> existingCaches;
           
             // Only clustered topologies are requested, the three flags combined into one mask.
             existingCaches = node.GetCachesAsync(CacheTopology.Replicated | CacheTopology.Partitioned | CacheTopology.PartitionReplica, cancellationToken).Result;

            // Merges into the selection already in session: a cache name seen before keeps its
            // stored topology and new names are added, so caches from several nodes accumulate.
            var selectedCaches = Caches;
            foreach (KeyValuePair<string, CacheServerConfig> entry in existingCaches)
            {
                if (!selectedCaches.ContainsKey(entry.Key))
                {
                    selectedCaches.Add(entry.Key, entry.Value.CacheSettings.CacheTopology.Topology);
                }
            }
            // ExistingClusteredCaches is overwritten with this node's caches only, while
            // SelectedClusteredCaches keeps the merged set.
            HttpContext.Session.Set("ExistingClusteredCaches", Helper.Serialize(existingCaches));
            HttpContext.Session.Set("SelectedClusteredCaches", Helper.Serialize(selectedCaches));
            // Caches re-reads the session value just written, so both the count and the returned
            // map reflect the merged selection.
            if (Caches.Count < 1)
            {
                return new JsonResult("No Cache Exists on Given Node");
            }
            return new JsonResult(Caches);
        }
        public void OnPostClearSessionedCaches()
        {
            HttpContext.Session.Remove("ExistingClusteredCaches");
            HttpContext.Session.Remove("SelectedClusteredCaches");
        }
        public JsonResult OnPostCheckCache(string cachename)
        {
            var sessionCacheManager = SessionCacheManager;

            // Looks the name up among the caches loaded from the last node; a name not found there
            // yields a null result.
            foreach (KeyValuePair<string, CacheServerConfig> kp in ExistingCaches)
            {
                if (cachename == kp.Key)
                {
                    var nodes = kp.Value.CacheDeployment.Servers.ServerNodeList;

                    var cacheManager = sessionCacheManager.CreateOrGetClusterCacheManager(new() {CacheConfig= kp.Value, Logger= _logger }, true);

                    // The check runs against the cache's server node list and, when already
                    // connected, reports the bridge name through the out parameter.
                    var isConnected = cacheManager.IsConnectedToBridge(nodes, out string bridgeName, cancellationToken);


                    if (isConnected)
                        return new JsonResult("'" + cachename + "' cache is already connected to bridge '" + bridgeName + "' as source cache.");
                    else
                        return new JsonResult(true);
                }
            }


            return null;
        }

        public JsonResult OnPostCheckCacheFullName(string cacheFullName, string configId)
        {
            var bridgeManager = SessionBridgeManager.GetBridgeManager(configId);

            bool unique = true;

            // Takes everything after the first dot, so "demo.env2" gives "env2"; the full name is
            // expected to contain a dot.
            var cacheName = cacheFullName.Split(new char[] { '.' }, 2)[1];

            // The result is false when any existing target's environment matches that part
            // ignoring case, and true otherwise.
            foreach (var target in bridgeManager.BridgeSettings.TargetCacheConfigList)
            {
                if (target.Environment.Equals(cacheName, StringComparison.InvariantCultureIgnoreCase))
                {
                    unique = false;
                    break;
                }
            }
            return new JsonResult(unique);

        }

        public ActionResult OnPost()
        {

            if (HttpContext.Session.TryGetValue(Constants.RedirectRequest, out var requestPath))
            {
                redirectRequest = (string)Helper.DeSerialize(requestPath);
            }

            // Removed right after reading so the saved path applies to a single submission.
            HttpContext.Session.Remove(Constants.RedirectRequest);



            BridgeManager bridgeManager = SessionBridgeManager.GetBridgeManager(this.BridgeConfigId);
            var cachetype = Request.Form["cachetype"].ToString();

            var sessionCacheManager = SessionCacheManager;

            foreach (var entry in ExistingCaches)
            {
                // Only the entry whose key equals the bound SelectedCache is processed, and the
                // loop stops after it.
                if (this.SelectedCache == entry.Key)
                {
                    var cacheConfig = entry.Value;
                    var cacheManager = sessionCacheManager.CreateOrGetClusterCacheManager(new() {CacheConfig=cacheConfig, Logger= _logger }, true);

                    // The target id joins cache name and environment with a dot, e.g. "demo" and
                    // "env2" become "demo.env2", the form OnPostCheckCacheFullName splits.
                    var targetConfig = new Alachisoft.NCache.Bridging.Configuration.TargetCacheCofiguration()
                    {
                        IsConnected = true,
                        CacheID = this.SelectedCache + "." + this.Environment,
                        Status = cachetype
                    };

                    var serverList = new List<Alachisoft.NCache.Cache.Config.Dom.BridgeServerInfo>();

                    // Servers get priorities in list order: the first node 0, the next 1, and so
                    // on.
                    for (int i = 0; i < cacheConfig.CacheDeployment.Servers.NodesList.Count; i++)
                    {
                        serverList.Add(new Alachisoft.NCache.Cache.Config.Dom.BridgeServerInfo
                        {
                            ServerName = cacheConfig.CacheDeployment.Servers.ServerNodeList[i].IP,
                            Priority = i
                        });

                    }
                    targetConfig.Servers = serverList.ToArray();



                    // Configuration synchronization is chained to run after the bridge add task
                    // completes; the page redirects without waiting for either.
                    bridgeManager.AddBridgeCacheAsync(targetConfig, entry.Value, cancellationToken).
                    ContinueWith((antecedent) => {

                        return cacheManager.SynchronizeConfiguration(securityModel, cancellationToken, Alachisoft.NCache.PremiseProvider.Utility.ConfigurationVersionOption.Bridge);
                            
                    });
                    break;
                }
            }

            //Redirect to bridge config page.
            return RedirectToPage(redirectRequest, new { ConfiigId = BridgeConfigId });
       }
    }
}
