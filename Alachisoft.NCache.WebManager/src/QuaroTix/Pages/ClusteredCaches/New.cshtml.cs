/*
 * Runs the server-side half of the wizard that creates a new clustered cache. Post handlers probe
 * candidate server nodes through the shared NodeManager and answer with JSON. OnPost turns the
 * bound NewCache form model into a full configuration and hands it to a ClusterCacheManager.
 * Between requests, the chosen nodes and the highest cluster port seen so far live in the HTTP
 * session under "Servers" and "MaxClusterPort": OnGet clears them, OnPostCheckNode adds to them,
 * OnPostRemoveNode removes from them, and SetConfigValues reads the node list. Persistence
 * provider settings found by OnPostTestConnection are parked with Helper.AddCacheObject, and the
 * final post reads them back under the same derived name.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using QuaroTix.Pages;
using Microsoft.AspNetCore.Http;
using QuaroTix.Handler;
using Microsoft.Extensions.Configuration;

using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Config.NewDom.Persistence;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Utility;
using StoreType = Alachisoft.NCache.PremiseProvider.Utility.StoreType;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Licensing;

namespace QuaroTix.Pages.ClusteredCaches
{
    /// <summary>
    /// Razor Pages builds a page model per request, so anything that must outlive one handler call
    /// is kept in session or in Helper's object store rather than in instance fields.
    /// </summary>
    public class NewModel : AbstractPageModel
    {
        /// <summary>
        /// Error code used to format the message when NodeManager.CreateOrGet returns null for an
        /// address.
        /// </summary>
        private const int NodeCreateInitFailed = ErrorCodes.Communication.NODE_NOT_AVAILABLE;
        /// <summary>
        /// Error code used to format the message returned when a node throws SecurityException
        /// while it is being checked.
        /// </summary>
        private const int InvalidCredentialsOrNoPermission = ErrorCodes.Communication.NODE_NOT_AUTHORIZED;

        /// <summary>
        /// Bound from the posted form on the final submit; SetConfigValues rewrites and completes
        /// it in place before it is handed to the ClusterCacheManager.
        /// </summary>
        [BindProperty]
        public CacheServerConfig NewCache { get; set; }

        /// <summary>
        /// When true, OnPost waits for cache creation to finish and then starts the cache.
        /// </summary>
        [BindProperty]
        public bool StartOnFinish { get; set; }

        /// <summary>
        /// Deserializes a fresh list from session on every read and gives null when nothing is
        /// stored yet. The setter discards values, so changes must be written back with
        /// HttpContext.Session.Set.
        /// </summary>
        public ArrayList Servers
        {
            get
            {
                return GetSerializedValue<ArrayList>("Servers");
            }
            set
            {

            }
        }

        /// <summary>
        /// Reads the stored port from session on every access and gives 0 when OnPostCheckNode has
        /// not stored one yet.
        /// </summary>
        public int MaxClusterPort
        {
            get
            {
                return GetSerializedValue<int>("MaxClusterPort");
            }
            set
            {
            }
            
        }

        /// <summary>
        /// Plain key typed on the form. SetConfigValues encrypts it with a key-encryption key
        /// fetched from one of the nodes before storing it on the encryption settings.
        /// </summary>
        [BindProperty]
        public string EncryptionField { get; set; }

        /// <summary>
        /// Always yields AppUtil.MapDistributionDir, which the form offers as the default index
        /// location.
        /// </summary>
        [BindProperty]
        public string LuceneIndexPath { get { return AppUtil.MapDistributionDir; } }

        /// <summary>
        /// Forwarded to CreateCacheAsync to say whether the index directory already exists.
        /// </summary>
        [BindProperty]
        public bool IsExistingIndexDirectory { get; set; }

        private CancellationToken cancellationToken;
        /// <summary>
        /// Staging value for the port that OnPostCheckNode writes to session.
        /// </summary>
        private int maxClusterPort;

        private readonly ILogger _logger;
        /// <summary>
        /// Process-wide NodeManager; CreateOrGet returns a handle for a server address, or null
        /// when none can be made.
        /// </summary>
        private NodeManager _nodeManager = NodeManager.Instance;
        private ArrayList servers = new ArrayList();
        private bool _isNewIndexDirectory = true;

        public NewModel(ILogger<NewModel> logger, IDependencyInverter inverter) : base(inverter)
        {
            _logger = logger;
        }

        /// <summary>
        /// Maps a store name to its display text by delegating to StoreTypeUtil.
        /// </summary>
        public string GetStoreDisplayName(string storeName)
        {
            return StoreTypeUtil.GetStoreDisplayName(storeName);
        }

        // Called upon Click Event of Buttons
        public JsonResult OnPostTestConnection(Dictionary<string, string> parameters, string[] serverIPs)
        {
            // Keeps the raw entry of the server being tested, including any " (name)" suffix, so
            // error messages name the server where the loop stopped.
            string ipAddress= string.Empty;

            CacheNode firstNode = null;
            PersistenceConnectionTest persistenceConnectionTestResult = null;
            ConnectionStatus connectionStatus = new ConnectionStatus();

            bool result = true;

            // Initialised before the try block so the catch block can pass it along even when
            // parsing ProviderType fails.
            PersistenceProviderType providerType = 0;
            try
            {
                // A missing "ProviderType", "IsNewPersistenceStore" or "StoreName" key throws
                // KeyNotFoundException, which ends in the catch block with a FailedStore status.
                providerType = PersistenceProviderTypeUtil.GetPersistenceProvider(parameters["ProviderType"]);

                // Tells every node how many servers take part. Dictionary.Add throws if the posted
                // parameters already hold this key.
                parameters.Add("CacheServerCount", serverIPs.Length.ToString());
                // With several servers, the first runs INIT and the rest run VALIDATE; a lone
                // server runs mode 0. For servers A, B, C: A INIT, B VALIDATE, C VALIDATE, then A
                // CLOSE after the loop.
                for (int i = 0; i < serverIPs.Length; ++i)
                {
                    ipAddress =serverIPs[i];
                    
                    if (serverIPs[i].Contains('('))
                    {
                        serverIPs[i] = serverIPs[i].Split(' ')[0].Trim();
                    }

                    var node = _nodeManager.CreateOrGet(serverIPs[i]);
                    if (node == null)
                    {
                        throw new Exception(ErrorMessages.GetErrorMessage(NodeCreateInitFailed, new[] { serverIPs[i] }));
                    }

                    PersistenceProviderTestConnection persistenceProviderTestConnection = 0;
                    if (serverIPs.Length > 1)
                    {
                        if (i == 0)
                        {
                            persistenceProviderTestConnection = PersistenceProviderTestConnection.INIT;
                            firstNode = node;
                        }
                        else
                        {
                            persistenceProviderTestConnection = PersistenceProviderTestConnection.VALIDATE;
                        }
                    }

                    // Task.Result blocks and wraps failures in AggregateException. That is why the
                    // catch block reports the inner exception's message when there is one.
                    persistenceConnectionTestResult = node.TestPersisenceProviderConnection(cancellationToken, persistenceProviderTestConnection, bool.Parse(parameters["IsNewPersistenceStore"]), parameters["StoreName"], providerType, parameters).Result;

                    //Test persistence store connection for all nodes
                    if (persistenceConnectionTestResult != null && string.IsNullOrWhiteSpace(persistenceConnectionTestResult.ConnectionString))
                    {
                        // Only a non-null result with a blank connection string stops the loop; a
                        // null result moves on to the next server.
                        result = false;
                        break;
                    }
                }

                // firstNode is set only when there are several servers, so the CLOSE call runs
                // only then, even after a break. Its result replaces the last test result and
                // decides success.
                if (firstNode != null)
                {
                    persistenceConnectionTestResult = firstNode.TestPersisenceProviderConnection(cancellationToken, PersistenceProviderTestConnection.CLOSE, bool.Parse(parameters["IsNewPersistenceStore"]), parameters["StoreName"], providerType, parameters).Result;
                }

                // For a single server, success rests on that server's own test result; for
                // several, it needs every node to pass and the CLOSE result to carry a connection
                // string.
                if (result && persistenceConnectionTestResult != null && !String.IsNullOrWhiteSpace(persistenceConnectionTestResult.ConnectionString))
                {
                    PersistanceProviderSettings settings = new Alachisoft.NCache.Config.NewDom.Persistence.PersistanceProviderSettings();
                    settings.ConnectionString = persistenceConnectionTestResult.ConnectionString;
                    settings.ProviderType = providerType.ToString();
                    // Keeps the tested settings under a name derived from the store name, so
                    // SetConfigValues can attach them when the form is finally posted.
                    Helper.AddCacheObject(Helper.GetUniqueProviderName(parameters["StoreName"]), settings);

                    connectionStatus = new ConnectionStatus { Status = "TestStore", Message = "Connection with persistence store successfully tested from all server node(s)."};

                }
                else
                {
                    throw new Exception("Failed to test connection with persistence store.");
                }
            }
            catch (Exception ex)
            {
                // The close call here is made only for a new store whose failure is not an
                // "already exists" error. Its task is not waited on.
                if (firstNode != null && Boolean.Parse(parameters["IsNewPersistenceStore"]) 
                    && (ex.InnerException == null || !ex.InnerException.Message.Contains("Persistence store already exists")))
                {
                    //close connection with persistence store on runtime exception
                    firstNode.TestPersisenceProviderConnection(cancellationToken, PersistenceProviderTestConnection.CLOSE, bool.Parse(parameters["IsNewPersistenceStore"]), parameters["StoreName"], providerType, parameters);
                }

                _logger.LogError("Failed to test connection with persistence store from server " + ipAddress + ". Error: " + ex.ToString());
                // Prefers the inner message, which carries the node's own error when the failure
                // came through Task.Result.
                string errorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                connectionStatus = new ConnectionStatus { Status = "FailedStore", Message = "Failed to test connection with persistence store from server " + ipAddress + ". Error: " + errorMessage };
            }
            
            return new JsonResult(connectionStatus);
        }

        /// <summary>
        /// Creates the store from one node only. Success depends only on a non-blank connection
        /// string in the reply. Unlike the connection test, it records no provider settings in
        /// Helper.
        /// </summary>
        public JsonResult OnPostCreatePersistenceStore(string ipAddress, Dictionary<string, string> parameters)
        {
            ConnectionStatus connectionStatus = new ConnectionStatus();

            try
            {
                PersistenceProviderType providerType = PersistenceProviderTypeUtil.GetPersistenceProvider(parameters["ProviderType"]);

                var node = _nodeManager.CreateOrGet(ipAddress);
                if (node == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(NodeCreateInitFailed, new[] { ipAddress }));
                }

                PersistenceConnectionTest persistenceConnectionTestResult = node.CreatePersisenceProvider(cancellationToken, bool.Parse(parameters["IsNewPersistenceStore"]), parameters["StoreName"], providerType, parameters).Result;
                // A null reply throws NullReferenceException here, and the caller gets the
                // FailedStore status.
                if (!String.IsNullOrWhiteSpace(persistenceConnectionTestResult.ConnectionString))
                {
                    connectionStatus = new ConnectionStatus { Status = "CreateStore", Message = "Persistence store successfully created."};
                }
                else
                {
                    throw new Exception("Failed to create persistence store.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to create persistence store from server " + ipAddress + ". Error: " + ex.ToString());
                string errorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                connectionStatus = new ConnectionStatus { Status = "FailedStore", Message = "Failed to create persistence store from server " + ipAddress + ". Error: " + errorMessage };
            }

            return new JsonResult(connectionStatus);
        }

        /// <summary>
        /// Answers true as soon as any node in the session list reports Linux. It answers false
        /// when none do, or when any lookup fails. With no list in session, the foreach over null
        /// throws and the catch also yields false.
        /// </summary>
        public JsonResult OnPostCheckServersOSPlatform()
        {
            bool result = false;
            try
            {
                foreach (ServerNode node in Servers)
                {
                    var cacheNode = _nodeManager.CreateOrGet(node.IP);
                    if (cacheNode == null)
                    {
                        throw new Exception(ErrorMessages.GetErrorMessage(NodeCreateInitFailed, new[] { node.IP }));
                    }

                    if (cacheNode.GetHostInfo() == OSInfo.LINUX)
                    {
                        result = true;
                        break;
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            catch
            {
                result = false;
            }

            return new JsonResult(result);
        }

        /// <summary>
        /// Appends the cache name unless the path already ends with it. "/opt/index" with cache
        /// "orders" becomes "/opt/index/orders", while "/opt/orders" stays as is. The check is a
        /// plain string suffix test, so "/opt/myorders" also stays unchanged.
        /// </summary>
        public JsonResult OnPostValidatePath(string cacheName, string topology, string[] serverIPs, string path, bool isExistingIndexDirectory)
        {
            string ipAddress = string.Empty;
            bool result = true;
            try
            {
                if (!path.EndsWith(cacheName))
                {
                    path = Path.Combine(path, cacheName);
                }

                // For an existing index directory, each node is asked with the full node list, and
                // only an exception leads to a failed status. In that case ipAddress is still
                // empty in the message.
                if (isExistingIndexDirectory)
                {
                    ArrayList nodeIPS = GetNodeIPs(serverIPs);

                    foreach (ServerNode node in nodeIPS)
                    {
                        _nodeManager.IsMapUpdatePossible(cacheName, topology, nodeIPS, node.IP, path, cancellationToken);
                    }
                }
                else
                {
                    // For a new directory, each node validates the path itself; the first refusal
                    // stops the loop and names that server.
                    for (int i = 0; i < serverIPs.Length; ++i)
                    {
                        ipAddress = serverIPs[i];

                        if (serverIPs[i].Contains('('))
                        {
                            serverIPs[i] = serverIPs[i].Split(' ')[0].Trim();
                        }

                        var node = _nodeManager.CreateOrGet(serverIPs[i]);
                        
                        if (node == null)
                        {
                            throw new Exception(ErrorMessages.GetErrorMessage(NodeCreateInitFailed, new[] { serverIPs[i] }));
                        }

                        if (!node.ValidateLucenePath(cancellationToken, path, false).Result)
                        {
                            result = false;
                            break;
                        }
                    }
                }

                ConnectionStatus connectionStatus;
                if (result)
                {
                    // Returns the normalised path so the client can post the exact path that was
                    // validated.
                    connectionStatus = new ConnectionStatus { Status = "IndexPathValidated", Message = "Index Path Validated on all Server node(s).", path = path};
                }
                else
                {
                    connectionStatus = new ConnectionStatus { Status = "ValidationFailed", Message = "Error occur during index path validation at server " + ipAddress + "." };
                }

                return new JsonResult(connectionStatus);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error occur during index path validation at server " + ipAddress + ". Error: " + ex.ToString());
                ConnectionStatus connectionStatus = new ConnectionStatus { Status = "ValidationFailed", Message = "Error occur during index path validation at server " + ipAddress + ". Error: " + ex.Message };

                return new JsonResult(connectionStatus);
            }            
            
        }

        /// <summary>
        /// Reads raw bytes from session and deserializes them with Helper. A missing key gives
        /// default(T), which is null for ArrayList and 0 for int. A stored object of another type
        /// makes the cast throw.
        /// </summary>
        private T GetSerializedValue<T>(string value)
        {
            byte[] result;
            if(HttpContext.Session.TryGetValue(value, out result))
            {
                return (T)Helper.DeSerialize(result);
            }
            else
            {
                return default(T);
            }
        }

        public JsonResult OnPostCheckNode(string ip, string cacheName, string topology, string firstNodeIP)
        {
            string result = "";

            try
            {
                // Each check runs in a fixed order: license, edition, security match, node
                // availability, then the session update.
                var node = _nodeManager.CreateOrGet(ip);
                if (node == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(NodeCreateInitFailed, new[] { ip }));
                }

                // Reads the node's license state, plus a license known to NodeManager. On a server
                // installation, a node still on an evaluation key is registered with that license,
                // and its info is read again with the flag set.
                var editionId = node.GetServerLicenseInfoAsync(cancellationToken, false).Result;
                var serverLicense = _nodeManager.FetchLicenseInfo(cancellationToken, _logger);
                var providerInfo = InstallationTypeProvider.Provider;
                providerInfo.ReloadProvider();
                if (providerInfo.IsServerInstallation && editionId.LicenseType == LicenseManager.LicenseType.EVALUATION_KEY
                && serverLicense != null)
                {
                    var isRegistered = node.RegisterServerAsync(serverLicense, cancellationToken).Result;
                    editionId = node.GetServerLicenseInfoAsync(cancellationToken, true).Result;
                }

                // A node with no edition ID, or one without the "NC-ENTO" marker, is refused with
                // a plain string reply before anything is stored.
                if (editionId.EditionID == null)
                {
                    return new JsonResult("Cannot add an unregistered node.");
                }
                if (!editionId.EditionID.Contains("NC-ENTO"))
                {
                    return new JsonResult("Cannot register cluster cache on client or developer installation.");
                }
                // Skipped for the first node added (firstNodeIP null). Later nodes must report the
                // same security-enabled flag as that first node.
                if (firstNodeIP != null && CheckFromSecurityConfigSecurityEnabled(firstNodeIP) != CheckFromSecurityConfigSecurityEnabled(ip))
                {
                    return new JsonResult("Ensure the security settings of the new node match those of the existing cluster nodes before addition.");
                }

                // The availability result is a message string. Anything not containing "Success"
                // falls through and is returned as is at the end.
                result = CacheHandler.CheckNodeAvailabilityForNewCache(node, _logger, securityModel, cacheName);
                // Session port so far, or 0 for the first node of a fresh wizard.
                var port =GetSerializedValue<int>("MaxClusterPort");
                ArrayList array = Servers;
                // No list in session yet (first node after OnGet) starts an empty one.
                if (array == null)
                {
                    array = new ArrayList();
                }

              
                    if (result.Contains("Success"))
                    {
                        bool isSuccessfullyAdded = false;
                        ServerNode serverNode = new Alachisoft.NCache.Config.NewDom.ServerNode(node.IP);
                        // A node already present is not added again. The port and list are still
                        // written back, but the reply is "Node already added."
                        if (array != null && !array.Contains(serverNode))
                        {
                            array.Add(serverNode);
                            isSuccessfullyAdded = true;
                            // In mirrored topology the first entry in the list is marked as the
                            // active mirror node.
                            if (topology == "mirrored" && array.Count > 0)
                            {
                                ((ServerNode)array[0]).IsActiveMirrorNode = true;
                            }
                        }

                        int maxPort = node.GetNextClusterAvailablePortAsync(cancellationToken).Result;
                        // Keeps the larger of the session port and the node's port. Session 7810
                        // and node 7805 keep 7810. Session 7802 and node 7805 query the node again
                        // and keep the larger of the two replies. The session value therefore
                        // tracks the maximum over all nodes checked.
                        if (port >= maxPort)
                        {
                            this.maxClusterPort = port;
                        }
                        else
                        {
                            int nextMaxClusterPort = node.GetNextClusterAvailablePortAsync(cancellationToken).Result;
                            if (maxPort < nextMaxClusterPort)
                            {
                                maxPort = nextMaxClusterPort;
                            }
                            this.maxClusterPort = maxPort;
                        }
                        HttpContext.Session.Set("MaxClusterPort", Helper.Serialize(maxClusterPort));
                        // Both values are written back because the Servers setter ignores
                        // assignment.
                        HttpContext.Session.Set("Servers", Helper.Serialize(array));
                        if (isSuccessfullyAdded)
                        {
                            // Replies with the "ip (name)" text that other handlers later strip.
                            // MaxClusterPort re-reads session, so it already holds the value just
                            // stored.
                            string nodeData = node.IP + " (" + node.Name + ")";
                            return new JsonResult(new KeyValuePair<string,int>(nodeData, MaxClusterPort));
                        }
                        else
                        {
                            return new JsonResult("Node already added.");
                        }
                    }
            }
            catch (SecurityException ex)
            {
                // Names the user in the message only when a security model is present.
                string message = ErrorMessages.GetErrorMessage(InvalidCredentialsOrNoPermission, new[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", ip });
                _logger.LogError(message);
                return new JsonResult(new KeyValuePair<string, string>("securityException",message));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, new[] { ip });
                return new JsonResult(ex.Message);
            }
            // Reached only when the availability message lacked "Success"; that message goes back
            // to the client.
            return new JsonResult(result);
        }

        public JsonResult OnPostRemoveNode(string ip, string topology)
        {
            if (ip.Contains('('))
            {
                ip = ip.Split(' ')[0].Trim();
            }

            ServerNode node = new Alachisoft.NCache.Config.NewDom.ServerNode(ip);

            ArrayList array = new ArrayList();

            // The list is read from session twice, once for the null check and once for editing.
            // With no list stored, nothing changes and the reply is still empty.
            if (Servers != null)
            {
                array = GetSerializedValue<ArrayList>("Servers");
                array.Remove(node);

                // If the removed node was first, the new first entry becomes the active mirror
                // node.
                if (topology == "mirrored" && array.Count > 0)
                {
                    ((ServerNode)array[0]).IsActiveMirrorNode = true;
                }

                HttpContext.Session.Set("Servers", Helper.Serialize(array));

            }
            return new JsonResult("");
        }

        /// <summary>
        /// Starts each wizard visit with no chosen nodes and a session port of 0.
        /// </summary>
        public void OnGet()
        {
            HttpContext.Session.Remove("Servers");
            HttpContext.Session.Remove("MaxClusterPort");
        }

        public ActionResult OnPost()
        {
            // SetConfigValues is false only for an empty cache name; that case, like failures,
            // ends in the same redirect.
            if (SetConfigValues())
            {
                ClusterCacheManager clusterCacheManager = SessionCacheManager.CreateOrGetClusterCacheManager(new CacheManagerParams() { CacheConfig = NewCache, Logger = _logger});
                try
                {
                    // Without StartOnFinish, the creation task is not waited on and the page
                    // redirects right away.
                    Task<bool[]> createCacheTask = clusterCacheManager.CreateCacheAsync(IsExistingIndexDirectory, securityModel, cancellationToken);
                    if (StartOnFinish)
                    {
                        // Waiting keeps start after creation. A failed creation rethrows as
                        // AggregateException here, so the catch drops the manager before any
                        // start.
                        createCacheTask.Wait();
                        clusterCacheManager.StartCacheAsync(securityModel, cancellationToken);
                    }
                }
                catch (Exception)
                {
                    // Removes the manager that CreateOrGetClusterCacheManager registered for this
                    // configuration, by its ConfigId.
                    SessionCacheManager.RemoveCacheManager(clusterCacheManager.ConfigId);
                }
            }

            return RedirectToPage("./index");
        }

        public bool SetConfigValues()
        {
            if (string.IsNullOrEmpty(NewCache.Name))
            {
                return false;
            }

            // Removes every whitespace character, so "my cache" becomes "mycache".
            NewCache.Name = Regex.Replace(NewCache.Name, @"\s", "");
            // A fresh ConfigID is generated on every submit.
            NewCache.ConfigID = Guid.NewGuid().ToString();

            // Lowercased before the StoreTypeUtil lookup; the stored value keeps the lowercase
            // form.
            NewCache.Store = NewCache.Store.ToLower();
            var cacheType = StoreTypeUtil.GetStore(NewCache.Store);

            // A persistence store forces the Json formatter and takes the provider settings that
            // OnPostTestConnection parked under the derived store name. Every other store type
            // drops the DataPersistence section.
            if (cacheType == StoreType.WithDataLoaderWithPersistence)
            {
                NewCache.CacheSettings.SerializationFormatter = "Json";

                Alachisoft.NCache.Config.NewDom.Persistence.PersistanceProviderSettings provider = Helper.GetCacheObject<Alachisoft.NCache.Config.NewDom.Persistence.PersistanceProviderSettings>(Helper.GetUniqueProviderName(NewCache.CacheSettings.DataPersistence.StoreName));

                NewCache.CacheSettings.DataPersistence.PersistanceProviderSetting = provider;
            }
            else
            {
                NewCache.CacheSettings.DataPersistence = null;
            }


            // A non-empty raw "topology" form field overrides whatever the model binder put in the
            // topology.
            if(!String.IsNullOrEmpty(Request.Form["topology"]))
            {
                NewCache.CacheSettings.CacheTopology.Topology = Request.Form["topology"].ToString();
            }
            
            
            //For Partitioned-Replica
            if (NewCache.CacheSettings.CacheTopology.Topology == "partitioned-replica")
            {
                // Partitioned-replica always gets a new strategy. "true" selects synchronous
                // replication, any other non-empty value asynchronous, and an absent field leaves
                // the new object's default.
                NewCache.CacheSettings.CacheTopology.ClusterSettings.ReplicationStrategy = new Alachisoft.NCache.Config.Dom.ReplicationStrategy();
                if (!String.IsNullOrEmpty(Request.Form["replication"]))
                {
                    if (Request.Form["replication"].ToString() == "true")
                    {
                        NewCache.CacheSettings.CacheTopology.ClusterSettings.ReplicationStrategy.ReplicateSynchronous = true;
                    }
                    else
                    {
                        NewCache.CacheSettings.CacheTopology.ClusterSettings.ReplicationStrategy.ReplicateSynchronous = false;
                    }
                }

            }

            //Enabling Search and Indexing
            if (cacheType == StoreType.WithDataLoader)
            {
                NewCache.CacheSettings.SerializationFormatter = "Json";

                // Adds the Lucene module with one IndexPath parameter taken from the
                // "inpIndexPath" form field.
                Alachisoft.NCache.Config.Dom.Module module = new Alachisoft.NCache.Config.Dom.Module();
                module.ModuleName = "lucene-net-4.8";
                module.Enable = true;

                Alachisoft.NCache.Config.Dom.Parameter[] parameters = new Alachisoft.NCache.Config.Dom.Parameter[1];
                parameters[0] = new Alachisoft.NCache.Config.Dom.Parameter() { Name = "IndexPath", ParamValue = Request.Form["inpIndexPath"] };
                module.Parameters = parameters;

                Alachisoft.NCache.Config.Dom.Module[] modules = new Alachisoft.NCache.Config.Dom.Module[] { module };


                NewCache.CacheSettings.Modules = new Alachisoft.NCache.Config.Dom.Modules();
                NewCache.CacheSettings.Modules.ExternalModules = modules;

                NewCache.CacheSettings.CacheTopology.ClusterSettings.ReplicationStrategy = new Alachisoft.NCache.Config.Dom.ReplicationStrategy();
                NewCache.CacheSettings.CacheTopology.ClusterSettings.ReplicationStrategy.ReplicateSynchronous = false;
            }

            decimal evictionRatio;

            // Only a parsable value replaces the bound ratio. "5" sets 5, while "abc" or an empty
            // field leaves it unchanged.
            if (Decimal.TryParse(Request.Form["evictionPercentage"].ToString(), out evictionRatio))
                NewCache.CacheSettings.EvictionPolicy.EvictionRatio = evictionRatio;

            // Falls back to "normal" only when neither the form field nor the bound model gives a
            // priority.
            if (String.IsNullOrEmpty(Request.Form["defaultPriority"]) && String.IsNullOrEmpty(NewCache.CacheSettings.EvictionPolicy.DefaultPriority))
            {
                NewCache.CacheSettings.EvictionPolicy.DefaultPriority = "normal";
            }

            NewCache.CacheSettings.Initialize();
            NewCache.CacheSettings.Storage.Type = "heap";

            CacheDeployment cacheDeployment = new CacheDeployment();
            cacheDeployment.Servers = new ServersNodes();
            NewCache.CacheDeployment = cacheDeployment;
            // Node list comes from session. With no list stored, Servers is null and
            // Enumerable.Cast throws ArgumentNullException.
            NewCache.CacheDeployment.Servers.NodesList = new List<ServerNode>(Servers.Cast<ServerNode>());
            

            // Disabled encryption is removed. Enabled encryption with a typed key tries each node
            // in order for a key-encryption key.
            if(NewCache.CacheSettings.Encryption != null)
            {
                if (!NewCache.CacheSettings.Encryption.Enabled)
                {
                    NewCache.CacheSettings.Encryption = null;
                }
                else if (EncryptionField != null)
                {
                    foreach (var server in NewCache.CacheDeployment.Servers.NodesList)
                    {
                        try
                        {
                            // The first node that answers sets EncryptionUtil.KeyEcryptionKey just
                            // before EncryptKey runs, and the loop stops. If every node fails,
                            // only errors are logged and Key keeps its bound value.
                            EncryptionUtil.KeyEcryptionKey = _nodeManager.CreateOrGet((server as ServerNode).IP).GetKEKFromServer(securityModel, cancellationToken);
                            NewCache.CacheSettings.Encryption.Key = EncryptionUtil.EncryptKey(EncryptionField);
                            break;
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex.ToString());
                        }

                    }
                }
            }

            if (NewCache.CacheSettings.PerfCounters == null)
                NewCache.CacheSettings.PerfCounters = new Alachisoft.NCache.Config.Dom.PerfCounters();
            // Performance counters are always enabled, created first when the form sent none.
            NewCache.CacheSettings.PerfCounters.Enabled = true;
            // Reached whenever the cache name was non-empty.
            return true;
        }

        /// <summary>
        /// Answers with a warning at the first node whose cluster port is taken; an empty string
        /// means the port was free on every node. Entries are stripped of their " (name)" suffix
        /// first.
        /// </summary>
        public JsonResult OnPostIsPortAvailable(string[] serverIPs, int clusterport)
        {
            for (int i = 0; i < serverIPs.Length; ++i)
            {
                if (serverIPs[i].Contains('('))
                {
                    serverIPs[i] = serverIPs[i].Split(' ')[0].Trim();
                }


                if (!_nodeManager.CreateOrGet(serverIPs[i]).IsClusterPortAvailableAsync(clusterport, CancellationToken.None).Result)
                {
                    return new JsonResult("This port is already registered on another cluster.\nSpecifying a preregistered port may cause port conflict problems in future.");
                }
            }

            return new JsonResult("");
        }

        /// <summary>
        /// Builds ServerNode objects from client entries, stripping " (name)" suffixes, for the
        /// IsMapUpdatePossible calls.
        /// </summary>
        private ArrayList GetNodeIPs(string[] nodes)
        {
            ArrayList nodeIPs = new ArrayList();
            foreach (string node in nodes)
            {
                if (node.Contains('('))
                {
                    nodeIPs.Add(new ServerNode(node.Split(' ')[0].Trim()));
                }
                else
                {
                    nodeIPs.Add(new ServerNode(node));
                }
            }
            return nodeIPs;
        }
        /// <summary>
        /// Blocks on the node's security map and returns only its Enabled flag. OnPostCheckNode
        /// compares this flag between the new node and the first node.
        /// </summary>
        public bool CheckFromSecurityConfigSecurityEnabled(string NodeIp)
        {
            var node = _nodeManager.CreateOrGet(NodeIp);

            return node.GetSecurityMap(CancellationToken.None).Result.Enabled;
        }
    }
}
