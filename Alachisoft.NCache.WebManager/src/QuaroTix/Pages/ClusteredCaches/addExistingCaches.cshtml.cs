/*
 * Lets a user add clustered caches that already exist on a server node to the session's list of
 * managed caches. The page's script first calls OnPostCheckNode to verify the node, then
 * OnPostAddExistingCaches to fetch the node's clustered caches into session state, and finally
 * posts the chosen checkboxes to OnPost. The two session keys "ExistingClusteredCaches" and
 * "SelectedClusteredCaches" carry the fetched configs and the name-to-topology map between those
 * requests. The static osPlatform carries the node's host info from the fetch step into OnPost.
 */
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management.ClientConfiguration.Dom;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager;
using Alachisoft.NCache.WebManager.Exceptions;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.WebManager.State;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using QuaroTix;
using Newtonsoft.Json;
using Alachisoft.NCache.Common.Enum;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;

namespace QuaroTix.Pages.ClusteredCaches
{
    public class addExistingCachesModel : AbstractPageModel
    {
        private readonly IStateIdProvider _stateIdProvider;
        private readonly IPersistentStateStore _persistentStateStore;
        private ILogger _logger;
        NodeManager nodeManager = NodeManager.Instance;
        /// <summary>
        /// The ExistingCaches and Caches getters overwrite these fields whenever the session holds
        /// a value; otherwise they return whatever the fields already hold.
        /// </summary>
        Dictionary<string, CacheServerConfig> existingCaches = new Dictionary<string, CacheServerConfig>();
        Dictionary<string, string> caches = new Dictionary<string, string>();
        public addExistingCachesModel(ILogger<addExistingCachesModel> logger, Alachisoft.NCache.WebManager.DependencyInjection.IDependencyInverter inverter) : base(inverter)
        {
            _logger = logger;
        }
        public Dictionary<string, CacheServerConfig> ExistingCaches
        {
            get
            {

                byte[] value;
                // Session values are stored as serialized bytes by OnPostAddExistingCaches, so
                // each read deserializes a fresh copy and changes to it are lost unless written
                // back.
                if (HttpContext.Session.TryGetValue("ExistingClusteredCaches", out value))
                {
                    existingCaches = (Dictionary<string, CacheServerConfig>)Helper.DeSerialize(value);
                }

                return existingCaches;
            }
        }
        public Dictionary<string, string> Caches
        {
            get
            {
                byte[] value;
                if (HttpContext.Session.TryGetValue("SelectedClusteredCaches", out value))
                {
                    caches = (Dictionary<string, string>)Helper.DeSerialize(value);
                }
                return caches;
            }

        }
        /// <summary>
        /// Opening the page discards any cache list left in the session by an earlier visit.
        /// </summary>
        public void OnGet()
        {
            HttpContext.Session.Remove("ExistingClusteredCaches");
            HttpContext.Session.Remove("SelectedClusteredCaches");
        }
        public ActionResult OnPost()
        {

            var sessionCacheManager = SessionCacheManager;

            // Each checked row posts its cache name under "table_records"; if no rows are checked,
            // the count is zero and nothing is added.
            IList<string> checkBoxValues = (IList<string>)Request.Form["table_records"];

            foreach (var existingCache in ExistingCaches)
            {

                for (int i = 0; i < checkBoxValues.Count; i++)
                {

                    // For example, with fetched caches "a" and "b" and only "b" checked, only "b"
                    // gets a cluster cache manager.
                    if (checkBoxValues[i] == existingCache.Key)
                    {
                        var cacheManager = sessionCacheManager.CreateOrGetClusterCacheManager(new Alachisoft.NCache.PremiseProvider.CacheManagerParams() { CacheConfig = existingCache.Value, Logger = _logger });

                        // osPlatform holds the host info of the last node queried by
                        // OnPostAddExistingCaches.
                        cacheManager.OSPlatform = osPlatform;
                        SessionCacheManager.RemoveCacheFromRemovedViewList(cacheManager.ConfigId);
                    }
                }
            }
            // Cleared once used so a later post does not reuse the previous node's platform.
            osPlatform = string.Empty;
            return RedirectToPage("./index");
        }
        /// <summary>
        /// Static, so one value is shared by every instance of this page model in the process, not
        /// kept per session.
        /// </summary>
        static string osPlatform = string.Empty;




        public JsonResult OnPostCheckNode(string ip)
        {
            try
            {
                // When credentials apply, a secure connection using securityModel is set up before
                // the node is fetched.
                if (ShouldUseCredentials(out var userTokenKey, out var credentialKey))
                {
                    nodeManager.CreateSecureConnection(ip, securityModel);
                }
                var node = nodeManager.CreateOrGet(ip);


                // This exception is caught below, so the caller still receives the
                // node-not-available message.
                if (node == null)
                    throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new string[] { ip }));

                // A node with no license is rejected with an explanatory message before
                // authorization is checked.
                if (node.GetServerLicenseInfoAsync().Result.LicenseType == Alachisoft.NCache.Licensing.LicenseManager.LicenseType.NONE)
                {
                    return new JsonResult("The machine '" + ip + "' does not have a valid evaluation or activation information." +
                        "Please register this machine with a FREE evaluation key." +
                        "You can get free evaluation key from https://www.vendor.example/get-trial-key.php");
                }


                if (!node.IsNodeAuthorizedAsync(securityModel).Result)
                {
                    // With no securityModel, the user placeholder in the message is an empty
                    // string.
                    return new JsonResult(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", node.GetNodeIpAndName() }));
                }
            }
            catch (Exception exc)
            {
                _logger.LogError(exc.Message, ip);
                // Every failure in this method, whatever its cause, is reported to the client as
                // node-not-available.
                return new JsonResult(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new string[] { ip }));
            }
            // Success is the JSON string "true", not a boolean, unlike OnPostClearSessionedCaches.
            return new JsonResult("true");
        }


        public JsonResult OnPostAddExistingCaches(string ip)
        {
            CacheNode node = null;
            Dictionary<string, CacheServerConfig> existingCaches;
            try
            {
                node = nodeManager.CreateOrGet(ip);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc.Message);
                return new JsonResult(exc.InnerException.Message);
            }

            if (node == null)
                return new JsonResult(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new string[] { ip }));

            existingCaches = node.GetCachesAsync(Alachisoft.NCache.Common.Enum.CacheTopology.Clustered).Result;
            // Kept in the static field so the later OnPost can assign it to each new cache
            // manager.
            osPlatform = node.GetHostInfo().ToString();
            var selectedCaches = Caches;
            // Existing entries win: if "a" is already selected, a second fetch does not replace
            // its topology, so results from several nodes accumulate.
            foreach (var existingCache in existingCaches)
            {
                if (!(selectedCaches.ContainsKey(existingCache.Key)))
                {
                    selectedCaches.Add(existingCache.Key, existingCache.Value.CacheSettings.CacheTopology.Topology);
                }
            }
            // ExistingClusteredCaches is replaced by this node's caches only, while
            // SelectedClusteredCaches keeps earlier entries.
            HttpContext.Session.Set("ExistingClusteredCaches", Helper.Serialize(existingCaches));
            HttpContext.Session.Set("SelectedClusteredCaches", Helper.Serialize(selectedCaches));

            // Caches re-reads the map just written to the session, so this counts all accumulated
            // caches.
            if (Caches.Count < 1)
            {
                return new JsonResult("No clustered caches found on the given node");
            }

            return new JsonResult(Caches);
        }
        /// <summary>
        /// Resets the same state as OnGet, plus the static platform value, without reloading the
        /// page.
        /// </summary>
        public JsonResult OnPostClearSessionedCaches()
        {
            HttpContext.Session.Remove("ExistingClusteredCaches");
            HttpContext.Session.Remove("SelectedClusteredCaches");
            osPlatform = string.Empty;
            return new JsonResult(true);
        }
    }
}
