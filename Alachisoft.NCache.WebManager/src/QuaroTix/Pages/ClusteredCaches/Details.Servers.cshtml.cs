/*
 * Razor page handlers for a clustered cache's server list, each answering a post with a
 * JsonResult. Every handler looks up a ClusterCacheManager from SessionCacheManager by configId
 * and, for node work, a CacheNode from nodeManager.CreateOrGet. It then blocks on the manager's or
 * node's async calls with Wait or Result, so the nodes in a batch are handled one after another.
 * The shared securityModel, cancellationToken and _logger carry the caller's credentials and
 * logging into every call. Batch handlers collect one message per node address in a dictionary,
 * but a SecurityException on any node ends the whole batch at once with a "securityException"
 * pair.
 */
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Licensing;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.WebManager.Pages;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using QuaroTix.Handler;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaroTix.DataSource.Models;
namespace QuaroTix.Pages.ClusteredCaches
{
    public partial class DetailsModel : AbstractPageModel
    {
        /// <summary>
        /// Adds server ip to the cluster only after these checks pass, in this order: licence
        /// edition, matching security setting, availability text containing "Success", persistence
        /// store reachability, configuration sync, foreign config ID, maintenance mode, duplicate
        /// IP and Lucene path. A failed check returns early as an "Error:" string or a
        /// "validationexception" pair and leaves the configuration alone. An exception that reaches
        /// the general catch calls RemoveServerNodeFromConfig.
        /// </summary>
        public JsonResult OnPostAddNode(string ip, string configId, string cacheName)
        {
            // Holds the availability message. When it lacks "Success", the block below is skipped
            // and this text is what the client receives.
            string str = "";
            ClusterCacheManager clusteredManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            // Declared outside the try so the general catch can use its IP. It is still null if
            // CreateOrGet threw, and the catch then falls back to the raw ip.
            CacheNode node = null;
            try
            {
                node = nodeManager.CreateOrGet(ip);
                // The licence is read before the availability check, and Result blocks until the
                // node answers.
                ServerLicenseInfo serverLicenseInfo = node.GetServerLicenseInfoAsync(cancellationToken, true).Result;
                str = QuaroTix.Handler.CacheHandler.CheckServerNodeAvailability(node, _logger, securityModel, cacheName);

                // The node is refused only when both tests fail. An Enterprise licence passes
                // whatever its edition ID, and a non-Enterprise licence passes only if its edition
                // ID contains "NC-ENTO".
                if (serverLicenseInfo.LicenseType != LicenseManager.LicenseType.Enterprise && !serverLicenseInfo.EditionID.Contains("NC-ENTO"))
                {
                    return new JsonResult("Error: Cannot register cluster cache on client or developer installation.");
                }

                // Only the first configured server is compared. If that entry is not a
                // NewDom.ServerNode, the cast yields null and the security comparison is skipped.
                var configuredNode = (clusteredManager.CacheSettings.CacheDeployment.Servers.NodesList[0] as Alachisoft.NCache.Config.NewDom.ServerNode);
                // A mismatch in either direction rejects the node: enabled on the cluster but not
                // on the new node, or the reverse.
                if (configuredNode != null && CheckFromSecurityConfigSecurityEnabled(configuredNode.IP) != CheckFromSecurityConfigSecurityEnabled(ip))
                {
                    return new JsonResult("Error: Ensure the security settings of the new node match those of the existing cluster nodes before addition.");
                }

                // This is a substring test, so any availability text that contains "Success" lets
                // the add proceed.
                if (str.Contains("Success"))
                {
    // Only distributed caches with persistence need the new node to reach the store, using the
    // cache's own provider type, store name and connection string.
    if (StoreTypeUtil.IsDistributedCacheWithPersistence(clusteredManager.CacheSettings.Store))
                    {
                        try
                        {
                            PersistenceProviderType persistenceTypeProvider = PersistenceProviderTypeUtil.GetPersistenceProvider((clusteredManager.CacheSettings).CacheSettings.DataPersistence.PersistanceProviderSetting.ProviderType);
                            string dbDbName = (clusteredManager.CacheSettings).CacheSettings.DataPersistence.StoreName;
                            string connString = (clusteredManager.CacheSettings).CacheSettings.DataPersistence.PersistanceProviderSetting.ConnectionString;
                            node.TestNodeConnectionWithPersisenceProvider(cancellationToken, dbDbName, persistenceTypeProvider, connString, clusteredManager.CacheName).Wait();
                        }
                        catch (Exception ex)
                        {
                            // Wait wraps the remote failure in an AggregateException, so the inner
                            // message is preferred for the text shown to the user.
                            string mssg = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                            _logger.LogError($" Failed to test connection with persistence store from server {ip}. Error: {ex}");
                            // Rethrowing sends this into the general catch below, which logs it,
                            // removes the node from the configuration and returns the message.
                            throw new Exception(" Failed to test connection with persistence store from server " + ip + ". Error: " + mssg);
                        }
                    }
                    // The existing servers must be in sync before membership changes. The client
                    // receives the whole ValidationInfo under the "validationexception" key.
                    ValidationInfo validationInfo = clusteredManager.ValidateConfigSynchronization(cancellationToken);
                    if (validationInfo.validationCode != (int)ValidationCodes.Success)
                    {
                        return new JsonResult(new KeyValuePair<string, ValidationInfo>("validationexception", validationInfo));
                    }

                    // Reads the config ID the candidate node already holds, if any, to detect that
                    // it is registered for a different cache.
                    Task<ConfigurationVersion> configurationVersionTask = clusteredManager.GetConfigurationVersion(node, cancellationToken);
                    configurationVersionTask.Wait();

                    // If cluster config ID is not null then compare cluster configID with cache manager Config ID
                    if (configurationVersionTask.Result?.ConfigID != null && clusteredManager.ConfigId != configurationVersionTask.Result.ConfigID)
                    {
                        var error = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_ALREADY_REGISTERED, new string[] { node.GetNodeIpAndName() });
                        _logger.LogError(error, ip);
                        return new JsonResult("Error: " + error);
                    }

                    // Under maintenance mode the handler answers true and the node is not added.
                    if (clusteredManager.IsMaintenanceMode())
                    {
                        return new JsonResult(true);
                    }

                  
                    // This is checked only after the remote checks above. A known IP is answered
                    // with NODE_ALREADY_ADDED instead of adding a second entry.
                    if (clusteredManager.IsNodeAlreadyAdded(node.IP))
                    {
                        var error = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_ALREADY_ADDED, new string[] { node.GetNodeIpAndName() });

                        _logger.LogError(error, ip);
                        return new JsonResult("Error: " + error);
                    }
                    // For distributed Lucene caches, the first parameter of each "lucene-net-4.8"
                    // module is validated as a path on the new node. A failure returns from the
                    // inner catch, so the outer catch and its configuration cleanup are not
                    // reached.
                    if (StoreTypeUtil.IsDistributedLucene(clusteredManager.CacheSettings.Store))
                    {
                        foreach (var module in (clusteredManager.CacheSettings).CacheSettings.Modules.ExternalModules)
                        {
                            if (module.ModuleName.Equals("lucene-net-4.8"))
                            {
                                try
                                {
                                    node.ValidateLucenePath(cancellationToken, module.Parameters[0].ParamValue).Wait();
                                }
                                catch (Exception error)
                                {
                                    _logger.LogError(error.Message, ip);
                                    return new JsonResult("Error: " + error.Message);
                                }
                            }
                        }
                    }
                    // Wait throws if the add fails or is cancelled. That lands in the general
                    // catch, which removes the node from the configuration again.
                    Task addServerNodeAsync = clusteredManager.AddServerNodeAsync(node.IP, securityModel, cancellationToken);

                    addServerNodeAsync.Wait();
                    if (addServerNodeAsync.IsCompletedSuccessfully)
                    {
                        // Licence info is fetched again after the add, this time without the extra
                        // flag, to build the status text for the new row.
                        string licenseStatus = Helper.GetLicenseStatusMessage(node.GetServerLicenseInfoAsync(cancellationToken).Result);
                        var serverResponse = new ServerStatus();
                        serverResponse.OSPlatform = node.GetHostInfo().ToString();
                        serverResponse.LicenseStatus = licenseStatus;
                        return new JsonResult(new KeyValuePair<string, ServerStatus>("Node added to ", serverResponse));
                    }
                }
            }

            catch (SecurityException ex)
            {
                // A SecurityException from any node call returns without removing the node from
                // the configuration. The user name is quoted when a security model exists and left
                // empty otherwise.
                string mssg = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", ip });
                _logger.LogError(mssg);
                return new JsonResult(new KeyValuePair<string, string>("securityException", mssg));
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message, ip);
                //remove node from all config that may/may not have been added
                clusteredManager.RemoveServerNodeFromConfig(node != null ? node.IP : ip);
                // The raw exception message, with no "Error:" prefix, is what the client receives
                // here.
                return new JsonResult(e.Message);
            }
            // Reached when the availability check did not report "Success", returning that message
            // unchanged.
            return new JsonResult(str);
        }

        private void TestNodeAccessToDatabase(CacheNode node)
        {
        }

        /// <summary>
        /// Removes each listed node after authorizing it, checking configuration sync and stopping
        /// the cache on it. Non-security errors during these steps are recorded, but removal is
        /// still attempted, so an unreachable node can still leave the configuration.
        /// </summary>
        public JsonResult OnPostRemoveNode(string[] nodesToRemove, string configId, string cacheName, bool forcefullyStop, bool removePersistedData)
        {
            // Maps each node address to "Node removed from " or to an "Error:" message.
            Dictionary<string, string> resultResponsePerServer = new Dictionary<string, string>();
            bool isOwnNode = false;
            var session = SessionCacheManager;
            foreach (var i_nodeToRemove in nodesToRemove)
            {
                isOwnNode = false;
                try
                {
                    // The manager is looked up again for each node.
                    var clusterCacheManager = session.GetCacheManager(configId) as ClusterCacheManager;
                    var node = nodeManager.CreateOrGet(i_nodeToRemove);
                    try
                    {
                        //security check
                        if (node.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result == false)
                        {
                            // Caught by the inner SecurityException handler, which returns at
                            // once. Nodes earlier in the array have already been removed.
                            throw new SecurityException();
                        }

                        ValidationInfo validationInfo = clusterCacheManager.ValidateConfigSynchronization(cancellationToken);
                        if (validationInfo.validationCode != (int)ValidationCodes.Success)
                        {
                            // CACHE_REGISTERED_ANY_NODE is tolerated only when it names the node being removed.
                            // The node's own out-of-sync state is no reason to block its removal.
                            if (validationInfo.validationCode == ErrorCodes.Communication.CACHE_REGISTERED_ANY_NODE)
                            {
                                if (i_nodeToRemove.Equals(validationInfo.Node))
                                {
                                    // isOwnNode is reset for each node, so only this node skips
                                    // the maintenance check and the stop.
                                    isOwnNode = true;
                                }
                            }
                            else
                            {
                                // Any other validation failure ends the whole request before this
                                // node is stopped or removed.
                                return new JsonResult(new KeyValuePair<string, ValidationInfo>("validationexception", validationInfo));
                            }
                        }
                        if (!isOwnNode)
                        {
                            if (clusterCacheManager.IsMaintenanceMode())
                            {
                                // Maintenance mode answers true before this node is stopped or
                                // removed. Nodes earlier in the array stay removed.
                                return new JsonResult(true);
                            }
                            // forcefullyStop picks StopServerNodeAsync over
                            // StopServerNodeGracefulAsync. Both receive the same node, credentials
                            // and final true argument.
                            if (forcefullyStop)
                            {
                                clusterCacheManager.StopServerNodeAsync(i_nodeToRemove, securityModel, cancellationToken, true);
                            }
                            else
                            {
                                clusterCacheManager.StopServerNodeGracefulAsync(i_nodeToRemove, securityModel, cancellationToken, true);
                            }
                        }
                    }

                    catch (SecurityException ex)
                    {
                        string mssg = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", i_nodeToRemove });
                        _logger.LogError(mssg);
                        return new JsonResult(new KeyValuePair<string, string>("securityException", mssg));
                    }
                    catch (Exception e)
                    {
                        // A refused connection is neither logged nor recorded, so an unreachable
                        // node is reported only by the outcome of the removal that follows.
                        if (!e.Message.Contains("No connection could be made because the target machine actively refused it"))
                        {
                            _logger.LogError(e.Message, i_nodeToRemove);
                            // If the removal below then succeeds, its "Node removed from " result
                            // replaces this error under the same key.
                            resultResponsePerServer.Add(i_nodeToRemove, "Error: " + e.Message);
                        }
                    }

                    // Runs after the stop attempt whether or not it raised a non-security error.
                    // Wait throws on failure, and the outer catch turns that into an immediate
                    // error response.
                    var task = clusterCacheManager.RemoveServerNodeAsync(i_nodeToRemove, securityModel, cancellationToken, removePersistedData);
                    task.Wait();
                    if (task.IsCompletedSuccessfully)
                    {
                        // Uses the indexer, not Add, so an earlier stop error for this node is
                        // overwritten instead of raising a duplicate-key exception.
                        resultResponsePerServer[i_nodeToRemove] = "Node removed from ";
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message, i_nodeToRemove);
                    // Any failure here ends the request and discards the messages collected for
                    // earlier nodes.
                    return new JsonResult("Error: " + e.Message);
                }
            }
            // Serialized as a JSON object keyed by node address.
            return new JsonResult(resultResponsePerServer);
        }
        /// <summary>
        /// Starts the cache on each listed node in turn. For each node it records "started on
        /// node", a CACHE_NOT_REGISTERED message or the exception text.
        /// </summary>
        public JsonResult OnPostStartNode(string[] nodesToStart, string configId, string cacheName)
        {
            Dictionary<string, string> resultResponsePerServer = new Dictionary<string, string>();
            ClusterCacheManager tempSession = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            // Under maintenance mode only single-node requests go further. A request for two nodes
            // is refused here, while a request for one node goes on to the per-node check below.
            if (tempSession.IsMaintenanceMode() && nodesToStart.Length > 1)
            {
                return new JsonResult(Constants.ClusterUnderMaintenance);
            }


            Task task;
            List<Task> tasksArray = new List<Task>();
            foreach (var i_nodeToStart in nodesToStart)
            {
                try
                {
                    var node = nodeManager.CreateOrGet(i_nodeToStart);

                    //security check
                    if (node.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result == false)
                    {
                        throw new SecurityException();
                    }

                    // The cache must already be registered on the node. Otherwise a
                    // CACHE_NOT_REGISTERED message is recorded and the loop moves to the next
                    // node.
                    if (node.IsCacheAlreadyExistAsync(cacheName, cancellationToken).Result)
                    {                        
                        // With maintenance mode on, CheckMaintenanceModeOnNodeStartStop decides
                        // whether this particular node may be started. A refusal ends the request.
                        if (tempSession.IsMaintenanceMode() && !tempSession.CheckMaintenanceModeOnNodeStartStop(i_nodeToStart))
                        {
                            return new JsonResult(Constants.ClusterUnderMaintenance);
                        }
                        task = tempSession.StartServerNodeAsync(i_nodeToStart, securityModel, cancellationToken, _logger);
                        // Waiting here makes the starts run one after another. A failed start
                        // throws into the general catch, and its message is recorded under the
                        // node.
                        task.Wait();



                        // Only tasks that have already finished reach this list.
                        tasksArray.Add(task);

                        if (task.IsCompletedSuccessfully)
                        {
                            resultResponsePerServer.Add(i_nodeToStart, "started on node");
                        }
                    }
                    else
                    {
                        var message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_NOT_REGISTERED, new string[] { cacheName, i_nodeToStart });
                        resultResponsePerServer.Add(i_nodeToStart, message);
                        _logger.LogError(message);
                    }
                }
                catch (SecurityException ex)
                {
                    string mssg =  ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", i_nodeToStart}) ;
                    _logger.LogError(mssg);
                    return new JsonResult(new KeyValuePair<string, string>("securityException", mssg));
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message, i_nodeToStart);
                    // Unlike a security failure, any other error keeps the loop going with the
                    // remaining nodes.
                    resultResponsePerServer.Add(i_nodeToStart, e.Message);
                }
            }
            Task.WhenAll(tasksArray.ToArray());
            return new JsonResult(resultResponsePerServer);
        }
        /// <summary>
        /// Stops the cache on each listed node under the same authorization, registration and
        /// maintenance-mode rules as starting. For each node it records "stopped on node", a
        /// CACHE_NOT_REGISTERED message or the exception text.
        /// </summary>
        public JsonResult OnPostStopNode(string[] nodesToStop, string configId, string cacheName)
        {
            Dictionary<string, string> resultResponsePerServer = new Dictionary<string, string>();
            ClusterCacheManager cacheManager;
            var session = SessionCacheManager;
            cacheManager = session.GetCacheManager(configId) as ClusterCacheManager;

            // As when starting, only one node may be stopped per request during maintenance.
            if (cacheManager.IsMaintenanceMode() && nodesToStop.Length > 1)
            {
                return new JsonResult(Constants.ClusterUnderMaintenance);
            }


            // iterating through nodes to start or stop cache on it
            foreach (var i_nodeToStop in nodesToStop)
            {
                try
                {
                    var node = nodeManager.CreateOrGet(i_nodeToStop);
                    //security check
                    if (node.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result == false)
                    {
                        throw new SecurityException();
                    }

                    if (node.IsCacheAlreadyExistAsync(cacheName, cancellationToken).Result)
                    {                        
                        if (cacheManager.IsMaintenanceMode() && !cacheManager.CheckMaintenanceModeOnNodeStartStop(i_nodeToStop))
                        {
                            return new JsonResult(Constants.ClusterUnderMaintenance);
                        }

                        // The manager is fetched from the session again before stopping, replacing
                        // the instance used for the maintenance check above.
                        cacheManager = session.GetCacheManager(configId) as ClusterCacheManager;

                        // This is the plain stop, with no graceful or forced variant chosen by the
                        // caller. Wait throws on failure into the general catch.
                        Task task = cacheManager.StopServerNodeAsync(i_nodeToStop, securityModel, cancellationToken);
                        task.Wait();
                        if (task.IsCompletedSuccessfully)
                        {
                            resultResponsePerServer.Add(i_nodeToStop, "stopped on node");
                        }
                    }
                    else
                    {
                        var message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_NOT_REGISTERED, new string[] { cacheName, i_nodeToStop });
                        resultResponsePerServer.Add(i_nodeToStop, message);
                        _logger.LogError(message);
                    }
                }
                catch (SecurityException ex)
                {
                    string mssg = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" +securityModel.UserName + "'", i_nodeToStop });
                    _logger.LogError(mssg);
                    return new JsonResult(new KeyValuePair<string, string>("securityException", mssg));
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message, i_nodeToStop);
                    // The error is recorded under the node and the loop continues.
                    resultResponsePerServer.Add(i_nodeToStop, e.Message);
                }
            }
            return new JsonResult(resultResponsePerServer);
        }

        /// <summary>
        /// Takes dumps of the service named serviceName on each listed node after authorizing it.
        /// Unlike the cache dump handler below, it does not require the cache to be registered on
        /// the node.
        /// </summary>
        public JsonResult OnPostTakeServiceDumps(string[] nodesToRestart, string configId, string serviceName)
        {
            var resultResponseMessage = new Dictionary<string, string>();
            var session = SessionCacheManager;
            foreach (var i_nodeToRestart in nodesToRestart)
            {
                try
                {
                    CacheNode node = nodeManager.CreateOrGet(i_nodeToRestart);
                    //security check
                    if (node.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result == false)
                    {
                        throw new SecurityException();
                    }
                    // The manager is resolved inside the loop's try, so a lookup failure is
                    // recorded against that node instead of ending the request.
                    ClusterCacheManager manager = session.GetCacheManager(configId) as ClusterCacheManager;
                    Task task = manager.TakeServiceDumps(serviceName, i_nodeToRestart, securityModel, cancellationToken);
                    task.Wait();
                    if (task.IsCompletedSuccessfully)
                    {
                        resultResponseMessage.Add(i_nodeToRestart, "dump taken on node");
                    }
                }
                catch (SecurityException ex)
                {
                    string mssg = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", i_nodeToRestart });
                    _logger.LogError(mssg);
                    return new JsonResult(new KeyValuePair<string, string>("securityException", mssg));
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message, i_nodeToRestart);
                    resultResponseMessage.Add(i_nodeToRestart, e.Message);
                }
            }
            return new JsonResult(resultResponseMessage);
        }
        /// <summary>
        /// Takes cache dumps on each listed node where the cache is registered. For each node it
        /// reports "dump taken on node", a CACHE_NOT_REGISTERED message or the exception text.
        /// </summary>
        public JsonResult OnPostTakeCacheDumps(string[] nodesToRestart, string configId, string cacheName)
        {
            var resultResponseMessage = new Dictionary<string, string>();
            var session = SessionCacheManager;
            foreach (var i_nodeToRestart in nodesToRestart)
            {
                try
                {
                    CacheNode node = nodeManager.CreateOrGet(i_nodeToRestart);
                    //security check
                    if (node.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result == false)
                    {
                        throw new SecurityException();
                    }
                    // Nodes that do not have the cache registered are reported rather than dumped.
                    if (node.IsCacheAlreadyExistAsync(cacheName, cancellationToken).Result)
                    {
                        ClusterCacheManager manager = session.GetCacheManager(configId) as ClusterCacheManager;
                        Task task = manager.TakeDumps(i_nodeToRestart, securityModel, cancellationToken);
                        task.Wait();
                        if (task.IsCompletedSuccessfully)
                        {
                            resultResponseMessage.Add(i_nodeToRestart, "dump taken on node");
                        }
                    }
                    else
                    {
                        var message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_NOT_REGISTERED, new string[] { cacheName, i_nodeToRestart });
                        resultResponseMessage.Add(i_nodeToRestart, message);
                        _logger.LogError(message);
                    }
                }
                catch (SecurityException ex)
                {
                    string mssg = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", i_nodeToRestart });
                    _logger.LogError(mssg);
                    return new JsonResult(new KeyValuePair<string, string>("securityException", mssg));
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message, i_nodeToRestart);
                    resultResponseMessage.Add(i_nodeToRestart, e.Message);
                }
            }
            return new JsonResult(resultResponseMessage);
        }

        /// <summary>
        /// Restart the Cache on the nodes
        /// </summary>
        public JsonResult OnPostRestartNode(string[] nodesToRestart, string configId, string cacheName)
        {
            var resultResponseMessage = new Dictionary<string, string>();
            var session = SessionCacheManager;
            foreach (var i_nodeToRestart in nodesToRestart)
            {
                try
                {

                    CacheNode node = nodeManager.CreateOrGet(i_nodeToRestart);
                    //security check
                    if (node.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result == false)
                    {
                        throw new SecurityException();
                    }
                    // Follows the same flow as the dump handlers. It authorizes the node, requires
                    // the cache on it, then waits for RestartServerNodeAsync, keying each result
                    // by node address.
                    if (node.IsCacheAlreadyExistAsync(cacheName, cancellationToken).Result)
                    {
                        ClusterCacheManager manager = session.GetCacheManager(configId) as ClusterCacheManager;
                        Task task = manager.RestartServerNodeAsync(i_nodeToRestart, securityModel, cancellationToken);
                        task.Wait();

                        if (task.IsCompletedSuccessfully)
                        {
                            resultResponseMessage.Add(i_nodeToRestart, "restarted on node");
                        }
                    }
                    else
                    {
                        var message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_NOT_REGISTERED, new string[] { cacheName, i_nodeToRestart });
                        resultResponseMessage.Add(i_nodeToRestart, message);
                        _logger.LogError(message);
                    }
                }
                catch (SecurityException ex)
                {
                    string mssg = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new string[] { securityModel == null ? "" : "'" + securityModel.UserName + "'", i_nodeToRestart });
                    _logger.LogError(mssg);
                    return new JsonResult(new KeyValuePair<string, string>("securityException", mssg));
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message, i_nodeToRestart);
                    resultResponseMessage.Add(i_nodeToRestart, e.Message);
                }
            }
            return new JsonResult(resultResponseMessage);
        }


        /// <summary>
        /// The limit is in bytes, so uploads of up to 100,000,000 bytes, about 95 MiB, are
        /// accepted.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostExtractAssembly(IFormFile file, string implementationName)
        {
            try
            {
                // ExtractFile returns a pair whose Value lists what was found for
                // implementationName. An empty list falls through to the final "No Suitable
                // Implementation Found." reply.
                var resultKVPair = Helper.ExtractFile(file, implementationName);
                if (resultKVPair.Value.Count > 0)
                {
                    return new JsonResult(resultKVPair);
                }
            }
            catch (TypeInitializationException e)
            {
                // A TypeInitializationException is reported to the user as JAVA_HOME not being
                // set, and the full exception goes only to the log.
                _logger.LogError(e.ToString());
                return new JsonResult("JAVA_HOME Environment Variable is not set.. See logs for details.");
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                // The two edition-mismatch messages reach the client verbatim. Any other failure
                // gets a generic reply, and the details stay in the log.
                if (e.Message.Contains("Error: The server-side code you're attempting to deploy is not compatible with NCache Java Edition.") || e.Message.Contains("Error: The server-side code you're attempting to deploy is not compatible with NCache .NET Edition."))
                {
                    return new JsonResult(e.Message);
                }
                return new JsonResult("No Suitable Implementation Found. See logs for details.");

            }
            return new JsonResult("No Suitable Implementation Found.");
        }
        /// <summary>
        /// Reports which servers lack JAVA_HOME, but only for uploads whose names end with ".jar"
        /// or ".class". EndsWith is case-sensitive here, so a ".JAR" name is not checked. Other
        /// files, and servers that all have JAVA_HOME set, both produce a null message.
        /// </summary>
        public JsonResult OnPostVerifyIsJavaHomeSet(IFormFile file, string configId)
        {
            string resultMsg = null;
            try
            {
                if (file.FileName.EndsWith(".jar") || file.FileName.EndsWith(".class"))
                {
                    var session = SessionCacheManager;

                    var cacheManager = session.GetCacheManager(configId) as ClusterCacheManager;
                    IList<Alachisoft.NCache.Config.NewDom.ServerNode> nodesWithJavaNotSetList = cacheManager.GetServersWithJavaHomeNotSet();
                    if (nodesWithJavaNotSetList.Count > 0)
                    {
                        resultMsg = "JAVA_HOME Environment Variable is not set on following Server Nodes: ";

                        // Builds a comma-separated list with no spaces. For servers A and B the
                        // message ends with "Nodes: A,B".
                        for (int i = 0; i < nodesWithJavaNotSetList.Count; i++)
                        {
                            resultMsg = resultMsg + nodesWithJavaNotSetList[i].IP;
                            if (i < nodesWithJavaNotSetList.Count - 1)
                            {
                                resultMsg = resultMsg + ",";
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                // On failure the exception message is returned with " . See logs for details."
                // appended.
                return new JsonResult(e.Message + " . See logs for details.");
            }

            return new JsonResult(resultMsg);
        }


        /// <summary>
        /// Uses the same 100,000,000-byte limit as assembly extraction.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostDeployLibraries(List<IFormFile> files, string configId)
        {

            try
            {
                // The manager is passed on as returned, without a cast to ClusterCacheManager.
                // Helper.DeployLibraries does the deployment itself.
                var cacheManager = SessionCacheManager.GetCacheManager(configId);
                Helper.DeployLibraries(files, cacheManager, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error occurred while deploying provider" + ex);
                // The exception message is the reply, and an empty string means success, so the
                // client tells the two apart by emptiness.
                return new JsonResult(ex.Message);
            }
            return new JsonResult("");
        }

        /// <summary>
        /// Saves performance monitor logs for each listed node, or for client nodes when
        /// isClientNodes is set, under the configured path.
        /// </summary>
        public JsonResult OnPostSavePerfmonLogs(string[] nodeIPs, string configId, bool isClientNodes)
        {
            string perfmonLogPath = DataContext.GetManagerSettings("PerfmonLogsPath");
            // An empty "PerfmonLogsPath" setting falls back to Constants.PERFMON_DUMP_PATH. False
            // is returned only if that fallback is empty too.
            if (perfmonLogPath.Equals(string.Empty))
            {
                perfmonLogPath = Constants.PERFMON_DUMP_PATH;
            }

            if (string.IsNullOrEmpty(perfmonLogPath))
            {
                return new JsonResult(false);
            }

            // A fresh default token never signals cancellation. This local also hides the shared
            // cancellationToken for the rest of the method.
            CancellationToken cancellationToken = new CancellationToken();

            ClusterCacheManager cacheManager;
            var session = SessionCacheManager;
            foreach (var i_nodeToStop in nodeIPs)
            {
                try
                {
                    cacheManager = session.GetCacheManager(configId) as ClusterCacheManager;
                    // A failure on one node is only logged and the loop continues. Once a path is
                    // found, the handler returns true whatever happened on the nodes.
                    cacheManager.SavePerfmonLogs(i_nodeToStop, perfmonLogPath, isClientNodes, cancellationToken);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Exception Occurred While Saving Perfmon Logs for Cache Against ConfigID {0}", configId);
                }
            }

            return new JsonResult(true);
        }

    }
}
