/*
 * Fills the clustered-cache details page from the cache's stored configuration and serves two AJAX
 * post handlers. OnGet first resolves a config id, registering the cache with the session cache
 * manager by name when needed. It then copies settings from the cluster cache manager into page
 * properties. Provider and parameter maps kept in the HTTP session are merged with this cache's
 * values and written back, so later requests in the same session can read them. Stored secrets are
 * decrypted by asking each server node in turn for a key. OnPostRemoveNodeForcefully re-registers
 * a reduced cluster configuration on the affected nodes, and OnPostGetClientAppSettings builds
 * client settings text.
 */
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.WebManager;
using Alachisoft.NCache.WebManager.Exceptions;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.WebManager.State.Management;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Localization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;


namespace QuaroTix.Pages.ClusteredCaches
{
    public partial class DetailsModel : AbstractPageModel
    {
        /// <summary>
        /// A non-empty configId wins; cacheName is used only when configId is empty. When reroute
        /// parses to true, the JSON blocks near the end are replaced with EmptyArray and Redirected
        /// echoes the reroute text. Text that bool.Parse rejects, such as "yes", throws.
        /// </summary>
        public void OnGet(string configId, string clientCacheConfigId, string reroute, string cacheName = "")
        {
            // Stays null unless the full-data client cache branch near the end fills it.
            string[] refDataset = null;

            // A name alone cannot be mapped to a config id until a manager for that cache has been
            // registered, so the lookup on the bound node must run first.
            if (string.IsNullOrEmpty(configId) && !string.IsNullOrEmpty(cacheName))
            {
                if (!LoadRequestedCache(SessionCacheManager, cacheName))
                {
                    // The cache name was not found among the caches reported by the bound node, or
                    // there is no bound node.
                    throw new CacheRemovedCompletelyException(cacheName);
                }

                configId = SessionCacheManager.GetConfigIdCacheName(cacheName);
            }

            // The `as` cast yields null when the manager is missing or is not a
            // ClusterCacheManager, and the next lines then fail with a NullReferenceException.
            var cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            // Runs before CacheSettings is read, so anything it updates on the manager is
            // reflected in every value copied below.
            OnPostRefreshCache(configId);
            CacheConfig = cacheManager.CacheSettings;
            CacheConfig.CacheSettings.Initialize();
            // An empty map gives the view a non-null collection when the deployment lists no
            // client nodes.
            ClientNodeNames = new Dictionary<string, ClientStatus>();

            if (CacheConfig.CacheDeployment.ClientNodes != null)
            {
                ClientNodeNames = cacheManager.GetInitialClientNodes(CacheConfig.CacheDeployment.ClientNodes.NodesList.ToArray());
            }

            Name = CacheConfig.Name;
            Topology = CacheConfig.CacheSettings.CacheTopology.Topology;
            OSPlatform = cacheManager.OSPlatform;

            // The three provider maps and the loader parameter map are keyed by ConfigID. Entries
            // restored from session for other caches are kept, and only this cache's entry is
            // replaced.
            IDictionary<string, IDictionary<string, Provider>> readThruProvider;
            IDictionary<string, IDictionary<string, Provider>> writeThruProvider;
            IDictionary<string, IDictionary<string, Provider>> customDependencyProviders;
            IDictionary<string, IDictionary<string, string>> cacheLoaderParams_local;
            IDictionary<string, string> conflictResolverParams;
            IList<String> emailRecipients;
            IList<String> emailRecipientsCC;


            // The module name match is exact and case-sensitive. The first parameter is taken as
            // the index path, which throws if the module has no parameters. If several modules
            // match, the last one wins.
            if (IsDistributedLucene)
            {
                foreach (Alachisoft.NCache.Config.Dom.Module module in CacheConfig.CacheSettings.Modules.ExternalModules)
                {


                    if (module.ModuleName.Equals("lucene-net-4.8"))
                    {
                        EnableLuceneIndex = true;
                        ExistingLuceneIndexPath = module.Parameters[0].ParamValue;
                    }
                }
            }

            MaxSharedTypeHandler = Alachisoft.NCache.PremiseProvider.Utility.Helper.GetMaxSharedTypeID(CacheConfig.CacheSettings.DataSharing);

            // The status list fetched here is the input to GetNodeStatus, so this call must come
            // first.
            ServerInfos = cacheManager.GetServerStatus(true);
            IsCacheRunning = cacheManager.GetNodeStatus(ServerInfos);
            // These empty defaults are used only when the session holds no earlier copy under the
            // matching key.
            readThruProvider = new Dictionary<string, IDictionary<string, Provider>>();
            writeThruProvider = new Dictionary<string, IDictionary<string, Provider>>();
            customDependencyProviders = new Dictionary<string, IDictionary<string, Provider>>();


            cacheLoaderParams_local = new Dictionary<string, IDictionary<string, string>>();
            emailRecipients = new List<string>();

            emailRecipientsCC = new List<String>();

            conflictResolverParams = new Dictionary<string, string>();


            byte[] sessio_readThruProvider;
            // The session value replaces the empty default wholesale. The cast throws
            // InvalidCastException if the key holds data of another shape.
            if (HttpContext.Session.TryGetValue("ReadThruProviders", out sessio_readThruProvider))
            {
                readThruProvider = (IDictionary<string, IDictionary<string, Provider>>)Helper.DeSerialize(sessio_readThruProvider);
            }

            byte[] sessio_writeThruProvider;
            if (HttpContext.Session.TryGetValue("WriteThruProviders", out sessio_writeThruProvider))
            {
                writeThruProvider = (IDictionary<string, IDictionary<string, Provider>>)Helper.DeSerialize(sessio_writeThruProvider);
            }

            byte[] sessio_customDependencyProviders;
            if (HttpContext.Session.TryGetValue("CustomDependencyProviders", out sessio_customDependencyProviders))
            {
                customDependencyProviders = (IDictionary<string, IDictionary<string, Provider>>)Helper.DeSerialize(sessio_customDependencyProviders);
            }

            byte[] sessio_cacheLoaderParams;
            if (HttpContext.Session.TryGetValue("CacheLoaderParams", out sessio_cacheLoaderParams))
            {
                cacheLoaderParams_local = (IDictionary<string, IDictionary<string, string>>)Helper.DeSerialize(sessio_cacheLoaderParams);
            }

            // The client cache section is loaded when the caller passes its id or when the cluster
            // settings name a client cache.
            if (!string.IsNullOrEmpty(clientCacheConfigId) || !string.IsNullOrEmpty(cacheManager.CacheSettings.CacheSettings.ClientCache?.Name))
            {
                ClientCacheConfig = cacheManager.GetClientCacheConfig;


                // If the manager returns no client cache config, all client-cache fields keep
                // their defaults.
                if (ClientCacheConfig != null)
                {
                    if (ClientCacheConfig.CacheSettings.InProc)
                    {
                        IsolationCC = "inproc";
                    }
                    else
                    {
                        IsolationCC = "outproc";
                    }

                    if (ClientCacheConfig.CacheSettings.SQLDependencyConfig != null)
                    {
                        // Custom notification mode means the SQL dependency section exists and
                        // UseDefault is false. Without that section the flag is left unchanged.
                        UseCustomSQLNotificationModeClientCache = (ClientCacheConfig.CacheSettings.SQLDependencyConfig.UseDefault == false);
                    }

                    // All three trace flags must be on. Any one being off leaves
                    // DetailedLoggingClientCache unchanged.
                    if (ClientCacheConfig.CacheSettings.Log != null && ClientCacheConfig.CacheSettings.Log.TraceNotices && ClientCacheConfig.CacheSettings.Log.TraceWarnings &&
                        ClientCacheConfig.CacheSettings.Log.TraceDebug)
                    {
                        DetailedLoggingClientCache = true;
                    }

                    Alachisoft.NCache.Config.Dom.AlertsNotifications alertsCC = ClientCacheConfig.CacheSettings.AlertsNotifications;

                    if (alertsCC != null && alertsCC.EMailNotifications != null)
                    {
                        // Each server node is tried in turn for the credentials key, stopping at
                        // the first successful decryption. A failing node is flagged and logged
                        // before the next one is tried. CredentialsEncryptionKey is a static
                        // member, so the key is set process-wide. The cluster-level block below
                        // writes EMailNotificationPassword too, so when both sections are
                        // configured the later value is kept.
                        if (alertsCC.EMailNotifications.Password != null)
                        {
                            foreach (ServerNode node in CacheConfig.CacheDeployment.Servers.NodesList)
                            {
                                var managementNode = nodeManager.CreateOrGet(node.IP);
                                try
                                {
                                    Alachisoft.NCache.Common.EncryptionUtil.CredentialsEncryptionKey = managementNode.GetCEKFromServer(securityModel, cancellationToken);
                                    EMailNotificationPassword = Alachisoft.NCache.Common.EncryptionUtil.DecryptKey(alertsCC.EMailNotifications.Password, true);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // The null-conditional guards against CreateOrGet returning
                                    // null; the failure is still logged on the next line.
                                    managementNode?.AddDecryptionFailureNotofication();
                                    _logger?.LogError(ex.ToString());
                                }
                            }

                        }

                        SmtpPortCC = alertsCC.EMailNotifications.SmtpPort;

                        // Recipient IDs go to the CC list, which is rebuilt on every request and
                        // stored in session further down.
                        if (alertsCC.EMailNotifications.Recipients != null && alertsCC.EMailNotifications.Recipients.Length != 0)
                        {
                            foreach (NotificationRecipient notificationRecipient in alertsCC.EMailNotifications.Recipients)
                            {
                                emailRecipientsCC.Add(notificationRecipient.ID);
                            }
                        }
                    }


                }
            }

            //evictionpolicy
            EvictionRatio = System.Convert.ToInt32(CacheConfig.CacheSettings.EvictionPolicy.EvictionRatio);

            //backing source

            if (CacheConfig.CacheSettings.BackingSource != null)
            {

                //readthru
                if (CacheConfig.CacheSettings.BackingSource.Readthru.Providers != null && CacheConfig.CacheSettings.BackingSource.Readthru.Providers.Count() > 0)
                {
                    // Each non-null provider is cloned, and IsDefaultProvider is cleared on the
                    // clone, not on the configured object. The default's name is kept in
                    // DefaultReadThruProvider instead. Example: A (default) and B give
                    // DefaultReadThruProvider "A" and a map with A and B, both non-default.
                    // Duplicate names make Add throw, and with several defaults the last one wins.
                    IDictionary<string, Provider> readThruProviders = new Dictionary<string, Provider>();

                    foreach (Provider provider in CacheConfig.CacheSettings.BackingSource.Readthru.Providers)
                    {
                        if (provider != null)
                        {

                            Provider temp = (Provider)provider.Clone();
                            if (provider.IsDefaultProvider)
                            {
                                DefaultReadThruProvider = provider.ProviderName;
                                temp.IsDefaultProvider = false;
                            }
                            readThruProviders.Add(temp.ProviderName, temp);
                        }
                    }

                    // An empty result leaves any session entry for this config id untouched.
                    if (readThruProviders.Count > 0)
                    {
                        // This overwrites only this config's entry, so maps restored for other
                        // caches stay as they were.
                        if (readThruProvider.ContainsKey(CacheConfig.ConfigID))
                        {
                            readThruProvider[CacheConfig.ConfigID] = readThruProviders;
                        }
                        else
                        {
                            readThruProvider.Add(CacheConfig.ConfigID, readThruProviders);
                        }
                    }
                }

                //writehru

                if (CacheConfig.CacheSettings.BackingSource.Writethru.Providers != null && CacheConfig.CacheSettings.BackingSource.Writethru.Providers.Count() > 0)
                {
                    // Same cloning and default-stripping as read-through, recording the default in
                    // DefaultWriteThruProvider.
                    IDictionary<string, Provider> writeThruProviders = new Dictionary<string, Provider>();
                    foreach (Provider provider in CacheConfig.CacheSettings.BackingSource.Writethru.Providers)
                    {
                        if (provider != null)
                        {
                            Provider temp = (Provider)provider.Clone();
                            if (provider.IsDefaultProvider)
                            {
                                DefaultWriteThruProvider = provider.ProviderName;
                                temp.IsDefaultProvider = false;
                            }
                            writeThruProviders.Add(temp.ProviderName, temp);
                        }
                    }

                    if (writeThruProviders.Count > 0)
                    {
                        if (writeThruProvider.ContainsKey(CacheConfig.ConfigID))
                        {
                            writeThruProvider[CacheConfig.ConfigID] = writeThruProviders;
                        }
                        else
                        {
                            writeThruProvider.Add(CacheConfig.ConfigID, writeThruProviders);
                        }
                    }
                }

                //writebehind

                if (CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind != null)
                {
                    if (CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig != null)
                    {
                        // Case-sensitive comparison: only the exact text "batch" turns batching
                        // on. Any other mode, including "Batch", turns it off.
                        if (CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode == "batch")
                        {
                            EnableBatching = true;
                        }
                        else
                        {
                            EnableBatching = false;
                        }
                        //Batching Config
                        OperationDelay = CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.OperationDelay;
                        // OperationDelay and BatchInterval are read only when a BatchConfig
                        // section exists.
                        BatchInterval = CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.BatchInterval;
                    }

                    // Throttling, requeue limit and eviction are read whenever write-behind
                    // exists, whether or not BatchConfig is present.
                    ThrottlingOperations = CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Throttling;
                    FailedOpsQueueLimit = CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.RequeueLimit;
                    FailedOpsEvictionRatio = CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Eviction;
                }

            }

            //custom dependency 

            if (CacheConfig.CacheSettings.CustomDependency != null && CacheConfig.CacheSettings.CustomDependency.Providers != null && CacheConfig.CacheSettings.CustomDependency.Providers.Count() > 0)
            {
                // Custom dependency providers are cloned and keyed by name like the others but
                // have no default provider. A duplicate name makes Add throw.
                IDictionary<string, Provider> customProviders = new Dictionary<string, Provider>();

                foreach (Provider provider in CacheConfig.CacheSettings.CustomDependency.Providers)
                {
                    if (provider != null)
                    {
                        Provider temp = (Provider)provider.Clone();
                        customProviders.Add(temp.ProviderName, temp);
                    }
                }

                if (customProviders.Count > 0)
                {
                    if (customDependencyProviders.ContainsKey(CacheConfig.ConfigID))
                    {
                        customDependencyProviders[CacheConfig.ConfigID] = customProviders;
                    }
                    else
                    {
                        customDependencyProviders.Add(CacheConfig.ConfigID, customProviders);
                    }
                }
            }

            //expiration policy

            if (CacheConfig.CacheSettings.ExpirationPolicy != null)
            {
                // A zero value leaves the page property unchanged. Example: Default 0 and Longer
                // 30 set only DefaultAbsoluteLonger, to 30.
                if (CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Default != 0)
                {
                    DefaultAbsolute = CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Default;
                }

                if (CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Longer != 0)
                {
                    DefaultAbsoluteLonger = CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Longer;
                }

                if (CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Default != 0)
                {
                    DefaultSliding = CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Default;
                }

                if (CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Longer != 0)
                {
                    DefaultSlidingLonger = CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Longer;
                }
            }

            //cache loader

            if (CacheConfig.CacheSettings.CacheLoader != null)
            {

                // These three loader values are copied whenever a CacheLoader section exists, even
                // if it has no parameters.
                NoOfRetries = CacheConfig.CacheSettings.CacheLoader.Retries;

                RetryInterval = CacheConfig.CacheSettings.CacheLoader.RetryInterval;

                RefreshInterval = CacheConfig.CacheSettings.CacheLoader.RefresherInterval;


                if (CacheConfig.CacheSettings.CacheLoader.Parameters != null && CacheConfig.CacheSettings.CacheLoader.Parameters.Length != 0)
                {
                    // Parameters are keyed by Name, so two parameters with the same name make Add
                    // throw.
                    IDictionary<string, string> cacheLoaderParameters = new Dictionary<string, string>();

                    foreach (Parameter parameter in CacheConfig.CacheSettings.CacheLoader.Parameters)
                    {
                        cacheLoaderParameters.Add(parameter.Name, parameter.ParamValue);
                    }

                    if (cacheLoaderParams_local.ContainsKey(CacheConfig.ConfigID))
                    {
                        cacheLoaderParams_local[CacheConfig.ConfigID] = cacheLoaderParameters;
                    }
                    else
                    {
                        cacheLoaderParams_local.Add(CacheConfig.ConfigID, cacheLoaderParameters);
                    }
                }
            }

            //conflict resolver
            if (CacheConfig.CacheSettings.ConflictResolver != null)
            {
                if (CacheConfig.CacheSettings.ConflictResolver.Parameters != null && CacheConfig.CacheSettings.ConflictResolver.Parameters.Length != 0)
                {
                    foreach (Parameter parameter in CacheConfig.CacheSettings.ConflictResolver.Parameters)
                    {
                        // These parameters are not keyed by config id. The map starts empty on
                        // each request and is never read back from session, so the stored copy
                        // holds only this cache's resolver parameters.
                        conflictResolverParams.Add(parameter.Name, parameter.ParamValue);
                    }
                }
            }


            //Email Notifications
            var alerts = CacheConfig.CacheSettings.AlertsNotifications;
            if (alerts != null && alerts.EMailNotifications != null)
            {
                // Same node-by-node key fetch and first-success break as the client cache block,
                // here for the cluster-level email password.
                foreach (ServerNode node in CacheConfig.CacheDeployment.Servers.NodesList)
                {
                    var managementNode = nodeManager.CreateOrGet(node.IP);
                    try
                    {
                        Alachisoft.NCache.Common.EncryptionUtil.CredentialsEncryptionKey = managementNode.GetCEKFromServer(securityModel, cancellationToken);
                        EMailNotificationPassword = Alachisoft.NCache.Common.EncryptionUtil.DecryptKey(alerts.EMailNotifications.Password, true);
                        break;
                    }
                    catch (Exception ex)
                    {
                        managementNode?.AddDecryptionFailureNotofication(); ;
                        _logger?.LogError(ex.ToString());
                    }
                }

                // Unlike the decryption loop, the port and recipients are copied even when every
                // node failed.
                SmtpPort = alerts.EMailNotifications.SmtpPort;
                if (alerts.EMailNotifications.Recipients != null && alerts.EMailNotifications.Recipients.Length > 0)
                {
                    foreach (NotificationRecipient notificationRecipient in alerts.EMailNotifications.Recipients)
                    {
                        emailRecipients.Add(notificationRecipient.ID);
                    }
                }
            }

            //detailed logging

            if (CacheConfig.CacheSettings.Log != null && CacheConfig.CacheSettings.Log.TraceNotices && CacheConfig.CacheSettings.Log.TraceWarnings && CacheConfig.CacheSettings.Log.TraceDebug)
            {
                // Set only when notices, warnings and debug tracing are all enabled.
                DetailedLogging = true;
            }

            //client logging

            ClientSettings clientSettings = CacheConfig.CacheSettings.ClientSettings;

            if (clientSettings != null && clientSettings.Logging != null)
            {
                ClientLoggingEnabled = clientSettings.Logging.EnableLogs;

                // Whether the configured log level counts as detailed is decided by
                // ClientCacheConfigBuilder.IsDetailedLogLevel.
                DetailedClientLogging = ClientCacheConfigBuilder.IsDetailedLogLevel(clientSettings.Logging.LogLevel);
            }

            // A missing ClientSettings section counts as counters enabled, and otherwise the
            // configured flag is used.
            ClientPerfCountersEnabled = clientSettings == null || clientSettings.PerfCountersEnabled;

            //SQL dependency

            if (CacheConfig.CacheSettings.SQLDependencyConfig != null)
            {
                UseCustomSQLNotificationMode = (CacheConfig.CacheSettings.SQLDependencyConfig.UseDefault == false);
            }

            // All collected maps and lists are written back after processing, so the post handlers
            // and later loads in this session can read them.
            HttpContext.Session.Set("CustomDependencyProviders", Helper.Serialize(customDependencyProviders));
            HttpContext.Session.Set("ReadThruProviders", Helper.Serialize(readThruProvider));
            HttpContext.Session.Set("WriteThruProviders", Helper.Serialize(writeThruProvider));

            HttpContext.Session.Set("CacheLoaderParams", Helper.Serialize(cacheLoaderParams_local));

            HttpContext.Session.Set("EmailRecipients", Helper.Serialize(emailRecipients));
            HttpContext.Session.Set("EmailRecipientsCC", Helper.Serialize(emailRecipientsCC));

            HttpContext.Session.Set("ConflictResolverParams", Helper.Serialize(conflictResolverParams));

            // The cache's encryption key is decrypted the same way, but with the key-encryption
            // key from GetKEKFromServer and false as the second DecryptKey argument.
            if (CacheConfig.CacheSettings.Encryption != null && CacheConfig.CacheSettings.Encryption.Key != null)
            {
                foreach (ServerNode node in CacheConfig.CacheDeployment.Servers.NodesList)
                {
                    var managementNode = nodeManager.CreateOrGet(node.IP);

                    try
                    {
                        Alachisoft.NCache.Common.EncryptionUtil.KeyEcryptionKey = managementNode.GetKEKFromServer(securityModel, cancellationToken);
                        EncryptionField = Alachisoft.NCache.Common.EncryptionUtil.DecryptKey(CacheConfig.CacheSettings.Encryption.Key, false);
                        break;
                    }
                    catch (Exception ex)
                    {
                        managementNode?.AddDecryptionFailureNotofication();
                        _logger?.LogError(ex.ToString());
                    }
                }
            }

            //Compact Serialization

            MaxTypeHandler = CacheConfig.CacheSettings.CompactSerialization != null ? Helper.GetMaxTypeFromCompactClasses(CacheConfig.CacheSettings.CompactSerialization.CompactClasses) : 3000;

            // When compact serialization is absent, MaxTypeHandler on the line above defaults to
            // 3000. A null reroute is treated as a full load.
            if (reroute == null || !bool.Parse(reroute))
            {
                // EmptyArray is the placeholder used throughout when a section is absent or the
                // load is rerouted.
                CompactSerliazation = CacheConfig.CacheSettings.CompactSerialization != null ? JsonConvert.SerializeObject(CacheConfig.CacheSettings.CompactSerialization.CompactClasses) : EmptyArray;

                // Security is read from the node at this host's bound IP. .Result blocks the
                // request until the security map arrives.
                if (securityModel != null)
                {
                    var ip = Helper.GetBindedIPAddress();
                    var securityMap = nodeManager.CreateOrGet(ip);
                    var securityConfig = securityMap.GetSecurityMap(cancellationToken).Result;
                    isNodeSecurityEnabled = securityConfig.Enabled;
                }
                else
                {
                    isNodeSecurityEnabled = false;
                }

                SecurityInfo = CacheConfig.CacheSettings.Security != null ? JsonConvert.SerializeObject(CacheConfig.CacheSettings.Security) : EmptyArray;

                //query indices
                if (CacheConfig.CacheSettings.QueryIndices != null && CacheConfig.CacheSettings.QueryIndices.Classes != null)
                {
                    QueryIndices = JsonConvert.SerializeObject(CacheConfig.CacheSettings.QueryIndices.Classes);
                }
                else
                {
                    QueryIndices = EmptyArray;
                }

                //distribution datasets
                if (CacheConfig.CacheSettings.CacheLoader != null && CacheConfig.CacheSettings.CacheLoader.Tags != null && CacheConfig.CacheSettings.CacheLoader.Tags.DistributionHints.Length > 0)
                {
                    // Hints are serialized only when there is at least one distribution hint.
                    DistributionDatasets = JsonConvert.SerializeObject(CacheConfig.CacheSettings.CacheLoader.Tags.DistributionHints);
                }
                else
                {
                    DistributionDatasets = EmptyArray;
                }

                // Redirected is a string, not a bool, because the reroute branch copies the raw
                // request text into it.
                Redirected = "false";
            }
            else
            {
                CompactSerliazation = EmptyArray;
                SecurityInfo = EmptyArray;
                QueryIndices = EmptyArray;
                DistributionDatasets = EmptyArray;
                // Echoes the caller's text as given, for example "True", which bool.Parse
                // accepted.
                Redirected = reroute;
            }
            if (CacheConfig.CacheSettings.DataPersistence != null)
            {
                // The persistence tab is preselected whenever persistence is configured.
                ActiveTab = "#persistencesetting";
                GetProviderSettingsFromConfig();
            }
            else
            {
                // Without persistence settings, provider objects and an empty CacheDataPersistence
                // are created so the view still has objects to bind.
                InitializeProviderObjects();
                DataPersistence = new CacheDataPersistence();
            }

            // Reference datasets apply only when the loaded client cache is of the full-data type.
            if (ClientCacheConfig?.CacheSettings?.ClientCacheSettings.Type == fullDataClientCache)
            {
                if (CacheConfig.CacheSettings.ClientCache?.RefDatasets?.Enabled == true)
                {
                    RefDataset[] refDatasetArray = CacheConfig.CacheSettings.ClientCache.RefDatasets.RefDataset;
                    // A null dataset array becomes an empty array, giving "[]". Two datasets with
                    // type names X and Y give ["X","Y"].
                    int length = (refDatasetArray == null) ? 0 : refDatasetArray.Length;
                    refDataset = new string[length];

                    for (int i = 0; i < length; i++)
                    {
                        refDataset[i] = refDatasetArray[i].TypeName;
                    }
                    ListOfRefDataset = JsonConvert.SerializeObject(refDataset);
                    // IsSqlQueryAllowedOnClientCache takes its value from
                    // FailQueryOnPartialDataset.
                    IsSqlQueryAllowedOnClientCache = CacheConfig.CacheSettings.ClientCache.RefDatasets.FailQueryOnPartialDataset;
                    DisableL2FallbackOnMiss = CacheConfig.CacheSettings.ClientCache.RefDatasets.DisableL2FallbackOnMiss;
                    DataReloadThreshold = CacheConfig.CacheSettings.ClientCache.RefDatasets.ResyncPoint;
                }
            }
            Modules = new Dictionary<string, ModuleInfo>();
            Modules = cacheManager.GetAllConfiguredModules();


            // The module map is stored in session under CachingModules, next to the other maps
            // written above.
            HttpContext.Session.Set("CachingModules", Helper.Serialize(Modules));
        }

        /// <summary>
        /// Compares names case-insensitively through ToLower on both sides. Only the first match is
        /// registered with the session manager, and the method returns false when there is no bound
        /// node or no match.
        /// </summary>
        public bool LoadRequestedCache(SessionCacheManager sessionCacheManager, string cacheName)
        {
            var node = Helper.GetBindedIPAddressNode();
            if (node != null)
            {
                // Blocks on the async call with a default cancellation token and lists caches of
                // every topology.
                foreach (var pair in node.GetCachesAsync(Alachisoft.NCache.Common.Enum.CacheTopology.All, default).Result)
                {
                    var configId = pair.Key;
                    var cacheConfig = pair.Value;

                    if (cacheConfig.Name.ToLower().Equals(cacheName.ToLower()))
                    {
                        var cacheManagerParams = new CacheManagerParams
                        {
                            Logger = _logger,
                            CacheConfig = cacheConfig
                        };

                        sessionCacheManager.CreateOrGetClusterCacheManager(cacheManagerParams);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the first listed server whose IP differs from ip, ignoring case, as the
        /// coordinator. It checks that the cache is registered and clustered there, then asks it
        /// for a configuration without ip. That configuration is registered on each affected node.
        /// The RPC service is disposed in finally on every path.
        /// </summary>
        public JsonResult OnPostRemoveNodeForcefully(string configId, string ip, string cacheName)
        {
            NCacheRPCService nCacheRPC = new NCacheRPCService(String.Empty);

            try
            {
                var cacheManager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
                SessionCacheManager.GetCacheManager(configId);
                string newLeavingCoordinator = null;
                foreach (ServerNode node in cacheManager.CacheConfiguration.CacheDeployment.Servers.NodesList)
                {
                    if (!node.IP.Equals(ip, StringComparison.OrdinalIgnoreCase))
                    {
                        newLeavingCoordinator = node.IP;
                        break;
                    }
                }
                // With only the removed node listed, no coordinator exists and a message is
                // returned without contacting any server.
                if (string.IsNullOrEmpty(newLeavingCoordinator))
                {
                    return new JsonResult("No available server found.");
                }
                nCacheRPC.ServerName = newLeavingCoordinator;
                // Each server connection waits up to 30 seconds.
                Alachisoft.NCache.Management.ICacheServer cacheServer = nCacheRPC.GetCacheServer(new TimeSpan(0, 0, 0, 30));
                CacheStatusOnServerContainer result = cacheServer.IsClusteredCache(cacheName);
                if (result.cacheStatus == CacheStatusOnServer.notRegistered)
                {
                    return new JsonResult("The requested cache is not registered on the specified server.");
                }
                else if (result.cacheStatus == CacheStatusOnServer.localCache)
                {
                    return new JsonResult("Remove node can only be used with clustered caches.");
                }

                Alachisoft.NCache.Management.NewCacheRegisterationInfo newCach = cacheServer.GetNewUpdatedCacheConfiguration(cacheName, String.Empty, ip);
                // The deployment version is raised once, before any node receives the config, so
                // every affected node gets the same incremented version.
                newCach.UpdatedCacheConfig.CacheDeployment.DeploymentVersion++;

                // The same RPC service is pointed at each node in turn. If one registration
                // throws, nodes already registered keep the new config and the catch returns the
                // error text.
                foreach (string node in newCach.AffectedNodes)
                {
                    nCacheRPC.ServerName = node;
                    cacheServer = nCacheRPC.GetCacheServer(new TimeSpan(0, 0, 0, 30));

                    cacheServer.RegisterCache(cacheName, newCach.UpdatedCacheConfig);
                }

                // On success the result maps the removed IP to a message fragment that the client
                // completes.
                return new JsonResult(new Dictionary<string, string> { { ip, "Node removed from " } });
            }
            catch (Exception ex)
            {
                // The IP is passed as a message argument to the logging call.
                _logger.LogError(ex.ToString(), ip);
                return new JsonResult("Error: " + ex.Message);
            }
            finally
            {
                nCacheRPC.Dispose();
            }
        }

        /// <summary>
        /// Builds client connection settings from the cache's configuration. The endpoint type,
        /// flattening, credentials, TLS path and output format are chosen by the caller.
        /// </summary>
        public JsonResult OnPostGetClientAppSettings(string configId, bool includeCredentials, string userId, string password, bool includeTls, string customCertificatePath,
            string endpointType, bool flat, bool useGmsa = false, string loadBalancerAddress = null,
            string format = "json")
        {
            try
            {
                var cacheManager = SessionCacheManager.GetCacheManager(configId);
                // A missing manager gives an error string rather than an exception.
                if (cacheManager == null)
                    return new JsonResult("Error: cache configuration could not be loaded.");

                var opts = Alachisoft.NCache.Management.ClientAppSettingsGenerator
                    .FromCacheConfiguration(cacheManager.CacheSettings, cacheManager.CacheName);

                opts.EndpointType = endpointType;
                opts.Flat = flat;

                // For the load-balancer endpoint, the server list is replaced by the single
                // trimmed address. A blank address returns a prompt instead.
                if (string.Equals(endpointType, "load-balancer", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(loadBalancerAddress))
                        return new JsonResult("Enter the load balancer address.");
                    opts.Servers = new System.Collections.Generic.List<string> { loadBalancerAddress.Trim() };
                }

                opts.UseGmsa = useGmsa;
                // User credentials are included only when requested and gMSA is off. With gMSA on,
                // userId and password are ignored.
                if (includeCredentials && !useGmsa)
                {
                    opts.UserId = userId;
                    opts.Password = password;
                }
                if (includeTls)
                    opts.TLSCertPath = customCertificatePath;

                // Only "xml", ignoring case, selects XML; any other value gives JSON. Either way
                // the generated text is sent wrapped in a JsonResult.
                var fmt = string.Equals(format, "xml", StringComparison.OrdinalIgnoreCase)
                    ? Alachisoft.NCache.Management.ClientAppSettingsGenerator.Format.Xml
                    : Alachisoft.NCache.Management.ClientAppSettingsGenerator.Format.Json;

                return new JsonResult(Alachisoft.NCache.Management.ClientAppSettingsGenerator.Generate(opts, fmt));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, and the same message is returned to
                // the caller prefixed with "Error: ".
                _logger.LogError(ex.Message);
                return new JsonResult("Error: " + ex.Message);
            }
        }
    }
}
