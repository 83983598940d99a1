/*
 * Razor page handlers for a clustered cache's details page answer AJAX posts with JSON, and every
 * awaited call is blocked on with Wait, Result or GetAwaiter().GetResult(). Some handlers act at
 * once: they toggle the client cache, start, restart or stop services on nodes, stop a server node
 * for maintenance or gracefully, and ask nodes to refresh a dataset. Others only stage settings in
 * the session. Read-through and write-through providers, custom dependency providers and
 * cache-loader parameters are each kept as a serialized two-level dictionary, keyed first by cache
 * config id and then by provider or parameter name. Each staging handler deserializes that
 * dictionary, changes it, and writes the whole thing back. Add handlers return false when their
 * session key is absent, so the key must already be in the session before they can record
 * anything.
 */
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.NotificationHandling;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.Runtime.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using QuaroTix.Pages;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Microsoft.Extensions.Localization;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.PremiseProvider.Model;
using Microsoft.Extensions.Configuration;

namespace QuaroTix.Pages.ClusteredCaches
{
    public partial class DetailsModel: Alachisoft.NCache.WebManager.Pages.AbstractPageModel
    {
        /// <summary>
        /// Gets the cluster manager for configId and sets its client cache on or off, reporting a
        /// localized success or failure message. The notification parameters are built before the
        /// try, so both outcomes name the same client cache and cache. If the manager is not a
        /// ClusterCacheManager, the as-cast yields null. The call below then throws inside the try,
        /// so the caller gets the failure message with empty names.
        /// </summary>
        public JsonResult OnPostSetClientCacheEnabled(string configId, bool enabled)
        {
            var clusterCacheManager = SessionCacheManager.GetCacheManager(configId) as Alachisoft.NCache.PremiseProvider.ClusterCacheManager;
            var clientCacheNotificationParameters = ClientCacheNotificationParameters(clusterCacheManager);
            try
            {
                // Wait rethrows any failure wrapped in an AggregateException. This is why
                // ClientCacheOperationResult looks for the innermost exception before appending
                // its text.
                clusterCacheManager.SetClientCacheEnabledAsync(enabled, securityModel, cancellationToken, null).Wait();

                return ClientCacheOperationResult(
                true,
                enabled ? "ENABLE_CLIENT_CACHE_SUCCESS" : "DISABLE_CLIENT_CACHE_SUCCESS",
                clientCacheNotificationParameters,
                null);
            }
            catch (Exception e)
            {
                return ClientCacheOperationResult(
                false,
                enabled ? "ENABLE_CLIENT_CACHE_FAILURE" : "DISABLE_CLIENT_CACHE_FAILURE",
                clientCacheNotificationParameters,
                e);
            }
        }

        /// <summary>
        /// Returns the client-cache name first and the cache name second, the order in which they
        /// are passed to GetNotificationMessage. A null manager yields two empty strings, so the
        /// message can still be built.
        /// </summary>
        private static string[] ClientCacheNotificationParameters(Alachisoft.NCache.PremiseProvider.ClusterCacheManager clusterCacheManager)
        {
            return new string[]
            {
                clusterCacheManager != null ? clusterCacheManager.GetClientCacheName : "",
                clusterCacheManager != null ? clusterCacheManager.CacheName : ""
            };
        }
        /// <summary>
        /// Looks up the localized message for the notification code. On failure it appends the
        /// root-cause text after a space, so "Failed to enable" plus a root message "Timed out"
        /// becomes "Failed to enable Timed out". The JSON shape is always an object with success
        /// and message.
        /// </summary>
        private static JsonResult ClientCacheOperationResult(bool success, string notificationCode, string[] parameters, Exception error)
        {
            var message = NotificationMessages.GetNotificationMessage(notificationCode, parameters);
            if (error != null)
            {
                // Falls back to the caught exception itself when the helper gives back null, so
                // innerException is never null here.
                var innerException = Alachisoft.NCache.PremiseProvider.Utility.Helper.GetInnerMostExceptionIfThere(error) ?? error;
                // Whitespace-only exception messages are not appended, which avoids a trailing
                // space in the message.
                if (!string.IsNullOrWhiteSpace(innerException.Message))
                {
                    message = $"{message} {innerException.Message}";
                }
            }

            return new JsonResult(new { success = success, message = message });
        }
        /// <summary>
        /// Starts either the NCache service or the execution service on each listed node and
        /// collects one status string per node. An unknown service name returns the failure object
        /// on the first node, because serviceName is the same for every iteration. An empty node
        /// array returns an empty dictionary, whatever the service name.
        /// </summary>
        public JsonResult OnPostStartServiceOnNode(string[] nodesToStartService, string serviceName)
        {
            IDictionary<string,string> processingResult = new Dictionary<string, string>();
            foreach (var node in nodesToStartService) {
                try
                {
                    // Gets or creates the node object through the shared nodeManager. Any failure
                    // from here on, including a null serviceName, is caught and recorded against
                    // this node only; the loop then goes on to the next node.
                    var nodeInfo = nodeManager.CreateOrGet(node);
                    // Matching is case-insensitive, so "NCache" and "ncache" both select the first
                    // case.
                    switch (serviceName.ToLowerInvariant())
                    {
                        case "ncache":
                            var task = nodeInfo.StartService(cancellationToken);
                            // If the task faults, Wait throws and control goes to the catch. The
                            // success entry is added only when the wait returns normally.
                            task.Wait();
                            if (task.IsCompletedSuccessfully)
                            {
                                processingResult.Add(node, "service started");
                            }
                            break;
                        case "ncexecution":
                            var executionServiceTask = nodeInfo.StartExecutionService(cancellationToken);
                            executionServiceTask.Wait();
                            if (executionServiceTask.IsCompletedSuccessfully)
                            {
                                processingResult.Add(node, "service started");
                            }
                            break;
                        default:
                            // Returns at once with a different JSON shape, a Result and Error
                            // object instead of the per-node dictionary.
                            return new JsonResult(new { Result = "Failure", Error = "Failed to determine operation." });
                    }
                }
                catch (Exception exc)
                {
                    // Logs the outer message. The message stored for the client is the innermost
                    // one, found below.
                    _logger.LogError(exc.Message, node);
                    // Unwraps the AggregateException that Wait throws, so the client sees the root
                    // cause rather than the generic wrapper text.
                    exc = Alachisoft.NCache.PremiseProvider.Utility.Helper.GetInnerMostExceptionIfThere(exc);
                    processingResult.Add(node, exc.Message);
                }
            }

            // Serializes as one JSON object keyed by node, for example {"nodeA":"service
            // started","nodeB":"<root error text>"}.
            return new JsonResult(processingResult);
        }

        /// <summary>
        /// Same flow as the start handler, but calls the restart methods and reports "service
        /// restarted". An unknown service name ends the request on the first node, and an empty
        /// node list returns an empty dictionary.
        /// </summary>
        public JsonResult OnPostRestartServiceOnNode(string[] nodesToRestartService, string serviceName)
        {
            IDictionary<string, string> processingResult = new Dictionary<string, string>();
            foreach (var node in nodesToRestartService)
            {
                try
                {
                    var nodeInfo = nodeManager.CreateOrGet(node);
                    switch (serviceName.ToLowerInvariant())
                    {
                        case "ncache":
                            // Wait blocks until the restart finishes; a fault is rethrown and
                            // handled by the catch for this node.
                            var task = nodeInfo.RestartService(cancellationToken);
                            task.Wait();
                            if (task.IsCompletedSuccessfully)
                            {
                                processingResult.Add(node, "service restarted");
                            }
                            break;
                        case "ncexecution":
                            var executionServiceTask = nodeInfo.RestartExecutionService(cancellationToken);
                            executionServiceTask.Wait();
                            if (executionServiceTask.IsCompletedSuccessfully)
                            {
                                processingResult.Add(node, "service restarted");
                            }
                            break;
                        default:
                            return new JsonResult(new { Result = "Failure", Error = "Failed to determine operation." });
                    }
                }
                catch (Exception exc)
                {
                    // Logs the outer message; the stored message is the unwrapped innermost one.
                    _logger.LogError(exc.Message, node);
                    exc = Alachisoft.NCache.PremiseProvider.Utility.Helper.GetInnerMostExceptionIfThere(exc);
                    processingResult.Add(node, exc.Message);
                }
            }

            return new JsonResult(processingResult);
        }

        /// <summary>
        /// Same flow as the start handler, but calls the stop methods and reports "service stopped"
        /// for each node whose task completes.
        /// </summary>
        public JsonResult OnPostStopServiceOnNode(string[] nodesToStopService, string serviceName)
        {
            IDictionary<string, string> processingResult = new Dictionary<string, string>();
            foreach (var node in nodesToStopService)
            {
                try
                {
                    var nodeInfo = nodeManager.CreateOrGet(node);
                    switch (serviceName.ToLowerInvariant())
                    {
                        case "ncache":
                            // Wait blocks until the stop finishes; a fault is rethrown and handled
                            // by the catch below.
                            var task = nodeInfo.StopService(cancellationToken);
                            task.Wait();
                            if (task.IsCompletedSuccessfully)
                            {
                                processingResult.Add(node, "service stopped");
                            }
                            break;
                        case "ncexecution":
                            var executionServiceTask = nodeInfo.StopExecutionService(cancellationToken);
                            executionServiceTask.Wait();
                            if (executionServiceTask.IsCompletedSuccessfully)
                            {
                                processingResult.Add(node, "service stopped");
                            }
                            break;
                        default:
                            return new JsonResult(new { Result = "Failure", Error = "Failed to determine operation." });
                    }
                }
                catch (Exception exc)
                {
                    // Logs the outer message; the client gets the innermost exception's text for
                    // this node.
                    _logger.LogError(exc.Message, node);
                    exc = Alachisoft.NCache.PremiseProvider.Utility.Helper.GetInnerMostExceptionIfThere(exc);
                    processingResult.Add(node, exc.Message);
                }
            }

            return new JsonResult(processingResult);
        }

        /// <summary>
        /// Builds a Provider from the posted fields and stages it in the session under the
        /// read-through or write-through key. In edit mode an existing entry is updated, and a new
        /// provider is added only if its name is not yet staged for this cache config. It returns
        /// true when the session was rewritten and false otherwise. False covers a missing session
        /// key and an add whose name is already present.
        /// </summary>
        public JsonResult OnPostAddBackingSourceProvider(string providerName, string fullProviderName, string assemblyName, string className, bool isDefault,
            Dictionary<string, string> parameters, bool isReadThru, bool editProvider, string cacheConfigId)
        {
            Provider provider = new Provider();
            provider.AssemblyName = assemblyName;
            provider.ClassName = className;
            provider.IsDefaultProvider = isDefault;
            provider.ProviderName = providerName;
            provider.FullProviderName = fullProviderName;
            int parameterCounter = 0;
            // The array is sized to the dictionary's count and filled in enumeration order. For
            // example, {"conn":"x","retries":"3"} yields two Parameter entries at indexes 0 and 1.
            provider.Parameters = new Parameter[parameters.Count];
            foreach(var pair in parameters)
            {
                Parameter parameter = new Parameter();
                parameter.Name = pair.Key;
                parameter.ParamValue = pair.Value;
                provider.Parameters[parameterCounter++] = parameter;
            }

            // isReadThru picks the session key and, in edit mode, the saved-config list (Readthru
            // or Writethru) used as a fallback.
            if (isReadThru)
            {
                byte[] bytes;

                IDictionary<string, IDictionary<string,Provider>> providersPerCache = new Dictionary<string, IDictionary<string, Provider>>();

                // Without an existing "ReadThruProviders" entry, nothing is written and control
                // falls through to the final false.
                if (HttpContext.Session.TryGetValue("ReadThruProviders", out bytes))
                {
                    providersPerCache = (IDictionary<string, IDictionary<string, Provider>>)Alachisoft.NCache.PremiseProvider.Utility.Helper.DeSerialize(bytes);
                    IDictionary<string, Provider> currentProviders;
                    // A cache config already in the dictionary goes through edit or add-if-new. An
                    // unseen cache config gets a fresh inner dictionary in the else branch.
                    if (providersPerCache.TryGetValue(cacheConfigId, out currentProviders))
                    {
                        if (editProvider)
                        {
                            Provider providerFromSavedConfig;
                            // In edit mode the staged provider takes precedence. The saved
                            // configuration is searched only when the name is not staged yet.
                            if (!currentProviders.TryGetValue(providerName, out providerFromSavedConfig))
                            {
                                // The saved configuration is looked up through
                                // CacheConfig.ConfigID, not the cacheConfigId argument. The
                                // null-conditional chain yields null when there is no backing
                                // source or read-through section.
                                var providersInSavedConfig = SessionCacheManager.GetCacheManager(CacheConfig.ConfigID).CacheSettings.CacheSettings.BackingSource?.Readthru?.Providers;

                                if (providersInSavedConfig != null && providersInSavedConfig.Length > 0)
                                {
                                    // Takes the first provider whose name matches exactly
                                    // (case-sensitive); when none matches, providerFromSavedConfig
                                    // stays null.
                                    providerFromSavedConfig = providersInSavedConfig.Where(providerInConfig => providerInConfig.ProviderName == providerName).FirstOrDefault();
                                }
                            }


                            // Updates the existing provider rather than replacing it. Parameters,
                            // class and assembly come from the request. The full name changes only
                            // if a non-empty one was posted. Other fields, such as
                            // IsDefaultProvider, keep their existing values.
                            if (providerFromSavedConfig != null)
                            {
                                providerFromSavedConfig.Parameters = provider.Parameters;
                                providerFromSavedConfig.ClassName = provider.ClassName;

                                providerFromSavedConfig.FullProviderName = string.IsNullOrEmpty(provider.FullProviderName) ? providerFromSavedConfig.FullProviderName : provider.FullProviderName;

                                providerFromSavedConfig.AssemblyName = provider.AssemblyName;

                                provider = providerFromSavedConfig;
                            }

                            // The indexer inserts or replaces. In edit mode a name found nowhere
                            // is stored as the newly built provider.
                            currentProviders[providerName] = provider;
                            providersPerCache[cacheConfigId] = currentProviders;
                            // The session holds only bytes, so changes to the deserialized objects
                            // count only once the whole outer dictionary is serialized and set
                            // again.
                            HttpContext.Session.Set("ReadThruProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                            return new JsonResult(true);
                        }
                        else if (!currentProviders.ContainsKey(providerName))
                        {
                            currentProviders.Add(providerName, provider);
                            providersPerCache[cacheConfigId] = currentProviders;
                            HttpContext.Session.Set("ReadThruProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                            return new JsonResult(true);
                        }
                    }
                    else
                    {
                        // First provider for this cache config: a new inner dictionary holding
                        // only this provider is added to the outer one.
                        currentProviders = new Dictionary<string, Provider>();
                        currentProviders.Add(providerName, provider);
                        providersPerCache.Add(cacheConfigId, currentProviders);
                        HttpContext.Session.Set("ReadThruProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                        return new JsonResult(true);

                    }
                }

            }
            else
            {
                IDictionary<string, IDictionary<string, Provider>> providersPerCache = new Dictionary<string, IDictionary<string, Provider>>();
                byte[] bytes;

                // Write-through mirror of the read-through path. It uses the "WriteThruProviders"
                // key, with the same edit, add-if-new and first-entry branches.
                if (HttpContext.Session.TryGetValue("WriteThruProviders", out bytes))
                {
                    providersPerCache = (IDictionary<string, IDictionary<string, Provider>>)Alachisoft.NCache.PremiseProvider.Utility.Helper.DeSerialize(bytes);
                    IDictionary<string, Provider> currentProviders;
                    if (providersPerCache.TryGetValue(cacheConfigId, out currentProviders))
                    {
                        if (editProvider)
                        {
                            Provider providerFromSavedConfig;
                            if (!currentProviders.TryGetValue(providerName, out providerFromSavedConfig))
                            {
                                // The fallback for an edit reads the Writethru provider list of the
                                // saved configuration.
                                var providersInSavedConfig = SessionCacheManager.GetCacheManager(CacheConfig.ConfigID).CacheSettings.CacheSettings.BackingSource?.Writethru?.Providers;

                                if (providersInSavedConfig != null && providersInSavedConfig.Length > 0)
                                {
                                    // Exact, case-sensitive name match; the first hit wins, and no
                                    // match leaves the fallback null.
                                    providerFromSavedConfig = providersInSavedConfig.Where(providerInConfig => providerInConfig.ProviderName == providerName).FirstOrDefault();
                                }
                            }


                            // Same merge as the read-through edit: the request's parameters, class
                            // and assembly are applied, and the full name only if it is non-empty.
                            if (providerFromSavedConfig != null)
                            {
                                providerFromSavedConfig.Parameters = provider.Parameters;
                                providerFromSavedConfig.ClassName = provider.ClassName;

                                providerFromSavedConfig.FullProviderName = string.IsNullOrEmpty(provider.FullProviderName) ? providerFromSavedConfig.FullProviderName : provider.FullProviderName;

                                providerFromSavedConfig.AssemblyName = provider.AssemblyName;

                                provider = providerFromSavedConfig;
                            }

                            currentProviders[providerName] = provider;
                            providersPerCache[cacheConfigId] = currentProviders;
                            // Writes the whole write-through dictionary back so the edit persists
                            // for later requests.
                            HttpContext.Session.Set("WriteThruProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                            return new JsonResult(true);
                        }
                        else if (!currentProviders.ContainsKey(providerName))
                        {
                            currentProviders.Add(providerName, provider);
                            providersPerCache[cacheConfigId] = currentProviders;
                            HttpContext.Session.Set("WriteThruProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                            return new JsonResult(true);
                        }
                    }
                    else
                    {
                        currentProviders = new Dictionary<string, Provider>();
                        currentProviders.Add(providerName, provider);
                        providersPerCache.Add(cacheConfigId, currentProviders);
                        HttpContext.Session.Set("WriteThruProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                        return new JsonResult(true);

                    }
                }
            }

            // Reached when the session key is missing, or when a non-edit add names a provider
            // already staged for this cache config.
            return new JsonResult(false);

        }

        /// <summary>
        /// Removes a staged provider from the read-through or write-through session dictionary. It
        /// returns true whenever the cache config has an entry, even if the name was not present,
        /// because Dictionary.Remove on a missing key just returns false. It returns false when the
        /// session key or the cache config entry is missing.
        /// </summary>
        public JsonResult OnPostRemoveBackingSourceProvider(string providerName, bool isReadthru, string cacheConfigId)
        {
            byte[] bytes;
            IDictionary<string, IDictionary<string,Provider>> providersPerCache = new Dictionary<string, IDictionary<string,Provider>>();
            IDictionary<string, Provider> currentProviders;
            if (isReadthru)
            {
                if (HttpContext.Session.TryGetValue("ReadThruProviders", out bytes))
                {
                    providersPerCache = (IDictionary<string, IDictionary<string, Provider>>)Alachisoft.NCache.PremiseProvider.Utility.Helper.DeSerialize(bytes);

                    if (providersPerCache.TryGetValue(cacheConfigId, out currentProviders))
                    {
                        // The inner dictionary is left in place even when it becomes empty, so the
                        // cache config key stays in the session.
                        currentProviders.Remove(providerName);
                        providersPerCache[cacheConfigId] = currentProviders;
                        // The updated dictionary must be serialized back; removing from the
                        // deserialized copy alone would not change the session.
                        HttpContext.Session.Set("ReadThruProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                        return new JsonResult(true);
                    }
                }
            }
            else
            {
                if (HttpContext.Session.TryGetValue("WriteThruProviders", out bytes))
                {
                    providersPerCache = (IDictionary<string, IDictionary<string, Provider>>)Alachisoft.NCache.PremiseProvider.Utility.Helper.DeSerialize(bytes);

                    if (providersPerCache.TryGetValue(cacheConfigId, out currentProviders))
                    {
                        // Same removal for write-through. A missing name still yields true as long
                        // as the cache config entry exists.
                        currentProviders.Remove(providerName);
                        providersPerCache[cacheConfigId] = currentProviders;
                        HttpContext.Session.Set("WriteThruProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                        return new JsonResult(true);
                    }
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Stages a custom dependency provider under "CustomDependencyProviders", with the same
        /// add-if-new and edit branches as the backing-source handler. It differs in two ways: the
        /// edit fallback searches the saved configuration's Readthru provider list, and a found
        /// provider takes only the new parameters.
        /// </summary>
        public JsonResult OnPostAddCustomDependencyProvider(string providerName, string fullProviderName, string assemblyName, string className, bool isDefault,
             Dictionary<string, string> parameters, bool editProvider, string cacheConfigId)
        {
            Provider provider = new Provider();
            provider.AssemblyName = assemblyName;
            provider.ClassName = className;
            provider.IsDefaultProvider = isDefault;
            provider.ProviderName = providerName;
            provider.FullProviderName = fullProviderName;
            int parameterCounter = 0;
            // The Parameter array is sized to the posted dictionary and filled in its enumeration
            // order.
            provider.Parameters = new Parameter[parameters.Count];
            foreach(var pair in parameters)
            {
                Parameter parameter = new Parameter();
                parameter.Name = pair.Key;
                parameter.ParamValue = pair.Value;
                provider.Parameters[parameterCounter++] = parameter;
            }

            byte[] bytes;

            IDictionary<string, IDictionary<string,Provider>> providersPerCache = new Dictionary<string, IDictionary<string,Provider>>();
            IDictionary<string, Provider> currentProviders;

            // Without this session key the handler writes nothing and returns false.
            if (HttpContext.Session.TryGetValue("CustomDependencyProviders", out bytes))
            {
                providersPerCache = (IDictionary<string, IDictionary<string, Provider>>)Alachisoft.NCache.PremiseProvider.Utility.Helper.DeSerialize(bytes);

                if(providersPerCache.TryGetValue(cacheConfigId, out currentProviders))
                {
                    if (editProvider)
                    {
                        Provider providerFromSavedConfig;
                        if (!currentProviders.TryGetValue(providerName, out providerFromSavedConfig))
                        {
                            // Reads the saved configuration through CacheConfig.ConfigID, not the
                            // cacheConfigId argument, and yields null when there is no
                            // read-through section.
                            var providersInSavedConfig = SessionCacheManager.GetCacheManager(CacheConfig.ConfigID).CacheSettings.CacheSettings.BackingSource?.Readthru?.Providers;

                            if (providersInSavedConfig != null && providersInSavedConfig.Length > 0)
                            {
                                providerFromSavedConfig = providersInSavedConfig.Where(providerInConfig => providerInConfig.ProviderName == providerName).FirstOrDefault();
                            }
                        }


                        // Only Parameters are overwritten. The posted class, assembly and names
                        // are discarded in favour of the existing provider's values.
                        if (providerFromSavedConfig != null)
                        {
                            providerFromSavedConfig.Parameters = provider.Parameters;

                            provider = providerFromSavedConfig;
                        }

                        // Inserts or replaces under providerName, then reserializes so the edit
                        // persists.
                        currentProviders[providerName]= provider;
                        providersPerCache[cacheConfigId] = currentProviders;
                        HttpContext.Session.Set("CustomDependencyProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                        return new JsonResult(true);
                    }
                    else if (!currentProviders.ContainsKey(providerName))
                    {
                        currentProviders.Add(providerName, provider);
                        providersPerCache[cacheConfigId] = currentProviders;
                        HttpContext.Session.Set("CustomDependencyProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                        return new JsonResult(true);
                    }
                }
                else
                {
                    // First custom dependency provider for this cache config: a new inner
                    // dictionary is created and stored.
                    currentProviders = new Dictionary<string, Provider>();
                    currentProviders.Add(providerName, provider);
                    providersPerCache.Add(cacheConfigId, currentProviders);
                    HttpContext.Session.Set("CustomDependencyProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                    return new JsonResult(true);

                }
            }

            return new JsonResult(false);
        }

        /// <summary>
        /// Removes a staged custom dependency provider. It returns true whenever the cache config
        /// entry exists, whether or not the name was present, and false when the session key or the
        /// entry is missing.
        /// </summary>
        public JsonResult OnPostRemoveCustomDependencyProvider(string providerName, string cacheConfigId)
        {
            byte[] bytes;
            IDictionary<string, IDictionary<string,Provider>> providersPerCache = new Dictionary<string, IDictionary<string,Provider>>();
            IDictionary<string,Provider> currentProviders;
            if (HttpContext.Session.TryGetValue("CustomDependencyProviders", out bytes))
            {
                providersPerCache = (IDictionary<string, IDictionary<string, Provider>>)Alachisoft.NCache.PremiseProvider.Utility.Helper.DeSerialize(bytes);

                if (providersPerCache.TryGetValue(cacheConfigId, out currentProviders))
                {
                    currentProviders.Remove(providerName);
                    providersPerCache[cacheConfigId] = currentProviders;
                    // Reserializes the whole dictionary, since the session keeps only the byte
                    // form.
                    HttpContext.Session.Set("CustomDependencyProviders", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(providersPerCache));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Stops one server node for maintenance. It refuses while the cluster is under state
        /// transfer. The response can be true, an error string, a key/value pair tagged
        /// "securityException", or an empty string, so the client has to tell these apart by shape.
        /// </summary>
        public JsonResult OnPostStopForMaintenance(string configId, string ip, int timeout, bool isGracefulStop)
        {
            var time = TimeSpan.FromMinutes(timeout);
            var clusterCacheManager = SessionCacheManager.GetCacheManager(configId) as Alachisoft.NCache.PremiseProvider.ClusterCacheManager;
            // Cluster state is not available for stop node.
            if (clusterCacheManager.IsUnderStateTransfer())
            {
                return new JsonResult("Cluster is not available for maintenance, state transfer or cluster state change in process.");
            }
            try
            {
                // A timeout of 0 means no limit and is passed as TimeSpan.MaxValue. Any other
                // value is read as minutes, so 5 becomes 00:05:00.
                var task = clusterCacheManager.StopServerNodeForMaintenanceAsync(ip, (timeout == 0) ? TimeSpan.MaxValue : new TimeSpan(0, timeout, 0), isGracefulStop, securityModel, cancellationToken);
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, which lets the SecurityException catch below match it
                // directly.
                task.GetAwaiter().GetResult();
                if (task.IsCompletedSuccessfully)
                {
                    return new JsonResult(true);
                }
            }
            catch (SecurityException)
            {
                // Builds the not-authorized message from the user name in single quotes, or an
                // empty string when there is no security model, and the node address.
                var errorMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new[] { securityModel == null ? string.Empty : @"'" + securityModel.UserName + @"'", ip });
                _logger.LogError(errorMessage);
                return new JsonResult(new KeyValuePair<string, string>("securityException", errorMessage));
            }
            catch (Exception exp)
            {
                _logger.LogError(exp.Message);
                return new JsonResult(exp.Message);
            }
            // Reached only if the task finished without throwing but not successfully; the client
            // gets an empty string.
            return new JsonResult("");

        }
        /// <summary>
        /// Checks that the caller is authorized on the node and that the node has this cache
        /// registered, then stops the node gracefully through the cluster manager. Each outcome
        /// becomes a JSON string, except authorization failure, which becomes the tagged
        /// "securityException" pair.
        /// </summary>
        public JsonResult OnPostStopNodeGracefully(string configId, string ip, string cacheName)
        {

            try
            {
                var nodeInfo = nodeManager.CreateOrGet(ip);
                // .Result blocks on the check. An unauthorized node raises SecurityException here
                // directly, so the catch below can build the NODE_NOT_AUTHORIZED message.
                // Exceptions thrown inside these tasks arrive wrapped in AggregateException and go
                // to the general catch instead.
                if (!nodeInfo.IsNodeAuthorizedAsync(securityModel, cancellationToken).Result)
                {
                    throw new SecurityException();
                }
                // Confirms the cache exists on the node before stopping. If it does not, the
                // handler logs CACHE_NOT_REGISTERED with the cache name and address and returns
                // that message.
                var nodeContainsCache = nodeInfo.IsCacheAlreadyExistAsync(cacheName, cancellationToken).Result;
                if (nodeContainsCache)
                {
                    // If the manager is not a ClusterCacheManager, the cast gives null and the
                    // call throws. The general catch turns that into a plain error string.
                    var task = (SessionCacheManager.GetCacheManager(configId) as Alachisoft.NCache.PremiseProvider.ClusterCacheManager).StopServerNodeGracefulAsync(ip, securityModel, cancellationToken);
                    task.Wait();
                    if (task.IsCompletedSuccessfully)
                    {
                        return new JsonResult("stopped on node");
                    }

                }
                else
                {
                    string errorMsg = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.CACHE_NOT_REGISTERED, new string[] { cacheName, ip });
                    _logger.LogError(errorMsg);
                    return new JsonResult(errorMsg);
                }


            }
            catch (SecurityException)
            {
                var errorMessage = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, new[] { securityModel == null ? "" : @"'" + securityModel.UserName + @"'", ip });
                _logger.LogError(errorMessage);
                return new JsonResult(new KeyValuePair<string, string>("securityException", errorMessage));

            }
            catch (Exception exp)
            {
                _logger.LogError(exp.Message, ip);
                return new JsonResult(exp.Message);
            }
            // Reached when the graceful stop completes without the task ending successfully.
            return new JsonResult("Could not stop node.");
        }
        /// <summary>
        /// Stages one cache-loader parameter under "CacheLoaderParams", keyed by cache config id
        /// and then parameter name. It returns true after writing the session. It returns false
        /// when the session key is absent or the name already exists, and an existing value is
        /// never overwritten.
        /// </summary>
        public JsonResult OnPostAddCacheLoaderParam(string paramName, string paramValue, string cacheConfigID)
        {
            IDictionary<string, IDictionary<string,string>> paramPerCache = new Dictionary<string, IDictionary<string,string>>();
            IDictionary<string, string> currentParams;
            byte[] bytes;

            if (HttpContext.Session.TryGetValue("CacheLoaderParams", out bytes))
            {
                paramPerCache = (IDictionary<string, IDictionary<string, string>>)Alachisoft.NCache.PremiseProvider.Utility.Helper.DeSerialize(bytes);
                if (paramPerCache.TryGetValue(cacheConfigID,out currentParams))
                {
                    // Duplicate names are rejected rather than replaced; to change a value, remove
                    // the parameter and add it again.
                    if (!currentParams.ContainsKey(paramName))
                    {
                        currentParams.Add(paramName, paramValue);
                        paramPerCache[cacheConfigID] = currentParams;
                        HttpContext.Session.Set("CacheLoaderParams", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(paramPerCache));

                        return new JsonResult(true);
                    }
                }
                else
                {
                    // First parameter for this cache config: a new inner dictionary is created and
                    // added.
                    currentParams = new Dictionary<string, string>();
                    currentParams.Add(paramName, paramValue);
                    paramPerCache.Add(cacheConfigID, currentParams);
                    HttpContext.Session.Set("CacheLoaderParams", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(paramPerCache));
                    return new JsonResult(true);

                }
            }

            return new JsonResult(false);
        }

        /// <summary>
        /// Removes a staged cache-loader parameter. Unlike the provider removals, it returns true
        /// only if both the cache config entry and the parameter name exist.
        /// </summary>
        public JsonResult OnPostRemoveCacheLoaderParam(string paramName, string cacheConfigID)
        {
            byte[] bytes;
            IDictionary<string, IDictionary<string,string>> paramPerCache = new Dictionary<string, IDictionary<string,string>>();
            // This initial dictionary is replaced by TryGetValue below, which sets it to null when
            // the cache config is absent. The && short-circuit keeps ContainsKey from running in
            // that case.
            IDictionary<string,string> currentParams = new Dictionary<string, string>();
            if (HttpContext.Session.TryGetValue("CacheLoaderParams", out bytes))
            {
                paramPerCache = (IDictionary<string, IDictionary<string, string>>)Alachisoft.NCache.PremiseProvider.Utility.Helper.DeSerialize(bytes);

                if(paramPerCache.TryGetValue(cacheConfigID,out currentParams) && currentParams.ContainsKey(paramName))
                {
                    currentParams.Remove(paramName);
                    paramPerCache[cacheConfigID] = currentParams;
                    // Reserializes so the removal persists in the session.
                    HttpContext.Session.Set("CacheLoaderParams", Alachisoft.NCache.PremiseProvider.Utility.Helper.Serialize(paramPerCache));
                    return new JsonResult(true);
                }


            }

            return new JsonResult(false);
        }
        /// <summary>
        /// Asks the cluster's nodes, one at a time, to refresh the named dataset immediately,
        /// stopping at the first node that reports success. On success the whole key/value pair is
        /// returned. Otherwise the last message kept is returned, or a generic communication error
        /// when no message was obtained.
        /// </summary>
        public JsonResult OnPostInvokeRefresherDataset(string paramName, string cacheName, string cacheConfigID)
        {
            // GetServerStatus(false) supplies the node list that is tried in order; the false
            // argument is passed as shown.
            var serverStatus = (SessionCacheManager.GetCacheManager(cacheConfigID) as Alachisoft.NCache.PremiseProvider.ClusterCacheManager).GetServerStatus(false);
            var refreshPref = RefreshPreference.RefreshNow;
            // Starts as (false, empty), so if no node gives any answer, the handler falls to the
            // generic communication message.
            KeyValuePair<bool, string> values = new KeyValuePair<bool, string>(false, string.Empty);

            try
            {

                foreach (ServerStatus node in serverStatus)
                {
                    // Per-node failures are swallowed so the loop moves on to the next node.
                    // Values keeps whatever the last answering node returned. For example, if node
                    // 1 returns (false, "busy") and node 2 throws, the response is "busy".
                    try
                    {
                        var nodeInfo = nodeManager.CreateOrGet(node.NodeIP);
                        if (nodeInfo != null)
                        {
                            values = nodeInfo.InvokeRefresherDataset(cancellationToken, cacheName, paramName, refreshPref, securityModel).Result;
                        }

                    }
                    catch { }
                    // Stops at the first node whose Key is true; later nodes are not contacted.
                    if (values.Key == true)
                        break;
                }
                if (values.Key == true)
                {
                    // Returns the full pair only on success. Failure paths return plain strings.
                    return new JsonResult(values);
                }
                else if (!string.IsNullOrWhiteSpace(values.Value))
                {
                    return new JsonResult(values.Value);
                }
                else
                {
                    return new JsonResult("Unable to communicate with NCache service.");
                }
            }
            catch (Exception exp)
            {
                _logger.LogError("Error: " + exp.ToString());
                // Prefers the inner exception's message when there is one, since .Result wraps
                // task failures; otherwise it uses the exception's own message. The full exception
                // text goes only to the log.
                return new JsonResult("Error: " + (exp.InnerException?.ToString() != null ? exp.InnerException.Message : exp.Message));
            }


        }
    }
}
