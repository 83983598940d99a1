/*
 * Handles requests from a clustered cache's details page: fetching server log archives, testing
 * and creating persistence stores, checking server platforms, validating and updating the Lucene
 * index path, and saving the page form. Log downloads take two steps. OnPostDownloadServerLogs
 * registers a CancellationTokenSource in nodeManager.downloadTask under a caller-chosen task ID,
 * OnGetCancelRunningTask can cancel it, and OnGetStartDownloading removes the entry and streams
 * the zip from the local temp folder. In this file every access to downloadTask is made under a
 * lock on that dictionary. Store and path handlers walk the server list from GetServerStatus and
 * report results as ConnectionStatus objects instead of throwing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net.Http;

using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager.Pages;

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Config.Dom;
using Utility = Alachisoft.NCache.PremiseProvider.Utility;
using System.Security.Cryptography;
using System.IO;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using System.Threading.Tasks;
using Alachisoft.NCache.Config;
using System.Threading;
using Alachisoft.NCache.Runtime.Exceptions;
using System;
using Alachisoft.NCache.Common.DataPersistence;
using Microsoft.AspNetCore.Hosting.Server;
using System.Net.Mail;
using Newtonsoft.Json;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using System.Runtime.CompilerServices;

namespace QuaroTix.Pages.ClusteredCaches
{
    public partial class DetailsModel : AbstractPageModel
    {
        /// <summary>
        /// Returns false when the ID is not registered, for example after the download failed or
        /// was already cancelled or collected.
        /// </summary>
        public JsonResult OnGetCancelRunningTask(string taskID)
        {
            // The dictionary itself is the lock object, so this check-and-remove cannot interleave
            // with the download and collection handlers that lock the same instance.
            lock(nodeManager.downloadTask)
            {
                if (nodeManager.downloadTask.ContainsKey(taskID))
                {
                    // Cancelling before removing lets the running DownloadLogFilesAsync observe
                    // the token and end with OperationCanceledException.
                    nodeManager.downloadTask[taskID].Cancel();
                    nodeManager.downloadTask.Remove(taskID);
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Returns [true, timestamp] on success, [false, "OperationCanceledException"] when
        /// cancelled, and [false] on any other failure.
        /// </summary>
        public async Task<JsonResult> OnPostDownloadServerLogs(string nodeIP, string downloadtaskID)
        {
            try
            {
                var cacheNode = nodeManager.CreateOrGet(nodeIP);

                var cts = new CancellationTokenSource();

                lock (nodeManager.downloadTask)
                {
                    // With a duplicate task ID, the source registered first is kept, so cancelling
                    // that ID signals the earlier source and not this call's token.
                    if (!nodeManager.downloadTask.ContainsKey(downloadtaskID))
                        nodeManager.downloadTask.Add(downloadtaskID, cts);
                }

                // On success the entry stays in downloadTask; OnGetStartDownloading removes it
                // when the file is collected.
                var timeStampStr = await cacheNode.DownloadLogFilesAsync(nodeIP, cts.Token);

                return new JsonResult(new Object[] { true, timeStampStr });
            }
            catch (OperationCanceledException)
            {
                // No removal is needed here because a cancel comes through OnGetCancelRunningTask,
                // which has already removed the entry.
                return new JsonResult(new Object[] { false, "OperationCanceledException" });
            }
            catch (Exception ex)
            {
                // Other failures remove the entry so a later cancel request for this ID returns
                // false.
                lock (nodeManager.downloadTask)
                {
                    if (nodeManager.downloadTask.ContainsKey(downloadtaskID))
                        nodeManager.downloadTask.Remove(downloadtaskID);
                }

                _logger.LogError(ex, "Exception Occurred While downloading log files form Server: " + nodeIP);
                return new JsonResult(new Object[] { false });
            }
        }

        /// <summary>
        /// Serves temp/NCache-LogFolder/nodeIP/fileName as a zip and clears the task entry first,
        /// so a late cancel for this ID has nothing to cancel.
        /// </summary>
        public IActionResult OnGetStartDownloading(string nodeIP, string fileName, string taskID)
        {
            try
            {
                lock (nodeManager.downloadTask)
                {
                    if (nodeManager.downloadTask.ContainsKey(taskID))
                        nodeManager.downloadTask.Remove(taskID);
                }

                // The trailing separator makes the prefix check below match only this folder and
                // not a sibling such as "NCache-LogFolder2".
                var logRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "NCache-LogFolder")) + Path.DirectorySeparatorChar;
                var appFolder = Path.GetFullPath(Path.Combine(logRoot, nodeIP));

                var filePath = Path.GetFullPath(Path.Combine(appFolder, fileName));
                // Both resolved paths must stay under their parent. For example, fileName
                // "../x.zip" resolves to logRoot/x.zip, which does not start with appFolder plus a
                // separator, so the result is 404.
                if (!appFolder.StartsWith(logRoot, StringComparison.Ordinal)
                    || !filePath.StartsWith(appFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                    || !System.IO.File.Exists(filePath))
                {
                    return NotFound("Zip file not found.");
                }
                // The stream is not disposed here; it is handed to the result, which writes it to
                // the response.
                var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                return new FileStreamResult(stream, "application/zip")
                {
                    FileDownloadName = Path.GetFileName(filePath)
                };
            }
            catch (Exception ex)
            {
                // Any exception, including an open failure on a file locked by another process,
                // becomes a 500 carrying the exception message.
                return StatusCode(500, "An error occurred: " + ex.Message);
            }
        }

        public JsonResult OnPostCheckDirectoryPath(string path)
        {
            return new JsonResult(Helper.CheckOrCreateDirectoryPath(path));
        }

        /// <summary>
        /// Requires ProviderType, StoreName and IsNewPersistenceStore in parameters; a missing key
        /// throws and is reported as FailedStore.
        /// </summary>
        public JsonResult OnPostTestConnection(Dictionary<string, string> parameters, string configId)
        {
            var cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            ArrayList serverList = cacheManager.GetServerStatus(false);

            String strIp = String.Empty;
            CacheNode cacheNode = null;
            PersistenceConnectionTest persistenceConnection = null;
            var status = new Utility.ConnectionStatus();
            bool isPrincipleConnected = true;
            PersistenceProviderType persistenceProviderType = PersistenceProviderType.DBProvider;

            try
            {
                persistenceProviderType = PersistenceProviderTypeUtil.GetPersistenceProvider(parameters["ProviderType"]);

                // Add throws if the posted parameters already contain "CacheServerCount", and that
                // is also reported as a failure.
                parameters.Add("CacheServerCount", serverList.Count.ToString());
                int index = 0;
                foreach (ServerStatus serverStatus in serverList)
                {
                    strIp = serverStatus.NodeIpAndName;
                    var node = nodeManager.CreateOrGet(serverStatus.NodeIP);
                    if (node == null)
                        throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new[] { serverStatus.NodeIpAndName }));

                    var persistenceProviderTestConnection = PersistenceProviderTestConnection.None;

                    // With one server the test runs in None mode and cacheNode stays null, so no
                    // removal follows. With three servers, index 0 tests with
                    // TestStore_With_Present and indexes 1 and 2 with TestStore_Without_Present.
                    if (serverList.Count == 1)
                        persistenceProviderTestConnection = PersistenceProviderTestConnection.None;
                    else
                    {
                        if (index == 0)
                        {
                            persistenceProviderTestConnection = PersistenceProviderTestConnection.TestStore_With_Present;
                            cacheNode = node;
                        }
                        else
                            persistenceProviderTestConnection = PersistenceProviderTestConnection.TestStore_Without_Present;
                    }

                    // Result blocks and wraps failures in AggregateException, which is why the
                    // catch prefers the inner exception's message.
                    persistenceConnection = node.TestPersisenceProviderConnection(this.cancellationToken, persistenceProviderTestConnection,
                        false, parameters["StoreName"], persistenceProviderType, parameters).Result;

                    // An empty connection string from any node stops the loop; a null result does
                    // not stop it.
                    if (persistenceConnection != null && string.IsNullOrWhiteSpace(persistenceConnection.ConnectionString))
                    {
                        isPrincipleConnected = false;
                        break;
                    }

                    ++index;
                }

                // The first node's removal call runs even after a later node failed. Its result
                // overwrites persistenceConnection, so success needs both isPrincipleConnected and
                // a non-empty string from this removal.
                if (cacheNode != null)
                    persistenceConnection = cacheNode.TestPersisenceProviderConnection(this.cancellationToken,
                        PersistenceProviderTestConnection.RemoveStore,
                        false, parameters["StoreName"], persistenceProviderType, parameters).Result;

                if (isPrincipleConnected && persistenceConnection != null && !string.IsNullOrWhiteSpace(persistenceConnection.ConnectionString))
                {
                    status = new Utility.ConnectionStatus()
                    {
                        Status = "TestStore",
                        Message = "Connection with persistence store successfully tested from all server node(s)."
                    };
                }
                else
                {
                    // Thrown into this method's own catch so every failure produces the same
                    // FailedStore status.
                    throw new Exception("Failed to test connection with persistence store.");
                }
            }
            catch (Exception ex)
            {
                // For a new store the first node is asked to remove it, unless the inner error
                // says the store already exists. This call is not awaited.
                if (cacheNode != null && bool.Parse(parameters["IsNewPersistenceStore"])
                    && (ex.InnerException == null || !ex.InnerException.Message.Contains("Persistence store already exists")))
                {
                    cacheNode.TestPersisenceProviderConnection(this.cancellationToken, PersistenceProviderTestConnection.RemoveStore,
                        bool.Parse(parameters["IsNewPersistenceStore"]), parameters["StoreName"], persistenceProviderType, parameters);
                }

                // strIp names the last node attempted, which is the one that failed when the loop
                // broke early.
                _logger.LogError("Failed to test connection with persistence store from server " + strIp + ". Error: " + ex.ToString(), Array.Empty<object>());
                string errorMsg = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                status = new Utility.ConnectionStatus()
                {
                    Status = "FailedStore",
                    Message = "Failed to test connection with peristence store from server " + strIp + ". Error: " + errorMsg
                };
            }
            return new JsonResult(status);
        }

        /// <summary>
        /// Nodes are tried in order until one returns a non-empty connection string; a single
        /// success is enough.
        /// </summary>
        public JsonResult OnPostCreatePersistenceStore(string configId, Dictionary<string, string> parameters)
        {
            var cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;

            String strIp = String.Empty;
            PersistenceConnectionTest persistenceConnection = null;
            ArrayList serverList = cacheManager.GetServerStatus(false);
            var status = new Utility.ConnectionStatus();

            try
            {
                var persistenceType = PersistenceProviderTypeUtil.GetPersistenceProvider(parameters["ProviderType"]);

                foreach (ServerStatus serverStatus in serverList)
                {
                    strIp = serverStatus.NodeIP;
                    var node = nodeManager.CreateOrGet(strIp);
                    if (node == null)
                        throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new[] { strIp }));

                    persistenceConnection = node.CreatePersisenceProvider(this.cancellationToken, false, parameters["StoreName"],
                        persistenceType, parameters).Result;

                    if (persistenceConnection != null && !string.IsNullOrWhiteSpace(persistenceConnection.ConnectionString))
                        break;
                }

                if (persistenceConnection != null && !string.IsNullOrWhiteSpace(persistenceConnection.ConnectionString))
                {
                    var persistenceSettings = new Alachisoft.NCache.Config.NewDom.Persistence.PersistanceProviderSettings();
                    // Encryption and then Base64 is the inverse of the decode-then-decrypt used
                    // when the settings are read back from config.
                    persistenceSettings.ConnectionString = Convert.ToBase64String(EncryptionUtil.Encrypt(persistenceConnection.ConnectionString));
                    persistenceSettings.ProviderType = PersistenceProviderTypeUtil.GetPersistenceProvider(persistenceType);
                    // The settings are parked under the provider key; SetProviderSettingsInConfig
                    // takes them when the page is saved and then clears the entry.
                    Helper.AddCacheObject(Helper.GetUniqueProviderName(ProviderSettingsKey), persistenceSettings);
                    status = new Utility.ConnectionStatus()
                    {
                        Status = "CreateStore",
                        Message = "Persistence Store successfully connected."
                    };
                }
                else
                {
                    // Parking null clears settings left by an earlier successful attempt, so a
                    // save does not pick them up.
                    Helper.AddCacheObject(Helper.GetUniqueProviderName(ProviderSettingsKey), null);
                    throw new Exception("Failed to connect persistence store.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to connect to persistence store from server " + strIp + ". Error: " + ex.ToString(), Array.Empty<object>());
                string errorMsg = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                status = new Utility.ConnectionStatus()
                {
                    Status = "FailedStore",
                    Message = "Failed to connect persistence store from server " + strIp + ". Error: " + errorMsg
                };
                // Every exception path also clears the parked settings.
                Helper.AddCacheObject(Helper.GetUniqueProviderName(ProviderSettingsKey), null);
            }
            return new JsonResult(status);
        }

        /// <summary>
        /// Returns true as soon as any node reports Windows. An unreachable node met before a
        /// Windows node makes the whole answer false.
        /// </summary>
        public JsonResult OnPostCheckServersOSPlatform(string configId)
        {
            var cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            ArrayList serverList = cacheManager.GetServerStatus(false);
            bool isWindows = false;
            try
            {
                foreach (ServerStatus serverStatus in serverList)
                {
                    var node = nodeManager.CreateOrGet(serverStatus.NodeIP);
                    if (node == null)
                        throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new[] { serverStatus.NodeIP }));
                    if(node.GetHostInfo() == OSInfo.Windows)
                    {
                        isWindows = true;
                        break;
                    }
                    isWindows = false;
                }
            }
            catch
            {
                isWindows = false;
            }
            return new JsonResult(isWindows);
        }

        /// <summary>
        /// The cache name is appended unless the path already ends with it; for cache "demo",
        /// "D:\\index" becomes "D:\\index\\demo", and the adjusted path is returned to the client.
        /// </summary>
        public JsonResult OnPostValidatePath(string path, string configId)
        {
            ClusterCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            ArrayList serverList = cacheManager.GetServerStatus(false);
            String strIp = string.Empty;
            try
            {
                if(!path.EndsWith(cacheManager.CacheName))
                    path = Path.Combine(path, cacheManager.CacheName);

                foreach (ServerStatus serverStatus in serverList)
                {
                    strIp = serverStatus.NodeIP;
                    var node = NodeManager.Instance.CreateOrGet(strIp);
                    if (node == null)
                        throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AVAILABLE, new[] { strIp }));

                    // Wait blocks per node; the first node that rejects the path stops the loop,
                    // and its IP appears in the message.
                    node.ValidateLucenePath(this.cancellationToken, path).Wait();
                }
                return new JsonResult(new Utility.ConnectionStatus() { 
                    Status = "IndexPathValidated", Message = "Index Path Validated on all Server node(s).", path = path
                });
            }
            catch (Exception e)
            {
                _logger.LogError("Error occur during index path validation at server " + strIp + ". Error: " + e.ToString(), Array.Empty<object>());
                return new JsonResult(new Utility.ConnectionStatus(){
                    Status = "ValidationFailed",
                    Message = "Error occur during index path validation at server " + strIp + ". Error: " + e.Message
                });
            }
        }

        /// <summary>
        /// Sets the first parameter of every module named "lucene-net-4.8" to the new path; a
        /// module with no parameters throws and yields UpdateFailed.
        /// </summary>
        public JsonResult OnPostUpdateLuceneIndexPath(string path, string configId)
        {
            try
            {
                ClusterCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                ArrayList serverList = cacheManager.GetServerStatus(false);

                Alachisoft.NCache.Config.NewDom.CacheServerConfig configuration = cacheManager.CacheSettings;
                foreach (Alachisoft.NCache.Config.Dom.Module module in configuration.CacheSettings.Modules.ExternalModules)
                {
                    if (module.ModuleName.Equals("lucene-net-4.8"))
                    {
                        module.Parameters[0].ParamValue = path;
                    }
                }

                // The IPs are wrapped as ServerNode objects because IsMapUpdatePossible takes the
                // whole node list.
                var nodes = GetNodeIPs(serverList);

                foreach (Alachisoft.NCache.Config.NewDom.ServerNode node in nodes)
                {
                    // The return value of this check is ignored, so only an exception stops the
                    // update.
                    NodeManager.Instance.IsMapUpdatePossible(configuration.Name, configuration.CacheSettings.CacheTopology.Topology, nodes, node.IP, path, this.cancellationToken);
                }

                // The configuration apply is not awaited, so IndexPathUpdated is returned before
                // it completes and its errors do not reach the catch.
                cacheManager.ApplyConfigurationAsync(this.securityModel, this.cancellationToken, false, true);
                return new JsonResult(new Utility.ConnectionStatus()
                {
                    Status = "IndexPathUpdated",
                    Message = "Index Path Updated on all Server node(s)."
                });
            }
            catch (Exception e)
            {
                _logger.LogError("Error occur during index path update. Error: " + e.ToString(), Array.Empty<object>());
                return new JsonResult(new Utility.ConnectionStatus()
                {
                    Status = "UpdateFailed",
                    Message = "Error occur during index path update. Error: " + e.Message
                });
            }
        }

        /// <summary>
        /// Configuration synchronization is validated first; any code other than Success sends the
        /// user to SyncConfig without applying anything.
        /// </summary>
        public ActionResult OnPost()
        {
            string configId = CacheConfig.ConfigID;
            string clientConfigId = ClientCacheConfig.ConfigID;

            ClusterCacheManager cacheManager = SessionCacheManager.GetCacheManager(CacheConfig.ConfigID) as ClusterCacheManager;

            ValidationInfo info = cacheManager.ValidateConfigSynchronization(this.cancellationToken);
            if (info.validationCode != (int)ValidationCodes.Success)
            {
                return RedirectToPage("../SyncConfig",
                    new { validationCode = info.validationCode.ToString(), cacheId = configId, cacheName = CacheConfig.Name });
            }

            // Hot-apply settings are copied into the config before the hot apply starts; the apply
            // task is not awaited.
            if (IsHotApply)
            {
                ApplyHotApplicableAdvanced();
                cacheManager.ApplyHotConfigurationAsync(this.securityModel, this.cancellationToken);
            }
            else if(StoreTypeUtil.IsDistributedLucene(cacheManager.CacheSettings.Store))
            {
                // Set to true only when the form posts a non-zero port that differs from the
                // current cluster TCP port. For example, current 7800 and posted 7801 gives true,
                // while a posted 0 or 7800 gives false.
                bool shutdownBalSize = false;
                try
                {
                    int port = int.Parse(Request.Form["cluster-port-change"]);
                    if (port != 0 && port != cacheManager.CacheSettings.CacheSettings.CacheTopology.ClusterSettings.Channel.TcpPort)
                        shutdownBalSize = true;
                }
                catch (Exception)
                {
                    // A missing or non-numeric port redirects back to the details page without
                    // saving.
                    return this.RedirectToDetailsPage(configId, clientConfigId);
                }
                ApplyAdvancedConfiguration(configId);
                // The flag is passed as the last argument to ApplyConfigurationAsync, and the task
                // is not awaited.
                cacheManager.ApplyConfigurationAsync(this.securityModel, this.cancellationToken, false, shutdownBalSize);
            }
            else
            {
                ApplyAdvancedConfiguration(configId);
                // Non-Lucene stores always pass false for that last argument.
                cacheManager.ApplyConfigurationAsync(this.securityModel, this.cancellationToken, false, false);
            }
            return RedirectToDetailsPage(configId, clientConfigId);
        }
    }
}
