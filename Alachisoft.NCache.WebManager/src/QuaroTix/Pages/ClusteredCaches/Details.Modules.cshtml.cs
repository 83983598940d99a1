/*
 * Serves the AJAX post handlers and module configuration of a clustered cache's details page. Most
 * handlers look up a cluster cache manager from the session by config id, run one operation on it,
 * and return a JsonResult. Caching modules are staged in the HTTP session under "CachingModules"
 * as a serialized dictionary of ModuleInfo keyed by module name. OnPostAddModule and
 * OnPostRemoveModule edit that dictionary, and ConfigureModules later merges it with the posted
 * form values into CacheConfig. Persistence provider settings are read from CacheConfig by
 * GetProviderSettingsFromConfig and written back by SetProviderSettingsInConfig, which fills
 * DataPersistence directly.
 */
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.WebManager.Exceptions;
using Alachisoft.NCache.WebManager.Pages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net.NetworkInformation;
using Alachisoft.NCache.Config.Dom;
using Newtonsoft.Json.Linq;
using Alachisoft.NCache.Config.NewDom.Persistence;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Microsoft.Extensions.Logging;
using Module = Alachisoft.NCache.Config.Dom.Module;
using Modules = Alachisoft.NCache.Config.Dom.Modules;
using Parameter = Alachisoft.NCache.Config.Dom.Parameter;

namespace QuaroTix.Pages.ClusteredCaches
{
    public partial class DetailsModel : AbstractPageModel
    {

        #region Fields
        private void InitializeProviderObjects()
        {
            // Every known provider key is given an empty value, so later indexer reads on these
            // keys find an entry instead of throwing KeyNotFoundException.
            ProviderParameters = new Dictionary<string, string>();
            ProviderParameters.Add("Path", string.Empty);
            ProviderParameters.Add("DataSource", string.Empty);
            ProviderParameters.Add("EndPointUri", string.Empty);
            ProviderParameters.Add("PrimaryKey", string.Empty);
            ProviderParameters.Add("Hosts", string.Empty);
            ProviderParameters.Add("AuthenticationSource", string.Empty);
            ProviderParameters.Add("ReplicaSet", string.Empty);
            ProviderParameters.Add("UserName", string.Empty);
            ProviderParameters.Add("Password", string.Empty);
        }

        private void GetProviderSettingsFromConfig()
        {
            InitializeProviderObjects();
            DataPersistence = CacheConfig.CacheSettings.DataPersistence;
            // The stored connection string is Base64 text of encrypted bytes, so it is
            // Base64-decoded first and then decrypted.
            var connectionString = Alachisoft.NCache.Common.EncryptionUtil.Decrypt(Convert.FromBase64String(DataPersistence.PersistanceProviderSetting.ConnectionString));
            // The decrypted string is positional: its ';'-separated parts are path, user name and
            // password in that order. Parts past the third are ignored and missing ones stay
            // empty, so "a;b" gives Path "a", UserName "b" and an empty Password.
            var parameterList = connectionString.Split(';');
            ProviderParameters["Path"] = parameterList.Length >= 1 ? parameterList[0] : string.Empty;
            ProviderParameters["UserName"] = parameterList.Length >= 2 ? parameterList[1] : string.Empty;
            ProviderParameters["Password"] = parameterList.Length >= 3 ? parameterList[2] : string.Empty;

            // ProviderConnectionString is the display copy; it starts as the full decrypted string
            // and has the password masked below.
            ProviderConnectionString = connectionString;
            if (!string.IsNullOrWhiteSpace(ProviderParameters["Password"]))
            {
                // get password string
                var pass = ProviderParameters["Password"];

                // create a mask equal to the length of the password
                var mask = string.Empty;
                // One '*' is added per password character, so a password "abc" becomes "***".
                foreach (var c in pass) mask += "*";

                // Replace substitutes every occurrence of the password text anywhere in the
                // string, not only the third segment.
                ProviderConnectionString = ProviderConnectionString.Replace(pass, mask);
            }
        }

        private void SetProviderSettingsInConfig(Alachisoft.NCache.Config.NewDom.CacheServerConfig config)
        {
            // Settings parked in the helper cache under the unique provider name take precedence
            // over the ones in the passed config.
            var parkedSettings = Helper.GetCacheObject<PersistanceProviderSettings>(Helper.GetUniqueProviderName(ProviderSettingsKey));

            if (parkedSettings != null)
            {
                DataPersistence.PersistanceProviderSetting = parkedSettings;
                // The parked entry is overwritten with null after use, so a later call falls back
                // to the config settings.
                Helper.AddCacheObject(Helper.GetUniqueProviderName(ProviderSettingsKey), null);
            }
            else
                DataPersistence.PersistanceProviderSetting = config.CacheSettings.DataPersistence.PersistanceProviderSetting;

            // The store name always comes from the passed config, whichever source supplied the
            // provider settings.
            DataPersistence.StoreName = config.CacheSettings.DataPersistence.StoreName;
            // DataPersistence must already be assigned before this method runs, because its
            // properties are set directly above.
            CacheConfig.CacheSettings.DataPersistence = DataPersistence;

        }

        #endregion

        #region web Methods

        public JsonResult OnPostRefreshCache(string configId)
        {
            try
            {
                // Wait blocks until the ReloadConfig synchronization finishes, so its failures
                // surface in this catch rather than being lost.
                var syncTask = (SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager).SynchronizeConfiguration(securityModel, cancellationToken, ConfigurationVersionOption.ReloadConfig);
                syncTask.Wait();
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Exception occurred while refreshing cache against configID {0}", configId);
                // Wrapped exceptions, such as the AggregateException thrown by Wait, are unwrapped
                // first. A ManagementException is then reported as the cache having been removed.
                var exception = Alachisoft.NCache.PremiseProvider.Utility.Helper.GetInnerMostExceptionIfThere(exc);
                if (exception is Alachisoft.NCache.Runtime.Exceptions.ManagementException)
                    exception = new CacheRemovedException(null, configId, null);

                return GetErrorRedirectData(exception, null, configId, null);
            }

            return new JsonResult(new { result = "Success", error = string.Empty });
        }

        /// <summary>
        /// This function is used to balance the cache data on a specified node.
        /// </summary>
        /// <param name="configID">The configuration id of the current running cache, for which 
        /// the cache data is to be balanced.
        /// </param>
        /// <params name="serverIp">The IP-address of the node, which is to be balanced.</params>
        /// <returns>Jsonresult.</returns>
        public JsonResult OnPostBalanceDataLoad(string configId, string serverIp)
        {
            try
            {
                var cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                // CancellationToken.None is passed, so the request's token does not stop the
                // balancing call.
                cacheManager.BalanceDataOnServerNodeAsync(serverIp, CancellationToken.None);
            }
            catch (Exception exc)
            {
                // The caught exception's message is returned as a plain JSON string, while success
                // returns true.
                _logger.LogError(exc, "Exception Occurred While Clearing Contents of Cache Against ConfigID {0}", configId);
                return new JsonResult(exc.Message);
            }

            return new JsonResult(true);
        }
        /// <summary>
        /// This function is used to clear cache contents of a specified client nodes.
        /// </summary>
        /// <param name="configID">The configuration id of the current running cache, for which 
        /// cache contents are to be cleared.
        /// </param>
        /// <params name="serverIp">The IP-address of the client nodes, whose cache contents 
        /// are to be cleared.
        /// </params>
        /// <returns>jsonresult.</returns>
        public JsonResult OnPostClearClientCacheContents(string configId, string clientNode)
        {
            try
            {
                var cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                // The security model is read from session state for the clear call.
                SecurityModel securityModel = GetSessionValue<SecurityModel>("GetSecurityModel");

                cacheManager.ClearClientCacheOnClientNodeAsync(securityModel, clientNode, CancellationToken.None);
                return new JsonResult(true);
            }
            catch (Alachisoft.NCache.Runtime.Exceptions.SecurityException ne)
            {
                // The server IP comes from the exception's Data under "ServerIP". The user name is
                // quoted in the not-authorized message, or left empty when no security model is
                // set.
                var serverip = ne.Data["ServerIP"].ToString();
                var errormessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                            securityModel == null ? "" : "'" + securityModel.UserName + "'", serverip);

                // Returning a key/value pair keyed "securityException" sets this case apart from
                // the plain message string returned by the general catch.
                return new JsonResult(new KeyValuePair<string, string>("securityException", errormessage)); ;
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Exception Occurred While Clearing Contents of Cache Against ConfigID {0}", configId);
                return new JsonResult(exc.Message);
            }
        }

        private SecurityHelper VerifyConnection()
        {
            if (securityModel != null)
            {
                // User id, password and DN are copied from the security model, and the search base
                // also serves as the user DN.
                Alachisoft.NCache.Common.Util.UserInfo userInfo = new Alachisoft.NCache.Common.Util.UserInfo();
                userInfo.UserId = securityModel.UserName;
                userInfo.Password = securityModel.Password;
                userInfo.UserDn = securityModel.SearchBase;

                SecurityHelper securityHelper = SecurityHelper.GetSecurityHelper(securityModel.DomainController,
                                                                                  securityModel.Port,
                                                                                  securityModel.SecondaryDomainController,
                                                                                  securityModel.SecondaryPort, userInfo,
                                                                                  securityModel.SearchBase, false, _logger);
                return securityHelper;
            }

            // Null is returned when no security model is present.
            return null;
        }
        #endregion


        public JsonResult OnPostGetConfiguredModules(string configId)
        {
            try
            {
                var cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                // On failure, the exception message is returned as a JSON string instead of the
                // module list.
                var modules = cacheManager.GetAllConfiguredModules();

                return new JsonResult(modules);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Exception Occurred While Getting all Configured Modules");
                return new JsonResult(exc.Message);
            }
        }

        public JsonResult OnPostAddModule(string moduleName, Dictionary<string, string> parameters, bool editProvider)
        {
            // The new Module holds one Parameter per posted dictionary entry, in the dictionary's
            // enumeration order.
            Module module = new Module();
            int i = 0;
            module.ModuleName = moduleName;
            module.Parameters = new Parameter[parameters.Count];

            foreach (var item in parameters)
            {
                Parameter param = new Parameter();
                param.Name = item.Key;
                param.ParamValue = item.Value;
                module.Parameters[i++] = param;
            }

            // When the session has no "CachingModules" entry, nothing is staged and false is
            // returned.
            if (HttpContext.Session.TryGetValue("CachingModules", out byte[] moduleInfoObj))
            {
                IDictionary<string, ModuleInfo> modules = (IDictionary<string, ModuleInfo>)Helper.DeSerialize(moduleInfoObj);
                if (editProvider)
                {
                    Module oldModule = null;
                    // A module not among this session's modules is looked up in the saved cache
                    // configuration.
                    if (!modules.ContainsKey(moduleName))
                    {
                        // The saved configuration is reached through the cache manager for
                        // CacheConfig.ConfigID, not through a config id passed to this handler.
                        var moduleInConfig = (SessionCacheManager.GetCacheManager(CacheConfig.ConfigID).CacheSettings.CacheSettings.Modules.ExternalModules);
                        if (moduleInConfig != null && moduleInConfig.Length > 0)
                            oldModule = moduleInConfig.Where(providerInConfig => providerInConfig.ModuleName == moduleName).FirstOrDefault();
                    }

                    if (oldModule != null)
                    {
                        // Only the parameters are replaced; the session keeps the module's form
                        // fields, and the save takes Enable from its checkbox.
                        oldModule.Parameters = module.Parameters; //copy parameters so that other values are not lost
                        module = oldModule;
                    }

                    // Indexer assignment adds the module or replaces an existing entry of the same
                    // name.
                    modules[moduleName] = ModuleInfo.FromModule(module);
                    // The session stores bytes, so the changed dictionary must be serialized back
                    // or the edit is lost.
                    HttpContext.Session.Set("CachingModules", Helper.Serialize(modules));
                    return new JsonResult(true);
                }
                else
                {
                    // In add mode only a new name is accepted; a duplicate name falls through to
                    // return false.
                    if (!modules.ContainsKey(moduleName))
                    {
                        modules.Add(moduleName, ModuleInfo.FromModule(module));
                        HttpContext.Session.Set("CachingModules", Helper.Serialize(modules));
                        return new JsonResult(true);
                    }
                }
            }
            return new JsonResult(false);
        }

        public JsonResult OnPostRemoveModule(string moduleName)
        {
            if (HttpContext.Session.TryGetValue("CachingModules", out byte[] moduleObj))
            {
                IDictionary<string, ModuleInfo> modules = (IDictionary<string, ModuleInfo>)Helper.DeSerialize(moduleObj);
                // Removing a name that is not present changes nothing, and true is still returned.
                modules.Remove(moduleName);

                HttpContext.Session.Set("CachingModules", Helper.Serialize(modules));
                return new JsonResult(true);
            }
            return new JsonResult(false);
        }

        public void ConfigureModules(Modules modules, ClusterCacheManager cacheManager)
        {
            List<Module> modulesInConfig;

            if (modules != null)
            {
                // The merge starts from the modules already in the configuration, so configured
                // modules absent from the session are kept.
                modulesInConfig = modules.ExternalModules.ToList();
            }
            else
            {
                modulesInConfig = new List<Module>();
            }

            if (HttpContext.Session.TryGetValue("CachingModules", out byte[] moduleObj))
            {
                // When the session holds staged modules they replace the Modules property;
                // otherwise its current value is iterated.
                Modules = (IDictionary<string, ModuleInfo>)Helper.DeSerialize(moduleObj);
            }

            foreach (var item in Modules)
            {
                bool enableValue = false;
                // A module is enabled only when its checkbox form field was posted with exactly
                // "true".
                if (!string.IsNullOrEmpty(Request.Form[item.Value.CheckboxId]) && Request.Form[item.Value.CheckboxId] == "true")
                {
                    enableValue = true;
                }

                // When the cache store passes the IsDistributedLucene check, every module is
                // enabled whatever its checkbox says.
                if (StoreTypeUtil.IsDistributedLucene(cacheManager.CacheSettings.Store))
                {
                    enableValue = true;
                }

                Module module = new Module();
                module.ModuleName = item.Key;
                List<Parameter> param = new List<Parameter>();
                module.Enable = enableValue;


                foreach (var value in item.Value.Parameters)
                {
                    var paramObj = new Parameter();
                    // The ModuleInfo parameter key, after mapping by ConvertTo, names the form
                    // field to read. The stored parameter name comes from ModuleInfo.
                    var fieldName = ConvertTo(value.Key);

                    // Parameters whose form field is missing or empty are dropped rather than
                    // saved with empty values.
                    if (!string.IsNullOrEmpty(Request.Form[fieldName]))
                    {
                        paramObj.Name = value.Value.Name;
                        paramObj.ParamValue = Request.Form[fieldName];
                        param.Add(paramObj);
                    }
                }
                module.Parameters = param.ToArray();
                // Names are compared case-insensitively here, and every matching config entry is
                // replaced. A module with no match is appended.
                if (modulesInConfig.Count > 0)
                {
                    bool replaced = false;
                    for (int i = 0; i < modulesInConfig.Count; i++)
                    {
                        if (modulesInConfig[i].ModuleName.Equals(module.ModuleName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            modulesInConfig[i] = module;
                            replaced = true;
                        }
                    }

                    if (!replaced)
                    {
                        modulesInConfig.Add(module);
                    }
                }
                else
                {
                    modulesInConfig.Add(module);
                }
            }


            // The configuration's module set is replaced as a whole by the merged list.
            CacheConfig.CacheSettings.Modules = new Modules();
            CacheConfig.CacheSettings.Modules.ExternalModules = new Module[modulesInConfig.Count];
            CacheConfig.CacheSettings.Modules.ExternalModules = modulesInConfig.ToArray();
        }

        /// <summary>
        /// Only the key "fulltextsearchindexindexpath" maps to a different form field name; every
        /// other key is returned unchanged.
        /// </summary>
        private string ConvertTo(string key)
        {
            if (key.Equals("fulltextsearchindexindexpath"))
            {
                return "ExistingLuceneIndexPath";
            }
            else
            {
                return key;
            }
        }

        public JsonResult OnPostGetModuleInfo(string configId, string moduleName)
        {
            try
            {
                var cacheManager = SessionCacheManager.GetCacheManager(configId);
                return new JsonResult(false);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Exception Occurred While Getting Module Information");
                return new JsonResult(exc.Message);
            }
        }

        /// <summary>
        /// This function is used to start a stress test on the cache.
        /// </summary>
        /// <param name="configId">The configuration id of the current running cache, for which 
        /// the stress test will be started.
        /// </param>
        /// <param name="executionTime">The execution time of the stress test.</param>
        /// <returns>Jsonresult.</returns>
        public ActionResult OnPostStartTestStress(string configID, string executionTime)
        {
            try
            {
                var cacheManager = (SessionCacheManager.GetCacheManager(configID) as ClusterCacheManager);

                // Convert.ToInt32 turns the posted execution time into an integer; non-numeric
                // text throws FormatException, which the general catch handles.
                var task = cacheManager.StartStressTestAsync(Convert.ToInt32(executionTime), securityModel, cancellationToken);
                // The null-conditional skips waiting when no task is returned.
                task?.Wait();
            }
            catch (Alachisoft.NCache.Runtime.Exceptions.SecurityException ne)
            {
                // The server IP and user name go into the not-authorized message, just as in the
                // client-cache clear handler.
                var serverip = ne.Data["ServerIP"].ToString();
                var errormessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED,
                            securityModel == null ? "" : "'" + securityModel.UserName + "'", serverip);

                return new JsonResult(new KeyValuePair<string, string>("securityException", errormessage)); ;
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Exception occurred while start test stress cache against configID {0}", configID);
            }

            return new JsonResult(true);
        }

        private ArrayList GetNodeIPs(ArrayList nodes)
        {
            var IPs = new ArrayList();
            // Every item must be a ServerStatus, because the foreach casts each element and throws
            // InvalidCastException otherwise.
            foreach (ServerStatus status in nodes)
            {
                // Each node becomes a ServerNode built from its IP and the flag false.
                IPs.Add(new Alachisoft.NCache.Config.NewDom.ServerNode(status.NodeIP, false));
            }
            return IPs;
        }

        private ActionResult RedirectToDetailsPage(string clusterConfigId, string clientcacheConfigId)
        {
            if (!string.IsNullOrEmpty(ActiveTab))
            {
                // Every '#' becomes a space and the result is trimmed, so "#modules" becomes
                // "modules" and "#a#b" becomes "a b".
                string activeTabs = ActiveTab.Replace('#', ' ').Trim();
                return RedirectToPage("./details", new { configId = clusterConfigId, clientCacheConfigId = clientcacheConfigId, activeTab = activeTabs });
            }
            else
            {
                return RedirectToPage("./details", new { configId = clusterConfigId, clientCacheConfigId = clientcacheConfigId});
            }
        }


        /// <summary>
        /// Request bodies up to 100,000,000 bytes are accepted for this upload.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostRefDatasetExtractAssembly(List<Microsoft.AspNetCore.Http.IFormFile> files, string configid)
        {
            try
            {
                // When both the files and the config id are null, the handler logs and returns an
                // error message without extracting.
                if (files == null && configid == null)
                {
                    _logger.LogError("Error during extract assembly information files uploading limit reached. Max limit to  upload files is 100 MB ");
                    return new JsonResult("Error during extract assembly. See log files for details ");   
                }
                // Session entries are cleared before extraction starts.
                Helper.ClearSessionEntries();
                // The extraction result is serialized and parsed as a JSON array. A non-array
                // result makes JArray.Parse throw, and its message is returned.
                return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(_treeHelper.ExtractFiles(files, "",true))));
            }
            catch (Exception e)
            {
                return new JsonResult(e.Message);
            }
        }


        public bool CheckFromSecurityConfigSecurityEnabled(string NodeIp)
        { 
       
           // Result blocks synchronously on the node's security map lookup, and its Enabled flag
           // is returned.
           return nodeManager.CreateOrGet(NodeIp).GetSecurityMap(cancellationToken).Result.Enabled;
          

        }
    }
}
