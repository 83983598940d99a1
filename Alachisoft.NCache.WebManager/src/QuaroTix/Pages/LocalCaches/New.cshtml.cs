/*
 * Backs the page that creates a local (single-server) cache. Several AJAX handlers check the
 * chosen server before the form is submitted: whether it is authorized, whether the cache name
 * already exists, its OS, whether a Lucene index path is valid, and whether a persistence store
 * can be reached or created. A successful store connection test caches the returned connection
 * string through Helper under a key derived from the store name, and SetConfigValues reads that
 * entry back when the form is posted. OnPostAsync fills in the bound CacheServerConfig through
 * SetConfigValues, creates the cache through a session-held LocalCacheManager, optionally starts
 * it, and always redirects to the index page.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Mvc;
using Alachisoft.NCache.WebManager.Pages;
using Microsoft.Extensions.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Config.NewDom.Persistence;
using System.Text.RegularExpressions;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.PremiseProvider.Utility;
using StoreType = Alachisoft.NCache.PremiseProvider.Utility.StoreType;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.Common.DataPersistence;
using System.Net.Sockets;

namespace QuaroTix.Pages.LocalCaches
{
    public class NewModel : AbstractPageModel
    {
        /// <summary>
        /// Never assigned in this class, so every node call receives the default token, which never
        /// signals cancellation.
        /// </summary>
        private CancellationToken cancellationToken;
        private ILogger _logger;
        /// <summary>
        /// Shared node registry; every handler resolves the target server through CreateOrGet with
        /// the address string sent by the page.
        /// </summary>
        private NodeManager nodeManager = NodeManager.Instance;

        public NewModel(
           ILogger<NewModel> logger, Alachisoft.NCache.WebManager.DependencyInjection.IDependencyInverter inverter) : base(inverter)
        {
            _logger = logger;
        }

        #region Bind Properties

        [BindProperty]
        public CacheServerConfig NewCache { get; set; }

        [BindProperty]
        public bool AutoStart { get; set; }

        [BindProperty]
        public string Server { get; set; }

        [BindProperty]
        public string Isolation { get; set; }

        [BindProperty]
        public string EncryptionField { get; set; }

        /// <summary>
        /// Read-only default index location taken from AppUtil.MapDistributionDir; the Lucene
        /// module path actually saved comes from the inpIndexPath form field instead.
        /// </summary>
        [BindProperty]
        public string LuceneIndexPath => AppUtil.MapDistributionDir;

        [BindProperty]
        public bool IsExistingIndexDirectory { get; set; }

        #endregion

        public void OnGet()
        {
        }

        /// <summary>
        /// The parameters dictionary must contain ProviderType, IsNewPersistenceStore (parsed as a
        /// bool) and StoreName; a missing key or unparsable flag throws inside the try and is
        /// reported as FailedStore.
        /// </summary>
        public JsonResult OnPostTestConnection(Dictionary<string, string> parameters, string[] serverIPs)
        {
            string node = string.Empty;

            PersistenceConnectionTest result = null;

            ConnectionStatus status = new ConnectionStatus();

            bool connectionblnResult = true;

            try
            {
                PersistenceProviderType providerType = PersistenceProviderTypeUtil.GetPersistenceProvider(parameters["ProviderType"]);

                for (int i = 0; i < serverIPs.Length; i++)
                {
                    node = serverIPs[i];
                    if (serverIPs[i].Contains('('))
                    {
                        serverIPs[i] = serverIPs[i].Split(' ')[0].Trim();
                    }

                    var currentNode = nodeManager.CreateOrGet(serverIPs[i], null);
                    if (currentNode == null)
                    {
                        throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new[] {  serverIPs[i] }));
                    }

                    PersistenceProviderTestConnection persistenceProviderTestConnection = default(PersistenceProviderTestConnection);
                    // Result blocks until the remote test finishes; a failure surfaces wrapped in
                    // an AggregateException, which is why the catch prefers InnerException's
                    // message.
                    result = currentNode.TestPersisenceProviderConnection(cancellationToken, persistenceProviderTestConnection, bool.Parse(parameters["IsNewPersistenceStore"]), parameters["StoreName"], providerType, parameters).Result;
                  
                    // Only a non-null result with a blank connection string stops the loop; a null
                    // result lets the loop continue to the next server.
                    if (result != null && string.IsNullOrWhiteSpace(result.ConnectionString))
                    {
                        connectionblnResult = false;
                        break;
                    }
                }

                // The decision uses the result of the last server tried, so an empty serverIPs
                // array leaves result null and falls into the failure branch.
                if(connectionblnResult && result != null && string.IsNullOrWhiteSpace(result.ConnectionString)==false)
                {
                    PersistanceProviderSettings persistenceProviderSettings = new PersistanceProviderSettings();
                    persistenceProviderSettings.ConnectionString = result.ConnectionString;
                    persistenceProviderSettings.ProviderType = providerType.ToString();

                    // Stored so that SetConfigValues can attach these provider settings to the new
                    // cache when the form is posted with a SqlServer store.
                    string persistenceProviderCacheKey = Helper.GetUniqueProviderName(parameters["StoreName"]);
                    Helper.AddCacheObject(persistenceProviderCacheKey, persistenceProviderSettings);


                    status = new ConnectionStatus { Status = "TestStore", Message = "Connection with persistence store successfully tested from all server node(s)." };
                }
                else
                {
                    throw new Exception("Failed to test connection with persistence store.");
                }
            }
            catch (Exception ex)
            {
                // node holds the raw entry (with any display suffix) of the server being tested
                // when the failure occurred.
                _logger.LogError("Failed to test connection with persistence store from server "+ node +". Error: " + ex.ToString());
                string error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                status = new ConnectionStatus { Status = "FailedStore", Message = "Failed to test connection with persistence store from server "+ node +". Error: " + error };
            }

            return new JsonResult(status);
        }

        /// <summary>
        /// Creates the store from a single server using the same three required parameter keys as
        /// the connection test; success is judged only by a non-blank connection string in the
        /// reply.
        /// </summary>
        public JsonResult OnPostCreatePersistenceStore(string ipAddress, Dictionary<string, string> parameters)
        {
            ConnectionStatus status = new ConnectionStatus();

            try
            {
                PersistenceProviderType providerType = PersistenceProviderTypeUtil.GetPersistenceProvider(parameters["ProviderType"]);

                var currentNode = nodeManager.CreateOrGet(ipAddress, null);
                if (currentNode == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new[] { ipAddress }));
                }

                var result = currentNode.CreatePersisenceProvider(cancellationToken, bool.Parse(parameters["IsNewPersistenceStore"]), parameters["StoreName"], providerType, parameters).Result;

                if (string.IsNullOrWhiteSpace(result.ConnectionString) == false)
                {
                    status = new ConnectionStatus { Status = "CreateStore", Message = "Persistence store successfully created." };
                }
                else
                {
                    throw new Exception("Failed to create persistence store.");
                }

            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to create persistence store from server " + ipAddress + ". Error: " + ex.ToString());

                string error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                status = new ConnectionStatus { Status = "FailedStore", Message = "Failed to create persistence store from server " + ipAddress + ". Error: " + error };

            }
         

            return new JsonResult(status);
        }

      
        /// <summary>
        /// Any exception, including an unreachable node, yields false, so the client cannot tell a
        /// failed check from a non-Linux server.
        /// </summary>
        public JsonResult OnPostCheckServersOSPlatform(string ipAddress)
        {
            bool isLinux = false;
            try
            {
 

                var currentNode = nodeManager.CreateOrGet(ipAddress, null);
                if (currentNode == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new[] { ipAddress }));
                }
                if (currentNode.GetHostInfo() == OSInfo.LINUX)
                {
                    isLinux = true;
                }
                else
                {
                    isLinux = false;
                }
                    
            }
            catch(Exception ex) {
                isLinux = false;
            }

            return new JsonResult(isLinux);
        }

        /// <summary>
        /// Returns IndexPathValidated together with the resolved path, or ValidationFailed with the
        /// error message.
        /// </summary>
        public JsonResult OnPostValidatePath(string cacheName, string serverIP, string path, bool isExistingIndexDirectory)
        {
            try
            {
                var currentNode = nodeManager.CreateOrGet(serverIP, null);
                if(currentNode == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new[] { serverIP }));
                }
                // Appends the cache name unless the path already ends with it, e.g. "/data/idx"
                // with cache "demo" becomes "/data/idx/demo"; this is a plain suffix test, so
                // "/data/mydemo" is also left unchanged.
                if(path.EndsWith(cacheName)==false)
                {
                    path = System.IO.Path.Combine(path, cacheName);
                }
                // Both branches differ only in the last argument, so the remote validation
                // receives isExistingIndexDirectory as given; Wait rethrows remote failures into
                // the catch.
                if (isExistingIndexDirectory)
                {
                    currentNode.ValidateLucenePath(cancellationToken, path, true).Wait();
                }else
                {
                    currentNode.ValidateLucenePath(cancellationToken, path, false).Wait();
                }

                // The combined path is returned so the page can use the folder that was actually
                // validated.
                return new JsonResult(new ConnectionStatus { Status = "IndexPathValidated", Message = "Index Path Validated on Local node.", path = path });

            }
            catch (Exception ex)
            {
                _logger.LogError("Error occur during index path validation at server " + serverIP + ". Error: " + ex.ToString());
                return new JsonResult(new ConnectionStatus { Status = "ValidationFailed", Message = "Error occur during index path validation at server " + serverIP + ". Error: " + ex.Message });
            }
        }

        /// <summary>
        /// When SetConfigValues returns false (empty cache name) nothing is created, but the page
        /// still redirects to the index.
        /// </summary>
        public async Task<ActionResult> OnPostAsync()
        {
            if (SetConfigValues())
            {
                var node = nodeManager.CreateOrGet(Server, null);
                var port = node?.GetNextClusterAvailablePortAsync(cancellationToken).Result;

                var createCacheManagerParams = new CacheManagerParams() { CacheConfig = NewCache };

                // The manager is kept per session and keyed by the config, which is why the catch
                // removes it by ConfigId when creation fails.
                LocalCacheManager cManager = SessionCacheManager.CreateOrGetLocalCacheManager(Server, createCacheManagerParams);

                try
                {
                    Task<bool[]> result = cManager.CreateCacheAsync(false, securityModel, cancellationToken);
                    
                    // Waiting here makes the start request follow a finished creation; a creation
                    // failure is rethrown by Wait and handled by the outer catch.
                    if (AutoStart)
                    {
                        //wait for cache creation
                        result.Wait();
                        try
                        {
                            // The start task is not awaited, so the redirect proceeds without
                            // waiting for the cache to start; this catch only sees exceptions
                            // thrown before the task is returned.
                            Task start = cManager.StartCacheAsync(securityModel, cancellationToken, false);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError("Error at starting cache after creation " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    
                    // Dropping the session manager lets a later attempt build a fresh one from the
                    // new config.
                    SessionCacheManager.RemoveCacheManager(cManager.ConfigId);
                    _logger.LogError("Error at cache creation " + ex.Message);
                }
            }

            return RedirectToPage("./index");
        }

        /// <summary>
        /// Normalizes the bound NewCache in place for a local cache; returns false only when the
        /// name is empty and true otherwise, even if the encryption step failed.
        /// </summary>
        public bool SetConfigValues()
        {
            if(string.IsNullOrEmpty(NewCache.Name))
            {
                return false;
            }
            // A fresh GUID is assigned on every submission, so each post produces a distinct
            // config identity.
            NewCache.ConfigID = Guid.NewGuid().ToString();
            // Removes every whitespace character, e.g. "My Cache 1" becomes "MyCache1".
            NewCache.Name = System.Text.RegularExpressions.Regex.Replace(NewCache.Name, @"\s", "");

            NewCache.CacheSettings.CacheTopology = new Alachisoft.NCache.Config.NewDom.CacheTopology();
            NewCache.CacheSettings.CacheTopology.Topology = "local-cache";

            var selectedStore = StoreTypeUtil.GetStore(NewCache.Store);
            // A SqlServer store uses the Json formatter and takes its provider settings from the
            // entry cached by OnPostTestConnection; any other store discards the DataPersistence
            // section.
            if (selectedStore == StoreType.SqlServer)
            {
                NewCache.CacheSettings.SerializationFormatter = "Json";
                // Check if cache object exists for store name
                PersistanceProviderSettings cachedProviderSettings = Helper.GetCacheObject<PersistanceProviderSettings>(Helper.GetUniqueProviderName(NewCache.CacheSettings.DataPersistence.StoreName));
                NewCache.CacheSettings.DataPersistence.PersistanceProviderSetting = cachedProviderSettings;
            }
            else
            {
                NewCache.CacheSettings.DataPersistence = null;

            }

            // A Lucene store is configured as one enabled external module whose single IndexPath
            // parameter is read straight from the posted form.
            if (selectedStore == StoreType.LuceneIndex)
            {
                NewCache.CacheSettings.SerializationFormatter = "Json";
                Alachisoft.NCache.Config.Dom.Module module = new Alachisoft.NCache.Config.Dom.Module();
                module.ModuleName = "lucene-net-4.8";
                module.Enable = true;




                Alachisoft.NCache.Config.Dom.Parameter[] parameters = new Alachisoft.NCache.Config.Dom.Parameter[] { new Alachisoft.NCache.Config.Dom.Parameter() { Name = "IndexPath", ParamValue = Request.Form["inpIndexPath"] } };
                module.Parameters = parameters;

                Alachisoft.NCache.Config.Dom.Module[] modules = new Alachisoft.NCache.Config.Dom.Module[] { module };
                NewCache.CacheSettings.Modules = new Alachisoft.NCache.Config.Dom.Modules();
                NewCache.CacheSettings.Modules.ExternalModules = modules;
            }

            // Lowercased only after StoreTypeUtil.GetStore has seen the original value.
            NewCache.Store = NewCache.Store.ToLower();

            // Disabled encryption is removed entirely; when enabled with a key entered, the
            // server's key-encryption key must be set on EncryptionUtil before EncryptKey runs,
            // and a failure in either step is only logged, leaving Key unset.
            if (NewCache.CacheSettings.Encryption != null)
            {
                if (!NewCache.CacheSettings.Encryption.Enabled)
                    NewCache.CacheSettings.Encryption = null;
                else
                {
                    if (EncryptionField != null)
                    {

                        try
                        {
                            var currentNode = nodeManager.CreateOrGet(Server, null);
                            EncryptionUtil.KeyEcryptionKey = currentNode.GetKEKFromServer(securityModel, cancellationToken);
                            NewCache.CacheSettings.Encryption.Key = EncryptionUtil.EncryptKey(EncryptionField, false);
                        }
                        catch (Exception e)
                        {
                            _logger?.LogError(e.ToString());
                        }
                    }
                }
            }

            decimal evictionPercentage = 0;

            // An unparsable or missing value keeps the bound ratio; "5" sets EvictionRatio to 5.
            if (decimal.TryParse(Request.Form["evictionPercentage"].ToString(), out evictionPercentage))
                NewCache.CacheSettings.EvictionPolicy.EvictionRatio = evictionPercentage;


            // Falls back to "normal" only when both the raw form field and the bound value are
            // empty.
            if (string.IsNullOrEmpty(Request.Form["defaultPriority"]) && string.IsNullOrEmpty(NewCache.CacheSettings.EvictionPolicy.DefaultPriority))
                NewCache.CacheSettings.EvictionPolicy.DefaultPriority = "normal";



            // Every cache created here is forced to run out of process with heap storage, whatever
            // the form sent.
            NewCache.CacheSettings.InProc = false;

            NewCache.CacheSettings.Storage.Type = "heap";

            return true;
        }


        /// <summary>
        /// Replies with the string "true" when the node authorizes the current user, otherwise with
        /// an error message string, which the page compares against.
        /// </summary>
        public JsonResult OnPostCheckNode(string ip)
        {
       
            try
            {
                var node = nodeManager.CreateOrGet(ip, null);

                bool add = node.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result;
                if (add == false)
                {
                    // The user name is quoted in the message, or left empty when no security model
                    // is present.
                    return new JsonResult(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", node.GetNodeIpAndName() }));
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, new[] { ip });
                return new JsonResult(ex.Message);
            }
            return new JsonResult("true");
        }

        /// <summary>
        /// Uses the same "true"-or-message reply convention; an already registered cache name
        /// yields the CACHE_ALREADY_REGISTERED message.
        /// </summary>
        public JsonResult OnPostCheckIfCacheExists(string ip, string cacheName)
        {
           
            try
            {
                var node = nodeManager.CreateOrGet(ip, null);

                bool isCacheAvailable = node.IsCacheAlreadyExistAsync(cacheName, cancellationToken).Result;
                if (isCacheAvailable)
                {
                    return new JsonResult(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_ALREADY_REGISTERED, new[] { node.GetNodeIpAndName() }));
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, new[] { ip });
                return new JsonResult(ex.Message);
            }
            return new JsonResult("true");
        }

  


        private ArrayList GetNodeIPs(string[] nodes)
        {
            var ips = new ArrayList();
            foreach (var node in nodes)
            {
                if (node.Contains('('))
                {
                    ips.Add(new ServerNode(node.Split(' ')[0].Trim(), false));
                }
                else
                {
                    ips.Add(new ServerNode(node, false));
                }
            }
            return ips;
        }
    }
}
