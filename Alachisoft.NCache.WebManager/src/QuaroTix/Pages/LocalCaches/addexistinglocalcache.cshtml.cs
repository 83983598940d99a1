/*
 * Razor page model that lets a user add local caches that already exist on a server node to the
 * current session's view. The page state is held in two session entries, "ExistingLocalCaches"
 * (cache name to configuration) and "SelectedLocalCaches" (cache name to topology), both
 * serialized with Helper. OnGet and OnPostClearSessionedCaches empty them, OnPostCheckNode
 * validates a node's license and authorization, and OnPostAddExistingCaches fills them from the
 * node. OnPost then registers each cache whose name was posted back.
 */
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.Pages;

using Alachisoft.NCache.WebManager.State.Management;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Alachisoft.NCache.Common.Enum;

namespace QuaroTix.Pages.LocalCaches
{
    public class addexistinglocalcacheModel : AbstractPageModel
    {
        private ILogger _logger;
        /// <summary>
        /// Shared NodeManager singleton through which secure connections and node objects are
        /// obtained.
        /// </summary>
        private NodeManager nodeManager = NodeManager.Instance;
        /// <summary>
        /// Empty fallbacks returned by the properties below when the session has no entry.
        /// </summary>
        private Dictionary<string, CacheServerConfig> existingCaches = new Dictionary<string, CacheServerConfig>();
        Dictionary<string, string> caches = new Dictionary<string, string>();


        public addexistinglocalcacheModel(ILogger<addexistinglocalcacheModel> logger, IDependencyInverter inverter) : base(inverter)
        {
            _logger = logger;
        }

        public Dictionary<string, CacheServerConfig> ExistingCaches
        {
            get
            {
                // Each read deserializes a fresh copy from the session, so edits to the returned
                // dictionary persist only if written back with Session.Set.
                if (HttpContext.Session.TryGetValue("ExistingLocalCaches", out var bytes))
                {
                    this.existingCaches = (Dictionary<string, CacheServerConfig>)Alachisoft.NCache.PremiseProvider.Utility.Helper.DeSerialize(bytes);
                }
                return this.existingCaches;

            }

        }
        public Dictionary<string, string> Caches
        {
            get
            {
                if (HttpContext.Session.TryGetValue("SelectedLocalCaches", out var bytes))
                {
                    this.caches = (Dictionary<string, string>)Alachisoft.NCache.PremiseProvider.Utility.Helper.DeSerialize(bytes);
                }
                return this.caches;

            }

        }
        /// <summary>
        /// Bound from the posted form and passed in OnPost as the node for every local cache
        /// manager created.
        /// </summary>
        [BindProperty]
        public string ServerNode { get; set; }

        public void OnGet()
        {
            // Clearing both keys on a fresh visit keeps caches from an earlier lookup out of the
            // list.
            HttpContext.Session.Remove("ExistingLocalCaches");
            HttpContext.Session.Remove("SelectedLocalCaches");
        }

        public ActionResult OnPost()
        {
            // The form values are read as a list, so a missing field yields zero records and
            // nothing is added.
            IList<string> tableRecords = (IList<string>)Request.Form["table_records"];

            var sessionCacheManager = this.SessionCacheManager;

            // Only caches stored by the last lookup can be registered. Any posted name without a
            // stored configuration is ignored.
            foreach (KeyValuePair<string, CacheServerConfig> existingCache in this.ExistingCaches)
            {
                for (int index = 0; index < tableRecords.Count; index++)
                {
                    if (tableRecords[index] == existingCache.Key)
                    {
                        var cacheMangerParams = new CacheManagerParams() { CacheConfig = existingCache.Value };
                        var localCacheManager = sessionCacheManager.CreateOrGetLocalCacheManager(ServerNode, cacheMangerParams);
                        // The manager's ConfigId takes this cache off the session's removed-view
                        // list.
                        SessionCacheManager.RemoveCacheFromRemovedViewList(localCacheManager.ConfigId);
                    }
                }
            }



            return RedirectToPage("./index");
        }

        /// <summary>
        /// Returns the string "true" when the node passes, otherwise an error message, so the
        /// client tells success from failure by that value. Async calls are blocked on with
        /// .Result.
        /// </summary>
        public JsonResult OnPostCheckNode(string ip)
        {
            try
            {
                nodeManager.CreateSecureConnection(ip, securityModel);

                var node = nodeManager.CreateOrGet(ip);
                var licenseInfo = node.GetServerLicenseInfoAsync().Result;

                if (licenseInfo.LicenseType == LicenseManager.LicenseType.EVAL)
                {
                    string msg = $"The machine '{ip}' does not have a valid evaluation or activation information.Please register this machine with a FREE evaluation key.You can get free evaluation key from https://trial.vendor.example/get-trial-key.php";
                    return new JsonResult(msg);
                }


                if (!node.IsNodeAuthorizedAsync(securityModel).Result)
                {
                    // With no security model, the user part of message 10012 is empty.
                    string msg = ErrorMessages.GetErrorMessage(
                        10012,
                        securityModel == null ? "" : "'" + securityModel.UserName + "'",
                        node.GetNodeIpAndName());

                    return new JsonResult(msg);
                }

            }
            catch (System.Exception ex)
            {
                // Any failure during connection, license lookup or authorization is logged and
                // reported as message 10014 for the given ip.
                _logger.LogError(ex.Message, ip);
                string msg = ErrorMessages.GetErrorMessage(
                       10014,
                       ip);
                return new JsonResult(msg);
            }



            return new JsonResult("true");
        }
        public JsonResult OnPostAddExistingCaches(string ip)
        {
            Dictionary<string, CacheServerConfig> existingCaches = new Dictionary<string, CacheServerConfig>();
            // This method has no try/catch, so a connection or lookup failure propagates instead
            // of becoming a JSON message.
            nodeManager.CreateSecureConnection(ip, securityModel);
            var node = nodeManager.CreateOrGet(ip);
            if (!node.IsNodeAuthorizedAsync(securityModel).Result)
            {
                string msg = ErrorMessages.GetErrorMessage(
                    10012,
                    securityModel == null ? "" : "'" + securityModel.UserName + "'",
                    node.GetNodeIpAndName());

                return new JsonResult(msg);
            }
            existingCaches = node.GetCachesAsync().Result;
            var selectedCaches = this.Caches;
            // Names already selected keep their entry, so selections build up across nodes: a
            // session holding {A} plus a node returning A and B gives {A, B}.
            foreach (var c in existingCaches)
            {
                if (!selectedCaches.ContainsKey(c.Key))
                {
                    selectedCaches.Add(c.Key, c.Value.CacheSettings.CacheTopology.Topology);
                }
            }

            // The existing-cache map is replaced with this node's caches alone, unlike the merged
            // selection written next.
            HttpContext.Session.Set("ExistingLocalCaches", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(existingCaches));
            HttpContext.Session.Set("SelectedLocalCaches", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(selectedCaches));

            // Checked after the merge, so the message appears only when neither the session nor
            // the node had any cache.
            if (selectedCaches.Count < 1) return new JsonResult("No local caches found on the given node");
            else return new JsonResult(selectedCaches);
        }
        public void OnPostClearSessionedCaches()
        {
            HttpContext.Session.Remove("ExistingLocalCaches");
            HttpContext.Session.Remove("SelectedLocalCaches");
        }
    }
}
