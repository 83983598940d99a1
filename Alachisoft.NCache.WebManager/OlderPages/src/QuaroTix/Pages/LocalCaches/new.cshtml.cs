/*
 * Backs the page that creates or edits an in-process local cache. The GET handler sends
 * unauthenticated users to the login page; otherwise it fills display values such as the store
 * name and whether the named cache is running. The ValidateAuth POST handler takes the bound form
 * fields, runs a chain of checks and hands them all to the cluster helper's CreateCache. Every
 * node query, statistics read and create call goes through the one helper built in the
 * constructor. The POST checks run in a fixed order: helper initialisation, eviction size, stored
 * size and count statistics, authentication, edition limits and search-index rules, and each
 * failing check ends the request with a redirect. Results reach the list page through the TempData
 * keys status, last-cache-status, last-cache-name and last-cache-type.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Alachisoft.NCache.Bridge;
using Alachisoft.NCache.Client;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Alachisoft.NCache.WebManager.Middlewares;
using Microsoft.AspNetCore.Authorization;
using Alachisoft.NCache.Management.ServiceControl;
using System.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.SignalR;
using Alachisoft.NCache.WebManager.Labels;
using Alachisoft.NCache.Common;
using System.Xml.Serialization;
using System.IO;
using System.Xml.Schema;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Web.Statistics;
using Alachisoft.NCache.Web.Monitoring;
using Alachisoft.NCache.WebManager.Helpers;

namespace QuaroTix.Pages.LocalCaches
{
    public class NewLocalCacheModel : PageModel
    {
        /// <summary>
        /// Static, so one value is shared by every instance and request in the process; the POST
        /// handler resets it to false and sets it to true only when the helper reports an existing
        /// cache being edited.
        /// </summary>
        public static bool editMode = false;

        public string IsCacheRunning { get; set; }
      
        [BindProperty]
        public string Server { get; set; }
        /// <summary>
        /// Set on GET from the cache query argument when that argument is not empty, and left null
        /// otherwise.
        /// </summary>
        public string EditCacheName { get; set; }
        [BindProperty]
        public string CacheName { get; set; }
        [BindProperty]
        public bool configCertificate { get; set; }
        [BindProperty]
        public string cacheTopologies { get; set; }
        [BindProperty]
        public string cacheType { get; set; }

        [BindProperty]
        public string inMemoryFormat { get; set; }
        [BindProperty]
        public int maxSize { get; set; }
        [BindProperty]
        public string indexType { get; set; }
        [BindProperty]
        public string indexDirectory { get; set; }
        [BindProperty]
        public string clusterName { get; set; }
        [BindProperty]
        public string storeName { get; set; }
        [BindProperty]
        public string encryptionType { get; set; }
        [BindProperty]
        public string encryptionProviderString { get; set; }
        [BindProperty]
        public string encryptionKeyFileContents { get; set; }
        [BindProperty]
        public string encryptionKeyFileName { get; set; }
        [BindProperty]
        public bool compressionEnabled { get; set; }
        [BindProperty]
        public string compressionThreshold { get; set; }
        [BindProperty]
        public string cacheNotification { get; set; }
        [BindProperty]
        public bool evictionEnabled { get; set; }
        [BindProperty]
        public string evictionPolicy { get; set; }
        [BindProperty]
        public string defaultPriority { get; set; }
        [BindProperty]
        public int cacheEvictionPercentage { get; set; }
        [BindProperty]
        public int cacheClenupInterval { get; set; }
        [BindProperty]
        public bool cacheStart { get; set; }
        [BindProperty]
        public bool autostart { get; set; }

        /// <summary>
        /// LoadGetStorageVariables sets it to "inproc", and OnPostValidateAuth passes it to
        /// CreateCache as the location argument.
        /// </summary>
        public string Location { get; set; }

        //LUCENE
        [BindProperty]
        public string FieldListToIndex { get; set; }
        [BindProperty]
        public string FieldListToStore { get; set; }
        [BindProperty]
        public string FieldListToTokenize { get; set; }
        [BindProperty]
        public string AnalyzerTypeName { get; set; }
        [BindProperty]
        public string DefaultFieldName { get; set; }


        public string StoreClassName { get; set; }
        /// <summary>
        /// Helper through which every node query, both statistics reads and the create call of this
        /// page go.
        /// </summary>
        public readonly Helpers.QuaroTix _cacheCluster;
        private readonly IWebHostEnvironment _hostingEnvironment;

        /// <summary>
        /// The values set below are form defaults; on a POST, model binding runs after construction
        /// and overwrites each bound property that the form supplies.
        /// </summary>
        public NewLocalCacheModel(IConfiguration configuration, IAuthorizationService authorizationService, IWebHostEnvironment hostingEnvironment)
        {
            _cacheCluster = new Helpers.QuaroTix(configuration, authorizationService,Server);
            _hostingEnvironment = hostingEnvironment;

            maxSize = 1024;
            indexDirectory = "";
            inMemoryFormat = "Binary";
            encryptionType = "Basic";
            encryptionProviderString = "AES 256";
            compressionEnabled = true;
            // Kept as text with a unit; the POST handler takes the number before the first space,
            // so "32 KB" reaches CreateCache as 32.
            compressionThreshold = "32 KB";
            cacheNotification = "None";
            evictionPolicy = "Priority";
            defaultPriority = "Normal";
            cacheEvictionPercentage = 5;
            cacheClenupInterval = 15;
            cacheStart = true;

            FieldListToIndex = "";
            FieldListToStore = "";
            FieldListToTokenize = "";
        }


        /// <summary>
        /// Stays empty unless a handler sets it; the failure branches of the POST copy it into
        /// TempData status as it is, so an empty status can be sent there.
        /// </summary>
        public string ErrorMssg { get; set; } = "";
        public void OnGet(string server="", string cache="", bool preview=false, string pageType="")
        {
            //Server may be string.Empty
            Server = HttpContext.Request.Query["server"];
            // A null user or an unauthenticated identity is redirected to login, with a
            // URL-encoded return address that brings back the same server query value after
            // sign-in.
            if (HttpContext.User == null || (!HttpContext.User.Identity.IsAuthenticated))
                Response.Redirect(Url.Content("~/Account/Login?ReturnUrl=" + HttpUtility.UrlEncode("/localcaches/new?server="+Server)));
            else {
               LoadGetStorageVariables(server,cache,preview,pageType);
            }
        }

        /// <summary>
        /// Fills the GET display properties; each argument keeps its default when the query omits
        /// it.
        /// </summary>
        private void LoadGetStorageVariables(string server = "", string cache = "", bool preview = false, string pageType = "")
        {
            if (cache != "")
            {
                EditCacheName = cache;
            }
            Location = "inproc";
            // A true preview flag overrides whatever pageType was passed.
            if (preview == true)
            {
                pageType = "PREVIEW";
            }
            // An empty server argument falls back to the helper's local node, which is then used
            // for the running-state query below.
            if (string.IsNullOrEmpty(server))
            {
                server = _cacheCluster.GetLocalNode;
            }
            if (pageType == "PREVIEW")
            {
                // For a preview, the store name is looked up under the cache name in the helper's
                // Stores, and an empty entry falls back to CacheName.
                storeName = !string.IsNullOrEmpty(_cacheCluster.Stores[cache]) ? _cacheCluster.Stores[cache] : "";
                if (string.IsNullOrEmpty(storeName))
                    storeName = CacheName;
            }
            
            // The running state is queried only when a cache name was given; otherwise
            // IsCacheRunning stays null.
            if (!string.IsNullOrEmpty(cache))
            {
                IsCacheRunning = _cacheCluster.IsCacheRunning(server, cache);
            }
        }

        public bool IsLocal()
        {
            return _cacheCluster.IsLocal(_cacheCluster.GetLocalNode);
        }

        public bool HiddenProperty()
        {
            // Returns false only when a debugger is attached and the helper's HiddenProperty is
            // false, and true in every other case.
            return !System.Diagnostics.Debugger.IsAttached || _cacheCluster.HiddenProperty;
        }

        public async Task<IActionResult> OnPostValidateAuth()
        {

            // Read straight from the form rather than bound; the value "deleted" is tested below
            // when a running cache's indexes are handled.
            string index = Request.Form["index-status"];
            // This handler always reads statistics with the NEW page type.
            string pageType = "NEW";
            try
            {
                // When Init returns false, the else branch at the end reports ErrorMssg as the
                // status.
                if (_cacheCluster.Init(Server, CacheName))
                {
                    // The helper gets a localizer only when the registered factory is an
                    // HtmlEncodingLocalizerFactory; otherwise its Localizer is left as it was.
                    if (HttpContext.RequestServices.GetService(typeof(IStringLocalizerFactory)) is HtmlEncodingLocalizerFactory localizerFactory)
                    {
                        _cacheCluster.Localizer = localizerFactory.Create("", "");
                    }
                    if (evictionPolicy != "NotRemovable" && evictionPolicy != "None")
                    {
                        // The formula works out to maxSize / 2 megabytes: maxSize 1024 gives (1024
                        // / 0.1) / 20 = 512, and 512 * 1024 * 1024 = 536870912 bytes. Any maxSize
                        // of 1 or more yields at least 524288, so the redirect below is reached
                        // only for a zero or negative size.
                        double checkIfCacheSizeIsGreaterThanBucketSize = (maxSize / 0.1) / 20;
                        long actualData = Convert.ToInt64(checkIfCacheSizeIsGreaterThanBucketSize * 1024 * 1024);
                        if (actualData < 1024)
                        {
                            TempData["status"] = "Max configured eviction-size will cause overflow. Please increase cache size";
                            return new RedirectToPageResult("/Localcaches/index");
                        }
                    }
                    // The size and count checks run only when statistics collection is enabled and
                    // the store name is not the empty string.
                    if (_cacheCluster.IsCollectingCacheStatisticsEnabled() && storeName != "")
                    {
                        // As the casts here require, entry 0 of the returned dictionary is a
                        // string[,] result set and entry 1 is the statistics object; any other
                        // shape throws and lands in the outer catch.
                        IDictionary sizeStatistics = _cacheCluster.StoreRead(storeName, _cacheCluster.CacheIndex, pageType , out string error);
                        // The checks go on only when the helper reports the first entry as null
                        // for this size result set and error is not empty.
                        if (_cacheCluster.IsFirstEntryResultSetNull((string[,])(sizeStatistics[0]), isSizeStatistics: true) && error != "")
                        {
                            SizeStats sizeStats = (SizeStats)sizeStatistics[1];
                            ulong configuredSize = Convert.ToUInt64(maxSize);
                            // Converts megabytes to bytes, so maxSize 1024 becomes 1073741824.
                            configuredSize *= 1048576;
                            // A zero configured size, or an error value of exactly "ERROR", skips
                            // this comparison.
                            if (sizeStats.LastApproxSize > configuredSize && configuredSize != 0 && error != "ERROR")
                            {
                                TempData["status"] = "CACHE_USED_SIZE_IS_GREATER_THAN_MAX_SIZE";
                                // The assignment inside the parentheses stores Server in
                                // TempData["ServerIP"] and also yields it, so the server name ends
                                // the redirect path.
                                return new RedirectToPageResult("/Localcaches/index/" + (TempData["ServerIP"] = Server));
                            }

                            // Count statistics are read only after the size check has passed, and
                            // from the same store.
                            IDictionary countStatistics = _cacheCluster.StoreRead(storeName, (int)VariableHelper.CountStats,  pageType , out error);
                            if (_cacheCluster.IsFirstEntryResultSetNull((string[,])(countStatistics[0])) && error != "")
                            {
                                CountStats countStats = (CountStats)countStatistics[1];
                                // A zero MaximumCountItems, or an error value of exactly "ERROR",
                                // skips the comparison.
                                if (countStats.Count > _cacheCluster.MaximumCountItems && _cacheCluster.MaximumCountItems != 0 && error != "ERROR")
                                {
                                    TempData["status"] = "CACHE_USED_COUNT_IS_GREATER_THAN_MAX_COUNT";
                                    return new RedirectToPageResult("/Localcaches/index/" + (TempData["ServerIP"] = Server));
                                }
                            }
                            else
                            {
                                // Unlike the size read, a count read that fails its condition ends
                                // the request with its own error status.
                                TempData["status"] = "CACHE_COUNT_STATISTICS_ERROR";
                                return new RedirectToPageResult("/Localcaches/index/" + (TempData["ServerIP"] = Server));
                            }
                        }
                    }

                    // Reset on every POST that gets this far, before the helper's edit state is
                    // read.
                    editMode = false;
                    string res = "";
                    bool isRunning = false;
                    bool deleteIndex = false;
                    // The posted autostart value is replaced by IOHelper.AutoStart before it
                    // reaches CreateCache.
                    autostart = IOHelper.AutoStart;
                    // When authentication fails, control skips this whole block and reaches the
                    // redirect after it, with ErrorMssg as the status.
                    if (_cacheCluster.Authenticate())
                    {
                        try
                        {
                            // A non-empty EditCache means an existing cache is being edited; its
                            // running state then drives the index rules and the dispose on
                            // failure.
                            if (_cacheCluster.EditCache != "")
                            {
                                isRunning = _cacheCluster.IsCacheRunning();
                                editMode = true;
                            }

                            ProductVersion productVersion;

                            // The edition comes from the local product version for a local cache,
                            // or is built from the remote node's runtime version.
                            if (_cacheCluster.IsCacheLocal())
                                productVersion = _cacheCluster.getProductVersion();
                            else
                                productVersion = new ProductVersion(_cacheCluster.NEdition.RuntimeVersion);

                            // Editions below 2 cap a Distributed-Cache topology at a maxSize of
                            // 1024; a larger size sends the user back to the new page with
                            // SIZE_EXCEEDED.
                            if (productVersion.EditionID < 2)
                            {
                                if (cacheTopologies == "Distributed-Cache")
                                {
                                    if (maxSize > 1024)
                                    {
                                        TempData["status"] = "SIZE_EXCEEDED";
                                        return new RedirectToPageResult("/Localcaches/new");
                                    }
                                }
                            }

                            // For editions below 3, a running cache ends the request when indexes
                            // are to be deleted, when index-status is "deleted", when IndexType is
                            // 0, or when IndexType is 1 without the existing disk index. A stopped
                            // cache sets deleteIndex for CreateCache on DeleteIndex or IndexType
                            // 0, and IndexType 1 without the existing disk index redirects to the
                            // edit page.
                            if (productVersion.EditionID < 3)
                            {
                                if (isRunning)
                                {
                                    // Cache is running while user is trying to delete the search indexes
                                    if (_cacheCluster.DeleteIndex)
                                    {
                                        TempData["status"] = "SEARCH INDEXES CANNOT BE DELETED AS CACHE IS RUNNING";
                                        return new RedirectToPageResult("/LocalCaches", new { server = Server });
                                    }
                                    else
                                    {
                                        // User has deleted indexes previously on this server
                                        if (index == "deleted")
                                        {
                                            // User trying to edit on same server by not deleting indexes
                                            TempData["status"] = "CACHE_MODIFIED";
                                            return new RedirectToPageResult("/Localcaches/new/" + CacheName + "?server=" + Server);
                                        }
                                        else
                                        {
                                            if (_cacheCluster.IndexType == 0)
                                            {
                                                TempData["status"] = "CACHE_MODIFIED";
                                                return new RedirectToPageResult("/Localcaches/new/" + CacheName + "?server=" + Server);
                                            }
                                            // The compared text is spelled "exisiting-disk-index"
                                            // and must match the posted indexType exactly.
                                            if (_cacheCluster.IndexType == 1 && indexType != "exisiting-disk-index")
                                            {
                                                TempData["status"] = "CACHE_MODIFIED";
                                                return new RedirectToPageResult("/Localcaches/new/" + CacheName + "?server=" + Server);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Cache is stopped and we are deleting indexes
                                    if (_cacheCluster.DeleteIndex)
                                    {
                                        deleteIndex = true;
                                    }
                                    else
                                    {
                                        // Changing from in-memory to disk, indexes must be discarded.
                                        if (_cacheCluster.IndexType == 0)
                                        {
                                            deleteIndex = true;
                                        }
                                        if (_cacheCluster.IndexType == 1 && indexType != "exisiting-disk-index")
                                        {
                                            deleteIndex = true;
                                            TempData["status"] = "DELETE_INDEXES_TRUE";
                                            return new RedirectToPageResult("/Localcaches/edit/" + CacheName + "?server=" + Server);
                                        }
                                    }
                                }
                            }

                            // CreateCache returns an empty string on success and error text
                            // otherwise. The threshold is parsed from its first word, so "32 KB"
                            // gives 32; a first word that is not a number makes int.Parse throw
                            // into the general catch below.
                            res = _cacheCluster.CreateCache(maxSize, CacheName, indexDirectory, FieldListToIndex, FieldListToStore, FieldListToTokenize, AnalyzerTypeName, DefaultFieldName, deleteIndex, indexType, storeName, autostart, cacheTopologies, inMemoryFormat, Location, clusterName, clusterName, configCertificate, encryptionType, encryptionProviderString, encryptionKeyFileContents, compressionEnabled, int.Parse(compressionThreshold.Trim().Split(' ')[0]), cacheNotification, evictionPolicy, defaultPriority, cacheEvictionPercentage, cacheClenupInterval, cacheStart);

                            if (res != "")
                            {

                                TempData["status"] = res;
                                TempData["last-cache-status"] = "unsuccessful";
                                TempData["last-cache-name"] = CacheName;
                                TempData["last-cache-type"] = cacheType;
                            }
                            else
                            {
                                // A successful create clears the status, so no status text is
                                // carried to the list page.
                                TempData["status"] = null;
                                TempData["last-cache-status"] = "successful";
                                TempData["last-cache-name"] = CacheName;
                                TempData["last-cache-type"] = cacheType;
                            }
                            return new RedirectToPageResult("/localcaches");
                        }
                        catch (OperationFailedException ex)
                        {
                            // Error code 4015 is passed on under its own TempData key,
                            // nodesimread, instead of status.
                            if (ex.ErrorCode == 4015)
                            {
                                TempData["nodesimread"] = ex.Message;
                                return new RedirectToPageResult("/LocalCaches");
                            }


                            // When the helper calls for the pre-migration page for this server,
                            // the user is sent there; ErrorMssg is set only on this instance and
                            // is not put into TempData.
                            if (_cacheCluster.RequestForPreMigrationOperationsPage(Server))
                            {
                                ErrorMssg = ex.Message;
                                return new RedirectToPageResult("/Migration/PreMigrationOperations?server=" + Server);
                            }
                            else
                            {
                                // A failed create disposes the cache only when an edited cache was
                                // found running.
                                if (isRunning)
                                    _cacheCluster.DisposeCache(CacheName, Server);

                                TempData["status"] = ex.Message;
                                TempData["last-cache-status"] = "unsuccessful";
                                TempData["last-cache-name"] = CacheName;
                                TempData["last-cache-type"] = cacheType;
                                return new RedirectToPageResult("/localcaches");
                            }
                        }
                        catch (GeneralFailureException gfex)
                        {
                            // A GeneralFailureException is reported with a fixed connection
                            // message that names the server, and the full exception is logged.
                            ErrorMssg = "Unable to connect with the cache. Please make sure the service on '" + Server + "' is running.";
                            TempData["status"] = ErrorMssg;
                            TempData["last-cache-status"] = "unsuccessful";
                            TempData["last-cache-name"] = CacheName;
                            TempData["last-cache-type"] = cacheType;
                            _cacheCluster.CacheMgmtControl.InternalLoggerManager.LogInfo("Error on page Localcaches/new " + gfex.ToString());
                            return new RedirectToPageResult("/Localcaches");
                        }
                        catch (Exception ex)
                        {
                            // Any other failure, including a bad compression threshold, reports
                            // its message and is logged.
                            TempData["status"] = ex.Message;
                            TempData["last-cache-status"] = "unsuccessful";
                            TempData["last-cache-name"] = CacheName;
                            TempData["last-cache-type"] = cacheType;
                            _cacheCluster.CacheMgmtControl.InternalLoggerManager.LogInfo("Error on page Localcaches/new " + ex.ToString());
                            return new RedirectToPageResult("/Localcaches");
                        }
                    }
                    // Reached when Authenticate returns false.
                    TempData["status"] = ErrorMssg;
                    TempData["last-cache-status"] = "unsuccessful";
                    TempData["last-cache-name"] = CacheName;
                    TempData["last-cache-type"] = cacheType;
                    return new RedirectToPageResult("/Localcaches");
                }
                else
                {
                    TempData["status"] = ErrorMssg;
                    TempData["last-cache-status"] = "unsuccessful";
                    TempData["last-cache-name"] = CacheName;
                    TempData["last-cache-type"] = cacheType;
                    return new RedirectToPageResult("/Localcaches");
                }
            }

             catch (Exception ex)
            {
                // Catches failures outside the inner try, such as those from Init, the localizer
                // lookup or the statistics reads and casts.
                TempData["status"] = ex.Message;
                TempData["last-cache-status"] = "unsuccessful";
                TempData["last-cache-name"] = CacheName;
                TempData["last-cache-type"] = cacheType;
                _cacheCluster.CacheMgmtControl.InternalLoggerManager.LogInfo("Localcaches/new " + ex.ToString());
                return new RedirectToPageResult("/Localcaches");
            }
        }
    }
}
