/*
 * These Razor page handlers back the providers-and-types part of a clustered cache's details page.
 * They keep small editable lists in `HttpContext.Session` and answer AJAX requests about domain
 * users, NIC bindings, client cache removal and node activation. They also inspect uploaded
 * assemblies for compact, portable and generic-type-provider types. Each handler reads a
 * serialized session entry, changes it and writes all of it back, so the add and remove handlers
 * only work once an entry exists under their key. The private Configure* helpers copy per-cache
 * provider selections from session into `CacheConfig`. `OnPostGenericTypeProvider` must run before
 * `OnPostGetGenericHandlerType`, because it stores the "AssemblyName" entry that the second one
 * reads.
 */
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.AssemblyBrowser;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.NetJNIBridge.JavaWrappers.Scanner;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager.Pages;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using QuaroTix.DataSource.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuaroTix.Pages.ClusteredCaches
{
    public partial class DetailsModel : AbstractPageModel
    {
        /// <summary>
        /// Adds a conflict-resolver parameter to the dictionary stored under
        /// "ConflictResolverParams" and returns true only when the session already holds that
        /// dictionary and the name is new. If the key is absent, nothing is created and false is
        /// returned.
        /// </summary>
        public JsonResult OnPostAddConflictResolverParam(string paramName, string paramValue)
        {

            IDictionary<string, string> conflictResolverParams = new Dictionary<string, string>();
            byte[] conflictResolverParamsBytes;
            if (HttpContext.Session.TryGetValue("ConflictResolverParams", out conflictResolverParamsBytes))
            {
                conflictResolverParams = (IDictionary<string, string>)Helper.DeSerialize(conflictResolverParamsBytes);

                // A name that is already present is rejected rather than overwritten, so changing
                // a value needs a remove followed by an add.
                if (!conflictResolverParams.ContainsKey(paramName))
                {
                    conflictResolverParams.Add(paramName, paramValue);
                    // The session stores bytes, so the whole dictionary is serialized again after
                    // each change; the deserialized copy would otherwise be discarded at the end
                    // of the request.
                    HttpContext.Session.Set("ConflictResolverParams", Helper.Serialize(conflictResolverParams));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Mirror of the add handler: deletes the named parameter and rewrites the session entry,
        /// returning false when the entry or the name is missing.
        /// </summary>
        public JsonResult OnPostRemoveConflictResolverParam(string paramName)
        {
            IDictionary<string, string> conflictResolverParams = new Dictionary<string, string>();
            byte[] conflictResolverParamsBytes;
            if (HttpContext.Session.TryGetValue("ConflictResolverParams", out conflictResolverParamsBytes))
            {
                conflictResolverParams = (IDictionary<string, string>)Helper.DeSerialize(conflictResolverParamsBytes);

                if (conflictResolverParams.ContainsKey(paramName))
                {
                    conflictResolverParams.Remove(paramName);
                    HttpContext.Session.Set("ConflictResolverParams", Helper.Serialize(conflictResolverParams));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Same read-modify-write pattern over the "EmailRecipients" list: an address is appended
        /// only if the list exists in session and does not already contain it, which keeps the list
        /// free of duplicates.
        /// </summary>
        public JsonResult OnPostAddRecipientEmail(string email)
        {
            byte[] toAddressBytes;
            IList<string> toAddress = new List<string>();
            if (HttpContext.Session.TryGetValue("EmailRecipients", out toAddressBytes))
            {
                toAddress = (IList<string>)Helper.DeSerialize(toAddressBytes);

                if (!toAddress.Contains(email))
                {
                    toAddress.Add(email);
                    HttpContext.Session.Set("EmailRecipients", Helper.Serialize(toAddress));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Removes one address from "EmailRecipients". A missing session entry or an address not in
        /// the list both give false, and the session is left untouched in both cases.
        /// </summary>
        public JsonResult OnPostRemoveRecipientEmail(string email)
        {
            byte[] toAddressBytes;
            IList<string> toAddress = new List<string>();
            if (HttpContext.Session.TryGetValue("EmailRecipients", out toAddressBytes))
            {
                toAddress = (IList<string>)Helper.DeSerialize(toAddressBytes);

                if (toAddress.Contains(email))
                {
                    toAddress.Remove(email);
                    HttpContext.Session.Set("EmailRecipients", Helper.Serialize(toAddress));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Same as `OnPostAddRecipientEmail`, but for the separate "EmailRecipientsCC" list, so an
        /// address can appear in both the recipient list and the CC list.
        /// </summary>
        public JsonResult OnPostAddRecipientEmailCC(string email)
        {
            byte[] toAddressBytes;
            IList<string> toAddress = new List<string>();
            if (HttpContext.Session.TryGetValue("EmailRecipientsCC", out toAddressBytes))
            {
                toAddress = (IList<string>)Helper.DeSerialize(toAddressBytes);

                if (!toAddress.Contains(email))
                {
                    toAddress.Add(email);
                    HttpContext.Session.Set("EmailRecipientsCC", Helper.Serialize(toAddress));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// CC counterpart of `OnPostRemoveRecipientEmail`, working on the "EmailRecipientsCC"
        /// session entry.
        /// </summary>
        public JsonResult OnPostRemoveRecipientEmailCC(string email)
        {
            byte[] toAddressBytes = null;
            IList<string> toAddress = new List<string>();
            if (HttpContext.Session.TryGetValue("EmailRecipientsCC", out toAddressBytes))
            {
                toAddress = (IList<string>)Helper.DeSerialize(toAddressBytes);

                if (toAddress.Contains(email))
                {
                    toAddress.Remove(email);
                    HttpContext.Session.Set("EmailRecipientsCC", Helper.Serialize(toAddress));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Feeds a lazily loaded tree. The "#" id, compared ignoring case, asks for the root node,
        /// and any other id returns the domain users found with the security model cached in
        /// session.
        /// </summary>
        public JsonResult OnGetAvailableDomainUsers(string id)
        {
            if (id.Equals("#", StringComparison.InvariantCultureIgnoreCase))
            {
                return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(_treeHelper.GetRootSecurityNode())));
            }
            else
            {
                SecurityModel securityModel = GetSessionValue<SecurityModel>("GetSecurityModel");

                // Without a cached security model the error is returned as the JSON body instead
                // of being thrown, so the caller has to inspect the payload to tell failure from
                // data.
                if (securityModel == null)
                {
                    return new JsonResult(new Exception("Please make sure you have configured security credentials"));
                }
                else
                {
                    return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(_treeHelper.GetDomianUsers(securityModel, _logger))));
                }
            }
        }

        /// <summary>
        /// Looks up domain users or groups, using the session's security model first and falling
        /// back to the stored manager settings.
        /// </summary>
        public JsonResult OnGetAvailableDomainUsersOrGroups()
        {
            // This local helper shadows the `_treeHelper` field for the rest of the method.
            TreeHelper _treeHelper = new Alachisoft.NCache.PremiseProvider.Utility.TreeHelper();
            SecurityModel securityModel = GetSessionValue<SecurityModel>("GetSecurityModel");
            if (securityModel != null)
            {
                return new JsonResult(_treeHelper.GetUserOrGroup(securityModel, false, true));
            }
            else
            {
                securityModel = GetDataFromDb();
                if (securityModel != null)
                {
                    // Caching the model loaded from settings means later calls in the same session
                    // take the first branch and skip the settings lookup.
                    HttpContext.Session.Set("GetSecurityModel", Helper.Serialize(securityModel));
                    return new JsonResult(_treeHelper.GetUserOrGroup(securityModel, false, true));
                }
                else
                {
                    // With no credentials anywhere, node security is switched off and an empty
                    // list is returned, so the caller still gets a valid JSON array.
                    isNodeSecurityEnabled = false;
                    return new JsonResult(new List<LdapUser>());
                }
            }
        }

        /// <summary>
        /// Builds a security model from the manager settings, or returns null. Only the presence of
        /// "SecurityModelPassword" is checked; the other settings are copied as they are, even when
        /// they are missing.
        /// </summary>
        private SecurityModel GetDataFromDb()
        {
            if (DataContext.GetManagerSettings("SecurityModelPassword") != null)
            {
                // The stored password is Base64 text, so `Convert.FromBase64String` throws
                // `FormatException` on a malformed value before `OldDecrypt` is ever reached.
                return new SecurityModel()
                {
                    Port = DataContext.GetManagerSettings("Port"),
                    UserName = DataContext.GetManagerSettings("SecurityModelUserName"),
                    Password = EncryptionUtil.OldDecrypt(Convert.FromBase64String(DataContext.GetManagerSettings("SecurityModelPassword"))),
                    DomainController = DataContext.GetManagerSettings("DomainController"),
                    SecondaryPort = DataContext.GetManagerSettings("SecondaryPort"),
                    SecondaryDomainController = DataContext.GetManagerSettings("SecondaryDomainController"),
                    SearchBase = DataContext.GetManagerSettings("SearchBase"),
                    DistinguishedName = DataContext.GetManagerSettings("DistinguishedName")
                };
            }
            else
                return null;
        }
        /* Change Nic*/
        public JsonResult OnGetAllNICs(string serverIP)
        {

            // `.Result` blocks the request thread until NIC detection finishes; a failure in the
            // task surfaces as an `AggregateException`.
            var NICNames = Alachisoft.NCache.PremiseProvider.NodeManager.Instance.CreateOrGet(serverIP, null, 60).DetectNICsAsync(cancellationToken).Result;
            return new JsonResult(NICNames);
        }

        public JsonResult OnGetBindedIPs(string serverIP)
        {
            // Blocks in the same way as `OnGetAllNICs` and returns only the `Map` member of the
            // binding result.
            var ips = Alachisoft.NCache.PremiseProvider.NodeManager.Instance.CreateOrGet(serverIP, null, 60).GetBindedIpAsync(cancellationToken).Result.Map;
            return new JsonResult(ips);
        }
        /// <summary>
        /// Rebinds a server's cluster and client-facing IPs. It first checks that the cache
        /// configuration is in sync across nodes and refuses to change anything otherwise.
        /// </summary>
        public JsonResult OnPostBindedIPs(string serverIP, string clusterIP, string socketServerIP, string oldClusterIP, string oldSocketServerIP, string configId)
        {
            ClusterCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            ValidationInfo validation = cacheManager.ValidateConfigSynchronization(cancellationToken);

            // Any code other than Success is sent back as a "validationexception" pair, which the
            // client can tell apart from the success/reason object returned further down.
            if (validation.validationCode != (int)ValidationCodes.Success)
            {
                KeyValuePair<string, ValidationInfo> validationAlert = new KeyValuePair<string, ValidationInfo>("validationexception", validation);
                return new JsonResult(validationAlert);
            }

            try
            {
                // Each binding is passed as a named tuple of new and old address, so `ChangeNic`
                // can tell which existing binding to replace.
                var result = cacheManager.ChangeNic(serverIP, (IPAddress: clusterIP, OldIPAddress: oldClusterIP), (IPAddress: socketServerIP, OldIPAddress: oldSocketServerIP), securityModel);
                object finalResult = null;
                // The nullable result maps to three outcomes: null gives -1 (failed), true gives 1
                // (done), and false gives 0 (binding saved but the service restart failed).
                if (result == null)
                {
                    finalResult = new
                    {
                        success = -1,
                        clazz = "alert-danger",
                        reason = "Failed to configure NIC binding."
                    };
                }
                else if (result.Value)
                {
                    finalResult = new
                    {
                        success = 1,
                        clazz = "alert-success",
                        reason = "NIC binding successfully configured."
                    };
                }
                else
                {
                    finalResult = new
                    {
                        success = 0,
                        clazz = "alert-warning",
                        reason = "NIC binding successfully updated. However, service restart was not successful. Please restart service manually to complete the operation."
                    };
                }
                return new JsonResult(finalResult);
            }
            catch (AggregateException e)
            {
                Exception innermost = null;
                // Walks to the innermost exception so the client sees the root cause rather than
                // the wrapper text, for example "One or more errors occurred.". The loop body is
                // empty on purpose, and innermost ends on the last link of the chain.
                for (innermost = e; innermost.InnerException != null; innermost = innermost.InnerException);

                return new JsonResult(new { message = innermost.Message });
            }
            catch (Exception e)
            {
                // Exceptions that are not aggregates carry their own message directly, so no
                // unwrapping is needed here.
                return new JsonResult(new { message = e.Message });
            }
        }

        /// <summary>
        /// Removes the client cache of the cluster that `configId` identifies and reports the
        /// outcome through `ClientCacheOperationResult`.
        /// </summary>
        public JsonResult OnPostRemoveCC(string clientcacheConfigId, string configId)
        {
            ClusterCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            // The notification parameters are built before the try block so that the success and
            // failure paths report the same values.
            string[] Param = ClientCacheNotificationParameters(cacheManager);

            try
            {
                // `Wait()` makes the removal synchronous, so a failure inside the task reaches the
                // catch block before the handler returns.
                cacheManager.RemoveClientCacheAsync(securityModel, cancellationToken).Wait();
                return ClientCacheOperationResult(true, "REMOVE_CLIENT_CACHE_SUCCESS", Param, null);
            }
            catch (Exception e)
            {
                return ClientCacheOperationResult(false, "REMOVE_CLIENT_CACHE_FAILURE", Param, e);
            }
        }

        /// <summary>
        /// Reads and deserializes a session entry, returning `default(T)` when the key is absent.
        /// That is null for reference types, which is what the callers test for.
        /// </summary>
        private T GetSessionValue<T>(string key)
        {
            T item = default(T);
            byte[] getDataFromSession;
            if (HttpContext.Session.TryGetValue(key, out getDataFromSession))
            {
                item = (T)Helper.DeSerialize(getDataFromSession);
            }
            return item;
        }

        /// <summary>
        /// Copies the read-through and write-through provider selections held in session for
        /// `cacheConfigId` into `CacheConfig`, then rebuilds or keeps the write-behind settings.
        /// `isOptionsFalse` stays true unless at least one provider list is applied.
        /// </summary>
        private void ConfigureBackingSource(Alachisoft.NCache.Config.Dom.BackingSource backingsource, string cacheConfigId)
        {
            byte[] readthruBytes;
            bool isOptionsFalse = true;
            #region "Readthru"

            IDictionary<string, IDictionary<string, Alachisoft.NCache.Config.Dom.Provider>> readthruRequiredProviders =
                new Dictionary<string, IDictionary<string, Alachisoft.NCache.Config.Dom.Provider>>();

            // Both session entries map a cache config id to a dictionary of providers keyed by
            // provider name.
            if (HttpContext.Session.TryGetValue("ReadThruProviders", out readthruBytes))
            {
                readthruRequiredProviders =
                    (IDictionary<string, IDictionary<string, Alachisoft.NCache.Config.Dom.Provider>>)Helper.DeSerialize(readthruBytes);
                IDictionary<string, Alachisoft.NCache.Config.Dom.Provider> providers = new Dictionary<string, Alachisoft.NCache.Config.Dom.Provider>();
                // When the outer dictionary is empty, `TryGetValue` is skipped and `providers`
                // stays the empty dictionary created above, so the null check below does not fire.
                // When the id is simply missing, `TryGetValue` sets `providers` to null.
                if (readthruRequiredProviders.Count > 0 && readthruRequiredProviders.TryGetValue(cacheConfigId, out providers))
                {
                    Provider[] readthruProvidersArray = new Provider[providers.Count];
                    int providersCount = 0;


                    foreach (KeyValuePair<string, Provider> item in providers)
                    {
                        // Only the provider whose key matches the chosen default gets
                        // `IsDefaultProvider` set; the flags on the other entries are left as they
                        // were deserialized.
                        if (item.Key == DefaultReadThruProvider)
                        {
                            item.Value.IsDefaultProvider = true;
                        }
                        readthruProvidersArray[providersCount++] = item.Value;
                    }
                    // Whatever array was there is replaced by the freshly built one, which holds
                    // one provider per dictionary entry in enumeration order.
                    if (CacheConfig.CacheSettings.BackingSource.Readthru.Providers == null)
                        CacheConfig.CacheSettings.BackingSource.Readthru.Providers = new Provider[readthruProvidersArray.Length];
                    CacheConfig.CacheSettings.BackingSource.Readthru.Providers = readthruProvidersArray;
                    isOptionsFalse = false;
                }

                // A null here means the session holds read-through data for other caches but not
                // this one, so read-through is turned off for this cache.
                if (providers == null)
                {
                    if (CacheConfig.CacheSettings.BackingSource.Readthru.Enabled)
                        CacheConfig.CacheSettings.BackingSource.Readthru.Enabled = false;
                }
            }
            #endregion
            #region "Writethru"
            byte[] writethruBytes;
            IDictionary<string, IDictionary<string, Alachisoft.NCache.Config.Dom.Provider>> writethruRequiredProviders =
                new Dictionary<string, IDictionary<string, Alachisoft.NCache.Config.Dom.Provider>>();
            if (HttpContext.Session.TryGetValue("WriteThruProviders", out writethruBytes))
            {
                writethruRequiredProviders =
                    (IDictionary<string, IDictionary<string, Alachisoft.NCache.Config.Dom.Provider>>)Helper.DeSerialize(writethruBytes);
                IDictionary<string, Alachisoft.NCache.Config.Dom.Provider> providers = new Dictionary<string, Alachisoft.NCache.Config.Dom.Provider>();
                // Same rule as for read-through: an empty outer dictionary leaves `providers`
                // non-null, while a missing id leaves it null and disables write-through below.
                if (writethruRequiredProviders.Count > 0 && writethruRequiredProviders.TryGetValue(cacheConfigId, out providers))
                {
                    Provider[] writethruProvidersArray = new Provider[providers.Count];
                    int providersCounter = 0;

                    foreach (KeyValuePair<string, Provider> item in providers)
                    {
                        if (item.Key == DefaultWriteThruProvider)
                        {
                            item.Value.IsDefaultProvider = true;
                        }
                        writethruProvidersArray[providersCounter++] = item.Value;
                    }
                    if (CacheConfig.CacheSettings.BackingSource.Writethru.Providers == null)
                        CacheConfig.CacheSettings.BackingSource.Writethru.Providers = new Provider[writethruProvidersArray.Length];
                    CacheConfig.CacheSettings.BackingSource.Writethru.Providers = writethruProvidersArray;
                    isOptionsFalse = false;
                }

                if (providers == null)
                {
                    if (CacheConfig.CacheSettings.BackingSource.Writethru.Enabled)
                        CacheConfig.CacheSettings.BackingSource.Writethru.Enabled = false;
                }

            }
            #endregion

            //If write-thru is enabled, the write-behind configuration is rebuilt
            if (CacheConfig.CacheSettings.BackingSource.Writethru.Enabled)
            {
                // The write-behind settings are rebuilt from scratch from the page's bound
                // properties, so no earlier write-behind values survive when write-through stays
                // enabled.
                CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind = new Alachisoft.NCache.Config.Dom.WriteBehind();

                // Batching adds a `BatchConfig` built from the interval and operation delay and
                // sets the mode string to "batch"; otherwise the mode is "non-batch" and no
                // `BatchConfig` is created.
                if (EnableBatching)
                {
                    CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig = new Alachisoft.NCache.Config.Dom.BatchConfig();
                    CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.BatchInterval = BatchInterval;
                    CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.OperationDelay = OperationDelay;
                    CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode = "batch";
                }
                else
                {
                    CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode = "non-batch";
                }

                // Throttling, requeue limit and eviction ratio are set in both modes.
                CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Throttling = ThrottlingOperations;
                CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.RequeueLimit = FailedOpsQueueLimit;
                CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Eviction = FailedOpsEvictionRatio;
            }
            else if (backingsource != null && backingsource.Writethru.WriteBehind != null)
            {
                //Otherwise the existing write-behind configuration is kept

                CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind = backingsource.Writethru.WriteBehind;
            }

            //If no write thru and read thru is enabled set BackingSource class to null
            if (isOptionsFalse && backingsource == null)
            {
                // With no provider list applied and no existing backing source, the whole
                // `BackingSource` section is removed from the configuration.
                CacheConfig.CacheSettings.BackingSource = null;
            }
        }

        /// <summary>
        /// Applies the custom-dependency providers held in session for `cacheConfigId` to
        /// `CacheConfig`, following the same rules as the read-through part of
        /// `ConfigureBackingSource`.
        /// </summary>
        private void ConfigureCustomDependency(Alachisoft.NCache.Config.Dom.CustomDependencyProvider customDependency, string cacheConfigId)
        {
            byte[] customDependencyBytes;

            #region "Custom Dependency"
            IDictionary<string, IDictionary<string, Alachisoft.NCache.Config.Dom.Provider>> customDependencyRequiredProviders =
                new Dictionary<string, IDictionary<string, Alachisoft.NCache.Config.Dom.Provider>>();
            if (HttpContext.Session.TryGetValue("CustomDependencyProviders", out customDependencyBytes))
            {

                IDictionary<string, Provider> providers = new Dictionary<string, Provider>();

                customDependencyRequiredProviders =
                    (IDictionary<string, IDictionary<string, Alachisoft.NCache.Config.Dom.Provider>>)Helper.DeSerialize(customDependencyBytes);

                // As in `ConfigureBackingSource`, an empty outer dictionary leaves `providers` as
                // an empty non-null dictionary, while a missing id makes it null.
                if (customDependencyRequiredProviders.Count > 0 && customDependencyRequiredProviders.TryGetValue(cacheConfigId, out providers))
                {
                    Provider[] customDependencyProvidersArray = new Provider[providers.Count];
                    int providersNum = 0;
                    // Unlike read-through and write-through, no provider is marked as the default;
                    // the values are copied in enumeration order.
                    foreach (KeyValuePair<string, Provider> item in providers)
                    {
                        customDependencyProvidersArray[providersNum++] = item.Value;
                    }
                    if (CacheConfig.CacheSettings.CustomDependency.Providers == null)
                        CacheConfig.CacheSettings.CustomDependency.Providers = new Provider[customDependencyProvidersArray.Length];
                    CacheConfig.CacheSettings.CustomDependency.Providers = customDependencyProvidersArray;
                }

                // Custom dependency is disabled only when the session has provider data but none
                // for this cache.
                if (providers == null)
                {
                    if (CacheConfig.CacheSettings.CustomDependency.Enabled)
                        CacheConfig.CacheSettings.CustomDependency.Enabled = false;
                }
            }
            #endregion
        }

        /// <summary>
        /// Activates a node on the cluster, with options to restart it and to do so gracefully. It
        /// returns true, a validation alert or an "Error: " string.
        /// </summary>
        public JsonResult OnPostMakeNodeActive(string serverIp, string configId, bool isRestartRequest, bool isGraceFul)
        {
            try
            {
                List<object> fields = new List<object>();
                ClusterCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                ValidationInfo validation = cacheManager.MakeNodeActive(serverIp, isRestartRequest, isGraceFul, securityModel, cancellationToken);
                // Here any positive code is treated as a failure. The alert carries the validation
                // info, the config id and the cache name in that order, so the client can name the
                // cache in its message.
                if (validation.validationCode > 0)
                {
                    fields.Add(validation);
                    fields.Add(configId);
                    fields.Add(cacheManager.CacheName);
                    KeyValuePair<string, List<object>> validationAlert = new KeyValuePair<string, List<object>>("validationexception", fields);
                    return new JsonResult(validationAlert);


                }
            }
            catch (Exception exc)
            {
                // The exception message is logged with `serverIp` as an argument and also sent
                // back as plain text, so the client never gets a 500 from this handler.
                _logger.LogError(exc.Message, serverIp);
                return new JsonResult("Error: " + exc.Message);
            }
            return new JsonResult(true);
        }

        #region extract-classes-fields

        /// <summary>
        /// `RequestSizeLimit` raises the request body cap to 100,000,000 bytes, so large assembly
        /// uploads are accepted.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostExtractCompactSerializationAssembly(List<Microsoft.AspNetCore.Http.IFormFile> files)
        {
            // Builds a type tree from the uploaded assemblies for compact serialization. The
            // "CompactDisplayType" session registration that follows is what
            // `OnPostGetAttributesForCompactType` later reads through
            // `UpdateTreeHelperWithSessionEntry`.
            List<TreeObject> _tree = _treeHelper.ExtractFiles(files, "", true, false);
            AddDisplayTypeInCacheSession("CompactDisplayType");
            AddJavaTypeInCacheSession();
            return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(_tree)));
        }


        /// <summary>
        /// Returns the built-in generic types as a tree, registering the same "CompactDisplayType"
        /// session entry as the upload handler.
        /// </summary>
        public JsonResult OnPostDefaultGeneric()
        {
            List<TreeObject> finalTree = new List<TreeObject>();
            try
            {
                finalTree.AddRange(_treeHelper.GetDefaultGenerics());
                AddDisplayTypeInCacheSession("CompactDisplayType");
            }
            catch (Exception)
            {
                // Errors are swallowed here, so the client gets an empty array if
                // `GetDefaultGenerics` throws, or the full tree if only the session step fails.
                Console.WriteLine();
            }
            return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(finalTree)));
        }

        /// <summary>
        /// Primitive-type counterpart of `OnPostDefaultGeneric`, with the same error handling and
        /// the same "CompactDisplayType" registration.
        /// </summary>
        public JsonResult OnPostDefualtPrimitive()
        {
            List<TreeObject> finalTree = new List<TreeObject>();
            try
            {
                finalTree.AddRange(_treeHelper.GetPrimitiveTypes());
                AddDisplayTypeInCacheSession("CompactDisplayType");
            }
            catch (Exception)
            {
                Console.WriteLine();
            }
            return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(finalTree)));
        }

        public JsonResult OnPostGetAttributesForCompactType(Dictionary<string, string> datalist, string exitingtree, bool IsTTypeSelected)
        {
            // Restores the helper's state from the session entry written by the extraction
            // handlers before asking it for the fields of the chosen types.
            UpdateTreeHelperWithSessionEntry("CompactDisplayType");
            return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(_treeHelper.GetFieldForCompactTypes(datalist, IsTTypeSelected))));
        }

        /// <summary>
        /// Looks through the uploaded assemblies for implementations of IGenericTypeProvider and
        /// saves every file under a per-config temporary folder.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostGenericTypeProvider(List<Microsoft.AspNetCore.Http.IFormFile> files, string configId)
        {
            List<string> handlerClasses = new List<string>();

            string baseFolder = Path.GetFullPath(Path.Combine(Path.GetTempPath(), TempManagerFolder));
            string folder = Path.GetFullPath(Path.Combine(baseFolder, configId));

            // Containment check: `configId` must resolve to a folder strictly inside `baseFolder`.
            // For example, "../x" resolves to a sibling folder and is rejected. An empty id is
            // rejected too, because it resolves to `baseFolder` itself, which lacks the trailing
            // separator.
            if (!folder.StartsWith(baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return new JsonResult("Invalid configuration id.");
            }

            try
            {
                // Any earlier upload for this config is wiped first, so the folder only holds the
                // current batch. Failures while deleting or creating the folder are ignored.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
            catch (Exception)
            {
            }


            foreach (Microsoft.AspNetCore.Http.IFormFile file in files)
            {
                try
                {
                    // The key is an assembly's full name and the value lists the matching classes;
                    // files that fail to load are logged and skipped without stopping the loop.
                    KeyValuePair<string, List<string>> assemblyNameAndClasses = Helper.ExtractFile(file, "IGenericTypeProvider", configId);

                    if (assemblyNameAndClasses.Value.Count > 0)
                    {
                        // Keeps the text before the first comma of the full name and adds ".dll";
                        // for example, "Lib, Culture=neutral" becomes "Lib.dll".
                        string AssemblyName = assemblyNameAndClasses.Key.Split(",")[0] + ".dll";
                        // Each matching assembly overwrites "AssemblyName", so after several
                        // uploads the session holds the last one that had implementations.
                        HttpContext.Session.Set("AssemblyName", Helper.Serialize(AssemblyName));

                        handlerClasses.AddRange(assemblyNameAndClasses.Value);
                    }

                    // Save assemblies to custom location
                    Helper.UploadingFile(file, configId, folder);

                }
                catch (Exception exc)
                {
                    Console.WriteLine(exc);
                }
            }
            // The classes from all files are returned together; when none matched, a plain message
            // is returned instead of an array.
            if (handlerClasses.Count > 0)
            {
                return new JsonResult(handlerClasses);
            }
            else
            {
                return new JsonResult("No suitable implementation found for IGenericTypeProvider.");
            }
        }

        /// <summary>
        /// Loads the handler types of `classname` from the assembly recorded in session by
        /// `OnPostGenericTypeProvider`.
        /// </summary>
        public JsonResult OnPostGetGenericHandlerType(string classname, string configId)
        {
            string assemblyName = GetSessionValue<string>("AssemblyName");
            try
            {
                CompactClass[] resultArray = _genericProviderHelper.GetGenericTypeHandlerClass(classname, assemblyName, configId);

                // A null result from the helper falls through to an empty string, and an exception
                // is returned as the JSON body.
                if (resultArray != null)
                {
                    return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(resultArray)));
                }
            }
            catch (Exception exc)
            {
                return new JsonResult(exc);
            }
            return new JsonResult("");
        }
        /// <summary>
        /// Lists the attributes of `className` in the uploaded files, with `fieldNames` giving the
        /// fields that already exist as a comma-separated string.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostEditAttributeHandler(List<Microsoft.AspNetCore.Http.IFormFile> files, string configId, string className, string fieldNames)
        {
            try
            {
                string[] existingFields = null;
                // A null `fieldNames` stays null instead of becoming an empty array, and the tree
                // helper receives it as null.
                if (fieldNames != null)
                {
                    existingFields = fieldNames.Split(",");
                }

                return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(_treeHelper.GetAttributeOfSelectedClass(files, className, existingFields))));
            }
            catch (Exception ex)
            {
                // The error message is serialized to a JSON string first and then wrapped in the
                // result.
                return new JsonResult(JsonConvert.SerializeObject(ex.Message));
            }
        }

        /// <summary>
        /// Extracts portable types from the uploaded files and merges them with the .NET and Java
        /// portable types already stored through `Helper`.
        /// </summary>
        [RequestSizeLimit(100000000)]
        public JsonResult OnPostPortableHandler(List<Microsoft.AspNetCore.Http.IFormFile> files)
        {
            try
            {
                List<TreeObject> _tree = _portableProviderHelper.ExtractFiles(files, "");

                //for   protable libraries awaiting to load these types 
                if (_portableProviderHelper.classFields.Count > 0)
                {
                    // Class fields are stored only when the extraction found some, so an upload
                    // with no classes leaves the earlier entry in place.
                    Helper.AddCacheObject("PortableClassesWithFields", _portableProviderHelper.classFields);
                }


                // When .NET types are already stored, new entries are added and matching keys are
                // overwritten in the dictionary returned by `GetTypeInfo`, and this branch does
                // not call `AddCacheObject`. Otherwise the new set is stored only if it is
                // non-empty.
                if (Helper.ContainTypeInfo("PortableClassObject") == true)
                {
                    Dictionary<string, Alachisoft.NCache.Common.AssemblyBrowser.TypeInfo> netTypes =
                        Helper.GetTypeInfo("PortableClassObject");

                    foreach (KeyValuePair<string, Alachisoft.NCache.Common.AssemblyBrowser.TypeInfo> item in _portableProviderHelper.DotNetTypes)
                    {
                        if (!netTypes.ContainsKey(item.Key))
                            netTypes.Add(item.Key, item.Value);
                        else
                            netTypes[item.Key] = item.Value;
                    }
                }
                else if (_portableProviderHelper.DotNetTypes.Count > 0)
                    Helper.AddCacheObject("PortableClassObject", _portableProviderHelper.DotNetTypes);



                // Java types follow the same merge rule under "PortableClassObjectJava": keys seen
                // again take the newest field list.
                if (Helper.ContainTypeInfo("PortableClassObjectJava") == true)
                {
                    Dictionary<string, List<Fields>> javaTypesExisting =
                        Helper.GetJavaTypeInfo("PortableClassObjectJava");
                    foreach (KeyValuePair<string, List<Fields>> item in _portableProviderHelper.JavaTypes)
                    {
                        if (!javaTypesExisting.ContainsKey(item.Key))
                            javaTypesExisting.Add(item.Key, item.Value);
                        else
                            javaTypesExisting[item.Key] = item.Value;
                    }
                }
                else if (_portableProviderHelper.JavaTypes.Count > 0)
                    Helper.AddCacheObject("PortableClassObjectJava", _portableProviderHelper.JavaTypes);

                return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(_tree)));
            }
            catch (Exception e)
            {
                // The full exception is logged, but only its message is returned to the client.
                _logger.LogError("Error:" + e);
                return new JsonResult(e.Message);
            }
        }

        #endregion
    }
}
