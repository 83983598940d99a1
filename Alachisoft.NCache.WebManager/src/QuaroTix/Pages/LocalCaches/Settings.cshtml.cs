/*
 * Backs the settings page of a local cache. It reads one cache's config from its session-scoped
 * LocalCacheManager, shows it through bound properties and JSON strings, and saves edits. OnGet
 * fills the page and seeds session working copies: providers, loader parameters and distribution
 * hints are keyed by ConfigID, and recipients, resolver parameters and modules are held alongside
 * them. The AJAX handlers edit those copies and reply false when their session key is missing, so
 * OnGet must run first. OnPost either copies a limited set of fields onto the manager's config for
 * a hot apply, or rebuilds the posted CacheConfig from server-pinned fields and session copies for
 * a full apply.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Config.NewDom.Persistence;
using Alachisoft.NCache.Extensibility.Configuration;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.Exceptions;
using Alachisoft.NCache.WebManager.Pages;
using Alachisoft.NCache.WebManager.State.Management;
using Alachisoft.NCache.WebManager.State.Model.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using QuaroTix.DataSource.Models;
using Helper = Alachisoft.NCache.PremiseProvider.Utility.Helper;
using CacheServerConfig = Alachisoft.NCache.Config.NewDom.CacheServerConfig;
using Parameter = Alachisoft.NCache.Config.Dom.Parameter;

namespace QuaroTix.Pages.LocalCaches
{
    /// <summary>
    /// Represents a model for the Settings page.
    /// </summary>
    public class SettingsModel : AbstractPageModel
    {
        #region Member Variables

        /// <summary>
        /// Passed to every node, manager and task call made from this page. No line in this class
        /// assigns it, so each call receives the default token, which never signals cancellation.
        /// </summary>
        private CancellationToken cancellationToken;
        /// <summary>
        /// Injected per page instance. Every use goes through the null-conditional operator, so a
        /// missing logger only drops messages and never fails a handler.
        /// </summary>
        readonly ILogger _logger;
        /// <summary>
        /// JSON text of an empty array. It is sent to the view for any list the config lacks. The
        /// save paths compare posted view fields against it to tell an untouched, empty list from
        /// one that needs deserializing.
        /// </summary>
        private const string EmptyArray = "[]";
        /// <summary>
        /// Base name that Helper.GetUniqueProviderName turns into the cache key.
        /// OnPostCreatePersistenceStore parks new provider settings under that key, and
        /// SetProviderSettingsInConfig picks them up on the next full save.
        /// </summary>
        private const string ProviderSettingsKey = "Settings";

        readonly TreeHelper _treeHelper;
        /// <summary>
        /// Resolves generic type handler classes for compact serialization in
        /// OnPostGetGenericHandlerType.
        /// </summary>
        readonly GenericProvderHandler _genericProviderHelper;
        /// <summary>
        /// Builds portable-type tree nodes and portable class lists. Razor Pages create a new page
        /// model for each request, so OnPostAddPortableClasses reloads this helper's type tables
        /// from Helper's cache rather than relying on this instance.
        /// </summary>
        readonly PortableProvderHandler _portableProviderHelper;

        #endregion
        #region Properties
        /// <summary>
        /// Set only in OnGet from the manager's config. The private setter keeps other classes from
        /// writing it.
        /// </summary>
        public string Name { get; private set; }
        public string Topology { get; private set; }
        /// <summary>
        /// Node status text taken from the server status read in OnGet.
        /// </summary>
        public string CacheStatus { get; set; }
        /// <summary>
        /// Holds "local" for this page, and no handler here changes it.
        /// </summary>
        public string CacheType { get; set; } = @"local";

        /// <summary>
        /// Chosen once per instance: ".jar" when Helper reports a Java installation, ".dll"
        /// otherwise. It has no setter, so a post cannot change it even though it is marked for
        /// binding.
        /// </summary>
        [BindProperty]
        public string FileExtention { get; } = Helper.IsJavaInstallation ? ".jar" : ".dll";

        /// <summary>
        /// Starts true and is overwritten in OnGet. On save, ApplyClientSettingsFromView copies it
        /// to the client perf counter flag of out-of-process caches.
        /// </summary>
        [BindProperty]
        public bool ClientPerfCountersEnabled { get; set; } = true;

        /// <summary>
        /// The write-behind values are held as strings because they are copied as they are into the
        /// string members of WriteBehind and BatchConfig. This page does no parsing or range check
        /// on them.
        /// </summary>
        [BindProperty]
        public string OperationDelay { get; set; } = "0";

        [BindProperty]
        public string BatchInterval { get; set; } = "5000";

        /// <summary>
        /// Throttling, the failed-operation requeue limit and the failed-operation eviction are
        /// read whenever a write-behind block exists. Both save paths write them back whenever
        /// write-thru is enabled.
        /// </summary>
        [BindProperty]
        public string ThrottlingOperations { get; set; } = "500";

        [BindProperty]
        public string FailedOpsQueueLimit { get; set; } = "5000";

        [BindProperty]
        public string FailedOpsEvictionRatio { get; set; } = "5";

        /// <summary>
        /// Expiration times kept by the page. Both save paths write these four into the expiration
        /// policy, so any values bound inside CacheConfig for those members are overwritten.
        /// </summary>
        [BindProperty]
        public long DefaultAbsolute { get; set; } = 5;

        [BindProperty]
        public long DefaultAbsoluteLonger { get; set; } = 10;

        [BindProperty]
        public long DefaultSliding { get; set; } = 5;

        [BindProperty]
        public long DefaultSlidingLonger { get; set; } = 10;

        [BindProperty]
        public int RefreshInterval { get; set; } = 900;

        /// <summary>
        /// Whole-number ratio for the view. Both save paths write it back as the eviction policy's
        /// ratio.
        /// </summary>
        [BindProperty]
        public int EvictionRatio { get; set; } = 5;

        /// <summary>
        /// Port shown for email alerts, parsed from the stored value in OnGet. Both save paths
        /// write it onto the email settings in place of the posted value whenever the alerts block
        /// is kept.
        /// </summary>
        [BindProperty]
        public int SmtpPort { get; set; } = 25;

        /// <summary>
        /// JSON array of distribution hint tags sent to the view. It is "[]" when the loader has no
        /// tags or the page was rerouted.
        /// </summary>
        [BindProperty]
        public string DistributionDatasets { get; set; } = EmptyArray;

        #endregion

        /// <summary>
        /// Creates the per-request helpers and passes the inverter on to the base page model.
        /// </summary>
        public SettingsModel(ILogger<SettingsModel> logger, IDependencyInverter inverter) : base(inverter)
        {
            _logger = logger;
            _treeHelper = new TreeHelper();
            _genericProviderHelper = new GenericProvderHandler();
            _portableProviderHelper = new PortableProvderHandler();
        }
        /// <summary>
        /// The whole cache config DOM, which model binding fills from the form on post. OnGet sets
        /// it from the manager's CacheSettings. OnPost uses its ConfigID to find the manager again,
        /// so the form has to post that id.
        /// </summary>
        [BindProperty]
        public CacheServerConfig CacheConfig { get; set; }

        /// <summary>
        /// Either "inproc" or "outproc", set from the stored InProc flag in OnGet. The full save
        /// uses it only to clear InProc, never to set it.
        /// </summary>
        [BindProperty]
        public string Isolation { get; set; }

        /// <summary>
        /// Stands for three trace flags together. The hot path sets or clears all three. The full
        /// save only sets them when this is on.
        /// </summary>
        [BindProperty]
        public bool DetailedLogging { get; set; }

        /// <summary>
        /// Client logging flags read from ClientSettings in OnGet and written by
        /// ApplyClientSettingsFromView, which both save paths call only for out-of-process caches.
        /// </summary>
        [BindProperty]
        public bool ClientLoggingEnabled { get; set; }

        [BindProperty]
        public bool DetailedClientLogging { get; set; }

        /// <summary>
        /// True in OnGet when the stored SQL dependency config exists and does not use the default
        /// mode.
        /// </summary>
        [BindProperty]
        public bool UseCustomSQLNotificationMode { get; set; }

        /// <summary>
        /// Lucene settings. OnGet fills them only for distributed Lucene stores, from the module
        /// named exactly "lucene-net-4.8". ConfigureLuceneAndQueryIndex writes them back into the
        /// query index config.
        /// </summary>
        [BindProperty]
        public bool EnableLuceneIndex { get; set; }

        /// <summary>
        /// Set in OnGet from the security map of the node bound to this web server, or false when
        /// the base model has no security model.
        /// </summary>
        [BindProperty]
        public bool isNodeSecurityEnabled { get; set; }

        [BindProperty]
        public string LuceneIndexPath { get; set; }

        /// <summary>
        /// Posted JSON array of query index classes. When present and not "[]",
        /// ConfigureLuceneAndQueryIndex replaces the index classes with it.
        /// </summary>
        [BindProperty]
        public string QueryIndexesTreeData { get; set; }

        [BindProperty]
        public string CompactSerializationTreeData { set; get; }

        [BindProperty]
        public int NoOfRetries { get; set; }

        [BindProperty]
        public int RetryInterval { get; set; }

        /// <summary>
        /// Shown as on when the stored write-behind mode is "batch". On save it selects between
        /// "batch" and "non-batch" mode.
        /// </summary>
        [BindProperty]
        public bool EnableBatching { get; set; }

        /// <summary>
        /// Plain text of the stored encryption key, decrypted in OnGet. It stays null when there is
        /// no key or decryption fails. The full save encrypts it again only when it is not null and
        /// encryption is enabled.
        /// </summary>
        [BindProperty]
        public string EncryptionField { get; set; }


        /// <summary>
        /// Name of the read-thru provider marked as default. OnGet takes it from the stored flags.
        /// On save, ConfigureBackingSource marks the session provider whose key equals this name.
        /// </summary>
        [BindProperty]
        public string DefaultReadThruProvider { get; set; }

        /// <summary>
        /// Write-thru counterpart of DefaultReadThruProvider, filled and used in the same way.
        /// </summary>
        [BindProperty]
        public string DefaultWriteThruProvider { get; set; }

        /// <summary>
        /// Chooses the path in OnPost: true runs the size check and ApplyHotConfiguration, and
        /// false runs ApplyConfiguration.
        /// </summary>
        [BindProperty]
        public bool IsHotApply { get; set; }

        /// <summary>
        /// Largest compact type handler id, derived in OnGet and sent to the view.
        /// </summary>
        [BindProperty]
        public int MaxTypeHandler { get; set; }

        /// <summary>
        /// Outgoing JSON of compact classes for the view. The edited list comes back in
        /// ViewCompactSerlization, which is what both save paths read.
        /// </summary>
        [BindProperty]
        public string CompactSerliazation { get; set; }

        [BindProperty]
        public string ViewCompactSerlization { get; set; }

        /// <summary>
        /// Posted JSON object whose values are portable types. The full save rebuilds the shared
        /// type list from it.
        /// </summary>
        [BindProperty]
        public string PortableTypesTreeData { get; set; }

        /// <summary>
        /// Highest shared type id, computed by Helper from the stored DataSharing in OnGet.
        /// </summary>
        [BindProperty]
        public int MaxSharedTypeHandler { get; set; }

        /// <summary>
        /// Tab anchor posted with the form. OnPost passes it to the redirect so the page reopens on
        /// the same tab.
        /// </summary>
        [BindProperty]
        public string ActiveTab { get; set; }

        /// <summary>
        /// Outgoing JSON of the stored security block, or "[]" when it is absent or the page was
        /// rerouted. ViewSecurityInfo carries the edited version back.
        /// </summary>
        [BindProperty]
        public string SecurityInfo { get; set; }

        /// <summary>
        /// The string "false" after a normal load, or the raw reroute text when the page was
        /// rerouted.
        /// </summary>
        [BindProperty]
        public string Redirected { get; set; }

        /// <summary>
        /// Outgoing JSON of the query index classes, or "[]" when they are absent or the page was
        /// rerouted.
        /// </summary>
        [BindProperty]
        public string QueryIndices { set; get; }

        /// <summary>
        /// Posted JSON of a Security object. When it is null or "[]", neither save path applies
        /// security edits from it.
        /// </summary>
        [BindProperty]
        public string ViewSecurityInfo { get; set; }

        /// <summary>
        /// Posted JSON array of LoaderTag objects. When the config has a loader, a non-empty value
        /// replaces its tags, and null or "[]" removes them.
        /// </summary>
        [BindProperty]
        public string ViewDistributionDatasets { get; set; }

        /// <summary>
        /// Configured modules keyed by module name. OnGet fills it from the manager.
        /// ConfigureModules prefers the session copy when one exists.
        /// </summary>
        [BindProperty]
        public IDictionary<string, ModuleInfo> Modules { get; set; }

        /// <summary>
        /// Computed from CacheConfig.Store on each read, so it only works once CacheConfig is set.
        /// It has no setter, so binding never writes it.
        /// </summary>
        [BindProperty]
        public bool IsDistributedLucene
        {
            get
            {
                return StoreTypeUtil.IsDistributedLucene(CacheConfig.Store);
            }
        }

        /// <summary>
        /// Same pattern as IsDistributedLucene, using the persistence store check.
        /// </summary>
        [BindProperty]
        public bool IsDistributedCacheWithPersistence
        {
            get
            {
                return StoreTypeUtil.IsDistributedCacheWithPersistence(CacheConfig.Store);
            }
        }

        /// <summary>
        /// Display name of the persistence provider. The null-conditional chain passes null to the
        /// lookup when DataPersistence or its provider setting is missing.
        /// </summary>
        [BindProperty]
        public string GetPersistenceProviderName
        {
            get
            {
                return PersistenceProviderTypeUtil.GetPersistenceProviderDisplayName(DataPersistence?.PersistanceProviderSetting?.ProviderType);
            }
        }

        /// <summary>
        /// Persistence settings. OnGet takes the stored object or creates an empty one. The full
        /// save fills its provider setting and store name before placing it on CacheConfig.
        /// </summary>
        [BindProperty]
        public CacheDataPersistence DataPersistence { get; set; }

        /// <summary>
        /// Provider fields for the view. InitializeProviderObjects creates all nine keys with empty
        /// values before any of them is filled from the stored connection string.
        /// </summary>
        [BindProperty]
        public IDictionary<string, string> ProviderParameters { get; set; }

        /// <summary>
        /// Decrypted connection string for display, with the password masked by
        /// GetProviderSettingsFromConfig.
        /// </summary>
        [BindProperty]
        public string ProviderConnectionString { get; set; }

        /// <summary>
        /// Loads the page for one local cache, named either by configId or, when configId is empty,
        /// by cacheName. It copies config values into page properties and merges the config's
        /// provider and loader lists into the session working copies. It also decrypts stored
        /// secrets for display, and ends by reloading the manager's configuration.
        /// </summary>
        public void OnGet(string configId, string reroute, string cacheName)
        {
            // A cache name that cannot be found on the bound node ends the request with
            // CacheRemovedCompletelyException. When both ids are given, configId is used and
            // cacheName is ignored.
            if (string.IsNullOrEmpty(configId) && !string.IsNullOrEmpty(cacheName))
            {
                if (!LoadRequestedCache(SessionCacheManager, cacheName))
                    throw new CacheRemovedCompletelyException(cacheName);
                configId = SessionCacheManager.GetConfigIdCacheName(cacheName);
            }

            // All reads below use this manager's CacheSettings, so the page shows the config as
            // the manager currently holds it.
            LocalCacheManager cacheSessionManager = SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            CacheConfig = cacheSessionManager.CacheSettings;
            // Initialize runs before any setting below is read or changed.
            CacheConfig.CacheSettings.Initialize();
            Name = CacheConfig.Name;
            Topology = CacheConfig.CacheSettings.CacheTopology.Topology;

            // Only the node status text is kept from this call.
            ServerStatus status = cacheSessionManager.GetServerStatus(true);
            CacheStatus = status.NodeStatus;

            if (IsDistributedLucene)
            {
                // Each external module is checked. A later match overwrites an earlier one, and
                // the path is taken from the module's first parameter.
                foreach (Module module in CacheConfig.CacheSettings.Modules.ExternalModules)
                {
                    if (module.ModuleName.Equals("lucene-net-4.8"))
                    {
                        EnableLuceneIndex = true;
                        LuceneIndexPath = module.Parameters[0].ParamValue;
                    }
                }
            }
            MaxSharedTypeHandler = Helper.GetMaxSharedTypeID(CacheConfig.CacheSettings.DataSharing);

            // Working copies for the session. Each outer dictionary is keyed by ConfigID, so when
            // session data is present, entries for other caches opened in this session are carried
            // through untouched.
            IDictionary<string, IDictionary<string, Provider>> readThruProviders = new Dictionary<string, IDictionary<string, Provider>>();
            IDictionary<string, IDictionary<string, Provider>> writeThruProviders = new Dictionary<string, IDictionary<string, Provider>>();
            IDictionary<string, IDictionary<string, Provider>> customDependencyProviders = new Dictionary<string, IDictionary<string, Provider>>();
            IDictionary<string, Module> cachingModules = new Dictionary<string, Module>();
            IDictionary<string, IDictionary<string, string>> cacheLoaderParams = new Dictionary<string, IDictionary<string, string>>();
            IDictionary<string, IList<string>> distributionHints = new Dictionary<string, IList<string>>();
            IList<string> emailRecipients = new List<string>();
            IDictionary<string, string> conflictResolverParams = new Dictionary<string, string>();
            byte[] readThruProvider;
            // A value already in session is read back before the merge, so this GET replaces only
            // the entry for the current cache.
            if (HttpContext.Session.TryGetValue("ReadThruProviders", out readThruProvider))
            {
                readThruProviders = Helper.DeSerialize(readThruProvider) as IDictionary<string, IDictionary<string, Provider>>;
            }

            byte[] writeThruProvider;
            if (HttpContext.Session.TryGetValue("WriteThruProviders", out writeThruProvider))
            {
                writeThruProviders = Helper.DeSerialize(writeThruProvider) as IDictionary<string, IDictionary<string, Provider>>;
            }

            byte[] customDependencyProvider;
            if (HttpContext.Session.TryGetValue("CustomDependencyProviders", out customDependencyProvider))
            {
                customDependencyProviders = Helper.DeSerialize(customDependencyProvider) as IDictionary<string, IDictionary<string, Provider>>;
            }

            byte[] loaderParams;
            if (HttpContext.Session.TryGetValue("CacheLoaderParams", out loaderParams))
            {
                cacheLoaderParams = Helper.DeSerialize(loaderParams) as IDictionary<string, IDictionary<string, string>>;
            }

            byte[] dists;
            if (HttpContext.Session.TryGetValue("DistributionHints", out dists))
            {
                distributionHints = Helper.DeSerialize(dists) as IDictionary<string, IList<string>>;
            }

            // Convert.ToInt32 rounds the stored decimal to the nearest integer, with ties going to
            // the even one. For example, 2.5 gives 2 and 3.5 gives 4, and a fractional ratio is
            // lost on the next save.
            EvictionRatio = Convert.ToInt32(CacheConfig.CacheSettings.EvictionPolicy.EvictionRatio);
            // The isolation radio value mirrors the stored InProc flag.
            if (CacheConfig.CacheSettings.InProc)
            {
                Isolation = "inproc";

            }
            else
            {
                Isolation = "outproc";

            }


            // Nothing from read-thru, write-thru or write-behind is loaded when the cache has no
            // backing source block, so the page defaults stay.
            if (CacheConfig.CacheSettings.BackingSource != null)
            {

                // Read-thru providers are flattened into a dictionary keyed by provider name for
                // the session, skipping null array slots.
                if (CacheConfig.CacheSettings.BackingSource.Readthru.Providers != null && CacheConfig.CacheSettings.BackingSource.Readthru.Providers.Count() > 0)
                {
                    IDictionary<string, Provider> readThruProvidersList = new Dictionary<string, Provider>();

                    foreach (Provider readThruProviderConfig in CacheConfig.CacheSettings.BackingSource.Readthru.Providers)
                    {
                        if (readThruProviderConfig != null)
                        {
                            // The provider is cloned so that clearing IsDefaultProvider for the
                            // session copy leaves CacheConfig untouched. The default is tracked
                            // separately in DefaultReadThruProvider and re-applied when saving.
                            Provider clonedProvider = (Provider)readThruProviderConfig.Clone();
                            // If several providers carry the default flag, the last one enumerated
                            // wins.
                            if (readThruProviderConfig.IsDefaultProvider)
                            {
                                DefaultReadThruProvider = readThruProviderConfig.ProviderName;
                                clonedProvider.IsDefaultProvider = false;
                            }
                            // Add throws on a duplicate ProviderName, so provider names must be
                            // unique within read-thru.
                            readThruProvidersList.Add(clonedProvider.ProviderName, clonedProvider);
                        }
                    }
                    // When every slot was null, the session entry for this cache is left as it
                    // was.
                    if (readThruProvidersList.Count > 0)
                    {
                        // Session data is keyed by ConfigID, so several caches opened in the same
                        // session keep separate provider sets. Entries from the config replace
                        // whatever the session held for this cache.
                        if (readThruProviders.ContainsKey(CacheConfig.ConfigID))
                        {
                            readThruProviders[CacheConfig.ConfigID] = readThruProvidersList;
                        }
                        else
                        {
                            readThruProviders.Add(CacheConfig.ConfigID, readThruProvidersList);
                        }
                    }
                }

                // Write-thru providers go through the same steps as read-thru, with
                // DefaultWriteThruProvider collecting the default name.
                if (CacheConfig.CacheSettings.BackingSource.Writethru.Providers != null && CacheConfig.CacheSettings.BackingSource.Writethru.Providers.Count() > 0)
                {
                    IDictionary<string, Provider> writeThruProvidersList = new Dictionary<string, Provider>();

                    foreach (Provider writeThruProviderConfig in CacheConfig.CacheSettings.BackingSource.Writethru.Providers)
                    {
                        if (writeThruProviderConfig != null)
                        {
                            Provider clonedProvider = (Provider)writeThruProviderConfig.Clone();

                            if (writeThruProviderConfig.IsDefaultProvider)
                            {
                                DefaultWriteThruProvider = writeThruProviderConfig.ProviderName;
                                clonedProvider.IsDefaultProvider = false;
                            }
                            // Add throws on a duplicate ProviderName, so write-thru provider names
                            // must be unique.
                            writeThruProvidersList.Add(clonedProvider.ProviderName, clonedProvider);
                        }
                    }
                    // As for read-thru, an array with only null slots leaves the session entry
                    // untouched.
                    if (writeThruProvidersList.Count > 0)
                    {
                        if (writeThruProviders.ContainsKey(CacheConfig.ConfigID))
                        {
                            writeThruProviders[CacheConfig.ConfigID] = writeThruProvidersList;
                        }
                        else
                        {
                            writeThruProviders.Add(CacheConfig.ConfigID, writeThruProvidersList);
                        }
                    }
                }


                // Write-behind values are copied to page fields only when the block exists.
                // Otherwise the field defaults stay.
                if (CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind != null)
                {
                    if (CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig != null)
                    {
                        // Batching shows as enabled only when a batch config exists and the mode
                        // string is exactly "batch". Any other mode value shows as non-batch.
                        if (CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode == "batch")
                        {
                            EnableBatching = true;
                        }
                        else
                        {
                            EnableBatching = false;
                        }
                        // The batch timings are read only when a BatchConfig exists. Otherwise the
                        // page keeps its defaults of 0 and 5000.
                        OperationDelay = CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.OperationDelay;
                        BatchInterval = CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.BatchInterval;
                    }
                    // These three are read whenever write-behind exists, whether or not batching
                    // is configured.
                    ThrottlingOperations = CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Throttling;
                    FailedOpsQueueLimit = CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.RequeueLimit;
                    FailedOpsEvictionRatio = CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Eviction;
                }
            }
            // Custom dependency providers are cloned into the session in the same way, but no
            // default provider is tracked for them.
            if (CacheConfig.CacheSettings.CustomDependency != null)
            {
                if (CacheConfig.CacheSettings.CustomDependency.Providers != null && CacheConfig.CacheSettings.CustomDependency.Providers.Count() > 0)
                {
                    IDictionary<string, Provider> customDependencyProvidersList = new Dictionary<string, Provider>();

                    foreach (Provider customDependencyProviderConfig in CacheConfig.CacheSettings.CustomDependency.Providers)
                    {
                        if (customDependencyProviderConfig != null)
                        {
                            Provider clonedProvider = (Provider)customDependencyProviderConfig.Clone();
                            customDependencyProvidersList.Add(clonedProvider.ProviderName, clonedProvider);
                        }
                    }
                    if (customDependencyProvidersList.Count > 0)
                    {
                        if (customDependencyProviders.ContainsKey(CacheConfig.ConfigID))
                        {
                            customDependencyProviders[CacheConfig.ConfigID] = customDependencyProvidersList;
                        }
                        else
                        {
                            customDependencyProviders.Add(CacheConfig.ConfigID, customDependencyProvidersList);
                        }
                    }

                }
            }

            if (CacheConfig.CacheSettings.ExpirationPolicy != null)
            {
                // A stored value of 0 is treated as unset, and the page default stays. So 0 can
                // never be shown for absolute default, absolute longer, sliding default or sliding
                // longer; each falls back to 5, 10, 5 or 10.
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
            else
            {
                // An empty policy is created so that the save paths can write expiration values
                // without null checks. It starts out holding zeros.
                CacheConfig.CacheSettings.ExpirationPolicy = new Alachisoft.NCache.Config.Dom.ExpirationPolicy();
                CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration = new AbsoluteExpiration();
                CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration = new SlidingExpiration();
            }


            // Loader parameters and distribution hints are both copied into per-ConfigID session
            // entries. When the loader has none, the session entries for this cache stay as they
            // were.
            if (CacheConfig.CacheSettings.CacheLoader != null)
            {
                if (CacheConfig.CacheSettings.CacheLoader.Parameters != null && CacheConfig.CacheSettings.CacheLoader.Parameters.Length > 0)
                {
                    // Parameters become a name-to-value dictionary for the session working copy.
                    IDictionary<string, string> loaderParamsList = new Dictionary<string, string>();
                    foreach (Parameter param in CacheConfig.CacheSettings.CacheLoader.Parameters)
                    {
                        // Add throws on duplicate parameter names, so loader parameter names must
                        // be unique.
                        loaderParamsList.Add(param.Name, param.ParamValue);
                    }

                    if (cacheLoaderParams.ContainsKey(CacheConfig.ConfigID))
                    {
                        cacheLoaderParams[CacheConfig.ConfigID] = loaderParamsList;
                    }
                    else
                    {
                        cacheLoaderParams.Add(CacheConfig.ConfigID, loaderParamsList);
                    }
                }
                if (CacheConfig.CacheSettings.CacheLoader.Tags != null && CacheConfig.CacheSettings.CacheLoader.Tags.DistributionHints.Length > 0)
                {
                    // Only tag names are kept for the session. Other LoaderTag members are not
                    // carried into it.
                    IList<string> dataPools = new List<string>();
                    foreach (LoaderTag tag in CacheConfig.CacheSettings.CacheLoader.Tags.DistributionHints)
                    {
                        dataPools.Add(tag.Name);
                    }

                    if (distributionHints.ContainsKey(CacheConfig.ConfigID))
                    {
                        distributionHints[CacheConfig.ConfigID] = dataPools;
                    }
                    else
                    {
                        distributionHints.Add(CacheConfig.ConfigID, dataPools);
                    }
                }

            }
            // Email settings are prepared for display: the stored password is decrypted and the
            // recipients are copied into the session list.
            var alert = CacheConfig.CacheSettings.AlertsNotifications;

            if (alert != null)
            {

                if (alert.EMailNotifications != null)
                {
                    // The connection for the manager's server address supplies the key used for
                    // the password.
                    CacheNode node = cacheSessionManager.GetConnection(cacheSessionManager.ServerIP);
                    try
                    {
                        // The credentials key is fetched from the server before decrypting. The
                        // decrypt call uses the key held in EncryptionUtil's static
                        // CredentialsEncryptionKey, so the order matters.
                        EncryptionUtil.CredentialsEncryptionKey = node.GetCEKFromServer(securityModel, cancellationToken);
                        // The password stays encrypted if decryption fails, because the exception
                        // is caught before this assignment completes. The failure is logged and
                        // reported to the node.
                        alert.EMailNotifications.Password = EncryptionUtil.DecryptKey(alert.EMailNotifications.Password, true);
                    }
                    catch (Exception ex)
                    {
                        node?.AddDecryptionFailureNotofication();
                        _logger?.LogError(ex.Message);
                    }

                    // Convert.ToInt32 throws on a value that is not numeric. That would fail the
                    // whole page load.
                    SmtpPort = Convert.ToInt32(alert.EMailNotifications.SmtpPort);
                    // Recipient ids are collected into a flat list, which is written to session
                    // below.
                    if (alert.EMailNotifications.Recipients != null && alert.EMailNotifications.Recipients.Length > 0)
                    {
                        foreach (NotificationRecipient item in alert.EMailNotifications.Recipients)
                        {
                            emailRecipients.Add(item.ID);
                        }
                    }
                }
            }
            // Detailed logging is shown as on only when all three of notices, warnings and debug
            // are enabled. A partial set shows as off.
            if (CacheConfig.CacheSettings.Log != null && (CacheConfig.CacheSettings.Log.TraceNotices && CacheConfig.CacheSettings.Log.TraceWarnings && CacheConfig.CacheSettings.Log.TraceDebug))
            {
                this.DetailedLogging = true;
            }

            // Client settings may be absent. The logging checkboxes then keep their false
            // defaults.
            ClientSettings settings = CacheConfig.CacheSettings.ClientSettings;
            if (settings != null && settings.Logging != null)
            {
                this.ClientLoggingEnabled = settings.Logging.EnableLogs;
                // Detailed client logging is derived from the stored log level. When saving, it is
                // written back as "debug" or "error".
                this.DetailedClientLogging = ClientCacheConfigBuilder.IsDetailedLogLevel(settings.Logging.LogLevel);
            
            }

            // Client perf counters default to on when the cache has no client settings.
            this.ClientPerfCountersEnabled = settings == null || settings.PerfCountersEnabled;

            // These session keys are the working copies that the AJAX handlers on this page edit.
            // ApplyConfiguration reads them back, so they must be written before the page renders.
            HttpContext.Session.Set("CustomDependencyProviders", Helper.Serialize(customDependencyProviders));
            HttpContext.Session.Set("ReadThruProviders", Helper.Serialize(readThruProviders));
            HttpContext.Session.Set("WriteThruProviders", Helper.Serialize(writeThruProviders));
            HttpContext.Session.Set("CacheLoaderParams", Helper.Serialize(cacheLoaderParams));
            // Unlike the provider and loader keys, recipients are one list with no ConfigID key,
            // so loading another cache's page replaces them.
            HttpContext.Session.Set("EmailRecipients", Helper.Serialize(emailRecipients));
            // Conflict resolver parameters always start empty on each GET, because no config value
            // feeds them here.
            HttpContext.Session.Set("ConflictResolverParams", Helper.Serialize(conflictResolverParams));
            // The modules entry written here is overwritten further down, once
            // GetAllConfiguredModules has returned.
            HttpContext.Session.Set("CachingModules", Helper.Serialize(cachingModules));

            // The key is decrypted only when encryption settings and a key are both present.
            // EncryptionField stays null otherwise.
            if (CacheConfig.CacheSettings.Encryption != null && CacheConfig.CacheSettings.Encryption.Key != null)
            {
                // This node comes from NodeManager by server address, while the email step above
                // used the manager's GetConnection.
                var node = NodeManager.Instance.CreateOrGet(cacheSessionManager.ServerIP);
                try
                {
                    // The key-encryption key must be set on EncryptionUtil before the false-mode
                    // decrypt. On failure, EncryptionField stays null and the error is only
                    // logged.
                    EncryptionUtil.KeyEcryptionKey = node.GetKEKFromServer(securityModel, cancellationToken);

                    EncryptionField = EncryptionUtil.DecryptKey(CacheConfig.CacheSettings.Encryption.Key, false);
                }
                catch (Exception ex)
                {
                    node?.AddDecryptionFailureNotofication();
                    _logger?.LogError(ex.ToString());
                }
            }

            // 3000 is the starting type handler when no compact classes exist. Otherwise the
            // helper derives the current maximum from the configured classes.
            MaxTypeHandler = CacheConfig.CacheSettings.CompactSerialization != null 
                ? Helper.GetMaxTypeFromCompactClasses(CacheConfig.CacheSettings.CompactSerialization.CompactClasses) 
                : 3000;

            // reroute is parsed with bool.Parse, so any value other than "true" or "false" throws.
            // When it is true, the JSON fields are sent empty and the page keeps its own
            // client-side state instead.
            if (reroute == null || !bool.Parse(reroute))
            {
                // Compact classes go to the view as JSON, or as "[]" when the cache has no compact
                // serialization.
                CompactSerliazation = CacheConfig.CacheSettings.CompactSerialization != null 
                    ? JsonConvert.SerializeObject(CacheConfig.CacheSettings.CompactSerialization.CompactClasses) 
                    : EmptyArray;

                // The security map is fetched only when the base page model holds a security
                // model. Without one, node security is shown as off.
                if (securityModel != null)
                {
                    var bindedIp = Helper.GetBindedIPAddress();
                    // The security map is read from the node bound to this web server, not from
                    // cacheSessionManager.ServerIP. The call blocks on .Result.
                    SecurityConfig securityMap = NodeManager.Instance.CreateOrGet(bindedIp).GetSecurityMap(cancellationToken).Result;
                    isNodeSecurityEnabled = securityMap.Enabled;
                }
                else
                    isNodeSecurityEnabled = false;

                // Security, query index and distribution data are sent as JSON strings for the
                // view to parse, each falling back to "[]".
                SecurityInfo = CacheConfig.CacheSettings.Security != null
                    ? JsonConvert.SerializeObject(CacheConfig.CacheSettings.Security) 
                    : EmptyArray;

                QueryIndices = CacheConfig.CacheSettings.QueryIndices != null && CacheConfig.CacheSettings.QueryIndices.Classes != null
                    ? JsonConvert.SerializeObject(CacheConfig.CacheSettings.QueryIndices.Classes) 
                    : EmptyArray;

                // DistributionHints is dereferenced without a null check once Tags is not null.
                DistributionDatasets = CacheConfig.CacheSettings.CacheLoader != null && CacheConfig.CacheSettings.CacheLoader.Tags != null && CacheConfig.CacheSettings.CacheLoader.Tags.DistributionHints.Length > 0 
                    ? JsonConvert.SerializeObject(CacheConfig.CacheSettings.CacheLoader.Tags.DistributionHints) 
                    : EmptyArray;

                // A normal load marks the page as not redirected.
                Redirected = "false";
            }
            else
            {
                CompactSerliazation = EmptyArray;
                SecurityInfo = EmptyArray;
                QueryIndices = EmptyArray;
                DistributionDatasets = EmptyArray;
                // The reroute text is passed through unchanged. bool.Parse ignores case, so it may
                // be "True" as well as "true".
                Redirected = reroute;
            }

            // A missing SQL dependency config leaves the custom mode off.
            if (CacheConfig.CacheSettings.SQLDependencyConfig != null)
            {
                if (CacheConfig.CacheSettings.SQLDependencyConfig.UseDefault == false)
                {
                    UseCustomSQLNotificationMode = true;
                }
            }

            if (CacheConfig.CacheSettings.DataPersistence != null)
            {
                // Existing persistence settings are decrypted and split for display. Otherwise,
                // blank provider fields and an empty persistence object are used so the view can
                // bind.
                GetProviderSettingsFromConfig();
            }
            else
            {
                InitializeProviderObjects();
                DataPersistence = new CacheDataPersistence();
            }

            Modules = new Dictionary<string, ModuleInfo>();
            // This result replaces the empty dictionary created just above. It is stored in
            // session as ModuleInfo entries keyed by module name.
            Modules = cacheSessionManager.GetAllConfiguredModules();
            HttpContext.Session.Set("CachingModules", Helper.Serialize(Modules));
            // The thread is paused for 500 ms before the configuration reload.
            Thread.Sleep(500);
            // The handler's JsonResult is discarded. On GET it only serves to reload the manager's
            // configuration, and errors are logged there.
            OnPostRefreshCache(configId);
        }

        /// <summary>
        /// Finds the named cache on the node bound to this web server and registers a local cache
        /// manager for it. It returns true once a manager is registered, and false when no node is
        /// bound or no local cache has that name; OnGet then throws.
        /// </summary>
        public bool LoadRequestedCache(SessionCacheManager sessionCacheManager, string cacheName)
        {
            // Caches are looked up only on the node bound to this web server, and only with the
            // Local topology.
            CacheNode node = Helper.GetBindedIPAddressNode();
            if (node != null)
            {
                IDictionary<string, CacheServerConfig> caches;
                var task = node.GetCachesAsync(Alachisoft.NCache.Common.Enum.CacheTopology.Local, cancellationToken);

                // This blocks until the node returns the cache list.
                caches = task.Result;

                foreach (KeyValuePair<string, CacheServerConfig> keyValue in caches)
                {
                    // Names are compared case-insensitively using the current culture's ToLower.
                    // The first match registers a manager, and later matches are ignored.
                    if (keyValue.Value.Name.ToLower().Equals(cacheName.ToLower()))
                    {
                        // The manager is built from the config the node returned, with this page's
                        // logger.
                        CacheManagerParams cacheParams = new CacheManagerParams()
                        {
                            Logger = _logger,
                            CacheConfig = keyValue.Value,
                        };
                        // The manager is registered under the node's IP. OnGet then resolves the
                        // config id from the cache name.
                        sessionCacheManager.CreateOrGetLocalCacheManager(node.IP, cacheParams);

                        return true;
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// Inspects an uploaded assembly or jar for classes of the requested implementation. It
        /// returns the extracted pair as JSON when at least one implementation is found. Every
        /// failure comes back as a message string, so the caller has to tell a result object from
        /// text.
        /// </summary>
        public JsonResult OnPostExtractAssembly(IFormFile file, string implementationName)
        {
            try
            {
                KeyValuePair<string, List<string>> fileInfo = Helper.ExtractFile(file, implementationName, "");

                // An empty implementation list falls through to the generic "No Suitable
                // Implementation Found." reply.
                if (fileInfo.Value.Count > 0)
                {

                    return new JsonResult(fileInfo);
                }
            }
            catch (TypeInitializationException tex)
            {
                // A TypeInitializationException from the extraction is reported as JAVA_HOME not
                // being set, with the details only in the log.
                _logger?.LogError(tex.ToString());
                return new JsonResult("JAVA_HOME Environment Variable is not set.. See logs for details.");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.ToString());
                // Edition-mismatch messages are passed through verbatim so the user sees which
                // edition is needed. All other errors get a generic text.
                if (ex.Message.Contains("Error: The server-side code you're attempting to deploy is not compatible with NCache Java Edition.") || ex.Message.Contains("Error: The server-side code you're attempting to deploy is not compatible with NCache .NET Edition."))
                {
                    return new JsonResult(ex.Message);
                }
                return new JsonResult("No Suitable Implementation Found. See logs for details.");
            }
            return new JsonResult("No Suitable Implementation Found.");
        }

        /// <summary>
        /// Checks, for Java uploads only, whether a server node of this cache lacks JAVA_HOME. The
        /// extension test is case-sensitive: "lib.jar" is checked, but "LIB.JAR" returns a null
        /// message.
        /// </summary>
        public JsonResult OnPostVerifyIsJavaHomeSet(IFormFile file, string configId)
        {
            string message = null;
            try
            {
                // The JAVA_HOME check runs only for .jar or .class uploads. Any other file returns
                // a null message.
                if (file.FileName.EndsWith(".jar") || file.FileName.EndsWith(".class"))
                {
                    var cacheSessionManager = (SessionCacheManager.GetCacheManager(configId) as LocalCacheManager);
                    // A non-null node name produces the warning. Null leaves the message null.
                    string serverNode = cacheSessionManager.GetServerWithJavaHomeNotSet();
                    if (serverNode != null)
                    {
                        message = "JAVA_HOME Environment Variable is not set on Server Node: " + serverNode;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.ToString());
                // Errors are returned as text that points to the logs, rather than failing the
                // request.
                return new JsonResult(ex.Message + " . See logs for details.");
            }

            return new JsonResult(message);
        }

        /// <summary>
        /// Deploys uploaded libraries through the cache's manager. An empty string means success,
        /// and any exception message is returned as the reply.
        /// </summary>
        public JsonResult OnPostDeployLibraries(List<IFormFile> files, string configId)
        {
            try
            {
                var res = SessionCacheManager.GetCacheManager(configId);
                Helper.DeployLibraries(files, res, cancellationToken);
            }
            catch (Exception e)
            {
                _logger?.LogError("Error occurred while deploying provider" + e);
                return new JsonResult(e.Message);
            }
            return new JsonResult("");
        }

        /// <summary>
        /// Saves the posted form. On success, both apply paths return before the server finishes
        /// applying, and the browser is redirected back to this page with the config id and, when
        /// one was posted, the active tab.
        /// </summary>
        public ActionResult OnPost()
        {
            LocalCacheManager cacheSessionManager = SessionCacheManager.GetCacheManager(this.CacheConfig.ConfigID) as LocalCacheManager;
            // A hot apply first asks the manager whether the posted storage size fits the data
            // already held. If not, nothing is changed and a message is returned instead of a
            // redirect.
            if (IsHotApply)
            {
                if (cacheSessionManager.IsApplyFeasible(this.CacheConfig.CacheSettings.Storage.Size))
                {
                    ApplyHotConfiguration();
                }
                else
                {
                    return new JsonResult("You need to remove some data from cache before applying the new size.");
                }
            }
            else
            {
                ApplyConfiguration();
            }
            if (!string.IsNullOrEmpty(ActiveTab))
            {
                // The tab anchor arrives with a leading '#'. It is replaced by a space and then
                // trimmed, so "#logging" becomes "logging".
                string moditiedActiveTab = ActiveTab.Replace('#', ' ').Trim();
                return RedirectToPage("./settings", new { configId = CacheConfig.ConfigID, activeTab = moditiedActiveTab });
            }
            else
            {
                return RedirectToPage("./settings", new { configId = CacheConfig.ConfigID });
            }
        }

        /// <summary>
        /// Applies a posted change to a running cache. It copies selected fields onto the manager's
        /// own CacheServerConfig and starts the manager's hot apply. Fields not copied here, such
        /// as store type, topology and isolation, keep their server values. CacheConfig itself is
        /// changed only for security and distribution hints.
        /// </summary>
        public void ApplyHotConfiguration()
        {

            LocalCacheManager cacheSessionManager = SessionCacheManager.GetCacheManager(this.CacheConfig.ConfigID) as LocalCacheManager;
            // The hot path edits the manager's own config object in place, copying only fields
            // that are allowed to change on a running cache.
            CacheServerConfig hotConfig = cacheSessionManager.CacheSettings;
            // Initialize runs on the manager's config before its sub-objects are written below.
            hotConfig.CacheSettings.Initialize();

            // Size is copied from the post. OnPost has already checked it with IsApplyFeasible.
            hotConfig.CacheSettings.Storage.Size = CacheConfig.CacheSettings.Storage.Size;
            // The storage type is always forced to "heap" on a hot apply.
            hotConfig.CacheSettings.Storage.Type = "heap";

            // Eviction policy and priority come from the posted config, and the ratio comes from
            // the integer page field.
            hotConfig.CacheSettings.EvictionPolicy.Policy = CacheConfig.CacheSettings.EvictionPolicy.Policy;
            hotConfig.CacheSettings.EvictionPolicy.EvictionRatio = EvictionRatio;
            hotConfig.CacheSettings.EvictionPolicy.DefaultPriority = CacheConfig.CacheSettings.EvictionPolicy.DefaultPriority;
            hotConfig.CacheSettings.AutoStartCacheOnServiceStartup = CacheConfig.CacheSettings.AutoStartCacheOnServiceStartup;
            // Logging on or off is taken from the post, and error tracing is then set to match it.
            hotConfig.CacheSettings.Log.Enabled = CacheConfig.CacheSettings.Log.Enabled;
            // Error tracing follows the log enabled flag.
            if (hotConfig.CacheSettings.Log.Enabled)
            {
                hotConfig.CacheSettings.Log.TraceErrors = true;
            }
            else
                hotConfig.CacheSettings.Log.TraceErrors = false;

            // Compression, the eviction enable flag and the cleanup interval are copied as posted,
            // with no range check on this page.
            hotConfig.CacheSettings.Compression.Enabled = CacheConfig.CacheSettings.Compression.Enabled;
            hotConfig.CacheSettings.Compression.Threshold = CacheConfig.CacheSettings.Compression.Threshold;
            hotConfig.CacheSettings.EvictionPolicy.Enabled = CacheConfig.CacheSettings.EvictionPolicy.Enabled;

            hotConfig.CacheSettings.Cleanup.Interval = CacheConfig.CacheSettings.Cleanup.Interval;

            // Expiration times come from the page fields, while the four enable flags below come
            // from the posted CacheConfig.
            hotConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Default = DefaultAbsolute;
            hotConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Longer = DefaultAbsoluteLonger;
            hotConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Default = DefaultSliding;
            hotConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Longer = DefaultSlidingLonger;

            hotConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled = CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled;
            hotConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.LongerEnabled = CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.LongerEnabled;
            hotConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.DefaultEnabled = CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.DefaultEnabled;
            hotConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.LongerEnabled = CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.LongerEnabled;

            // The overall expiration flag is true when any one of the four per-kind flags is
            // enabled.
            if (CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.DefaultEnabled || CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.LongerEnabled || CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled || CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.LongerEnabled)
            {
                hotConfig.CacheSettings.ExpirationPolicy.IsExpirationEnabled = true;
            }
            else
            {
                hotConfig.CacheSettings.ExpirationPolicy.IsExpirationEnabled = false;
            }

            // Detailed logging sets or clears notices, warnings and debug together, so a partial
            // set stored earlier is replaced.
            if (this.DetailedLogging == true)
            {
                hotConfig.CacheSettings.Log.TraceNotices = true;
                hotConfig.CacheSettings.Log.TraceWarnings = true;
                hotConfig.CacheSettings.Log.TraceDebug = true;
            }
            else
            {
                hotConfig.CacheSettings.Log.TraceNotices = false;
                hotConfig.CacheSettings.Log.TraceWarnings = false;
                hotConfig.CacheSettings.Log.TraceDebug = false;
            }

            // Client settings apply only to out-of-process caches.
            if (!hotConfig.CacheSettings.InProc)
            {
                // A cache with no client settings gets a new object before the page values are
                // applied.
                if (hotConfig.CacheSettings.ClientSettings == null)
                {
                    hotConfig.CacheSettings.ClientSettings = new ClientSettings();
                }

                ApplyClientSettingsFromView(hotConfig.CacheSettings.ClientSettings);
            }
            //CompactSerialization handling: -
            if (this.ViewCompactSerlization != null && !this.ViewCompactSerlization.Equals(EmptyArray))
            {
                // The posted class list replaces the existing compact classes in full. When the
                // field is null or "[]", the classes stay as they were.
                if (hotConfig.CacheSettings.CompactSerialization == null)
                {
                    hotConfig.CacheSettings.CompactSerialization = new CompactSerialization();
                }
                CompactClass[] classes = JsonConvert.DeserializeObject<CompactClass[]>(this.ViewCompactSerlization);
                hotConfig.CacheSettings.CompactSerialization.CompactClasses = classes;
            }

            //WriteBehind

            if (hotConfig.CacheSettings.BackingSource != null)
            {
                // Write-behind is touched only when the server config already has write-thru
                // enabled. The posted write-thru flag is not consulted on this path.
                if (hotConfig.CacheSettings.BackingSource.Writethru != null)
                {
                    if (hotConfig.CacheSettings.BackingSource.Writethru.Enabled)
                    {
                        if (hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind == null)
                        {
                            hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind = new WriteBehind();
                        }

                        if (EnableBatching)
                        {
                            // A new BatchConfig is created on every batching save, so its fields
                            // come only from the page.
                            hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig = new BatchConfig();
                            hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.BatchInterval = BatchInterval;
                            hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.OperationDelay = OperationDelay;
                            hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode = "batch";
                        }
                        else
                        {
                            // In non-batch mode, an existing BatchConfig still gets the posted
                            // timings, so they are kept for a later switch to batching.
                            if (hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig != null)
                            {
                                hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.BatchInterval = BatchInterval;
                                hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.OperationDelay = OperationDelay;

                            }
                            hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode = "non-batch";
                        }
                        hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Throttling = ThrottlingOperations;
                        hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.RequeueLimit = FailedOpsQueueLimit;
                        hotConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Eviction = FailedOpsEvictionRatio;
                    }
                }
            }

            //Email Notifications

            var emailNotification = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications;

            // Alerts stay null only when email is disabled and the server config had none.
            // Otherwise a fresh AlertsNotifications object replaces the old one, including its
            // alert types.
            if (emailNotification.EmailNotificationEnabled == false && hotConfig.CacheSettings.AlertsNotifications == null)
            {
                hotConfig.CacheSettings.AlertsNotifications = null;
            }
            else
            {
                // The rebuilt objects start from their defaults, so each email and alert field is
                // copied below. Recipients come from session rather than the form.
                hotConfig.CacheSettings.AlertsNotifications = new AlertsNotifications();
                hotConfig.CacheSettings.AlertsNotifications.EMailNotifications = new EmailNotifications();

                // When the password is blank, or the key fetch fails, the rebuilt
                // EmailNotifications keeps its default password rather than the old one.
                if (!string.IsNullOrEmpty(emailNotification.Password))
                {
                    try
                    {
                        // The null-conditional operator covers a missing node. An empty key skips
                        // encryption altogether.
                        string key = NodeManager.Instance.CreateOrGet(cacheSessionManager.ServerIP)?.GetCEKFromServer(securityModel, cancellationToken);
                        if (!string.IsNullOrEmpty(key))
                        {
                            EncryptionUtil.CredentialsEncryptionKey = key;
                            hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.Password = EncryptionUtil.EncryptKey(emailNotification.Password, true);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger?.LogError(e.ToString());
                    }
                }

                // The port comes from the page field. The remaining email fields come from the
                // posted CacheConfig.
                hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.SmtpPort = SmtpPort;

                hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.SmtpServer = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.SmtpServer;
                hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.Sender = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.Sender;
                hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.Authentication = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.Authentication;
                hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.Login = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.Login;
                hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.TLS = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.TLS;
                hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.SecurityProtocol = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.SecurityProtocol;
                hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.EmailNotificationEnabled = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.EmailNotificationEnabled;

                // All seven alert flags are copied from the post into a new AlertsTypes object.
                hotConfig.CacheSettings.AlertsNotifications.AlertsTypes = new AlertsTypes();
                hotConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheStart = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheStart;
                hotConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheStop = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheStop;
                hotConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheSize = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.CacheSize;

                hotConfig.CacheSettings.AlertsNotifications.AlertsTypes.StartTransferStarted = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.StartTransferStarted;
                hotConfig.CacheSettings.AlertsNotifications.AlertsTypes.PartialConnectivityDetected = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.PartialConnectivityDetected;
                hotConfig.CacheSettings.AlertsNotifications.AlertsTypes.NodeJoined = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.NodeJoined;
                hotConfig.CacheSettings.AlertsNotifications.AlertsTypes.NodeLeft = CacheConfig.CacheSettings.AlertsNotifications.AlertsTypes.NodeLeft;

                // Recipients come from the session list kept by the add and remove recipient
                // handlers.
                IList<string> tempEmails = new List<string>();
                byte[] recipients;
                if (HttpContext.Session.TryGetValue("EmailRecipients", out recipients))
                {
                    tempEmails = Helper.DeSerialize(recipients) as IList<string>;
                }
                // A missing or empty recipient list leaves Recipients unset on the newly created
                // object.
                if (tempEmails.Count > 0)
                {
                    int recIndex = 0;
                    // The array is sized to the list, so each recipient fills one slot in list
                    // order.
                    hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.Recipients = new NotificationRecipient[tempEmails.Count];
                    foreach (string email in tempEmails)
                    {
                        NotificationRecipient recipient = new NotificationRecipient();
                        recipient.ID = email;
                        hotConfig.CacheSettings.AlertsNotifications.EMailNotifications.Recipients[recIndex++] = recipient;
                    }
                }
            }

            // Security Handling
            if (this.ViewSecurityInfo != null && !this.ViewSecurityInfo.Equals(EmptyArray))
            {
                // The posted security JSON is deserialized, and its user, gmsaUsers and group ids
                // are joined into comma lists below.
                Security security = JsonConvert.DeserializeObject<Security>(this.ViewSecurityInfo);

                // IDs are joined with a trailing comma, which is trimmed before the list is split.
                // For example, users A and B give "A,B,", then "A,B", then ["A","B"].
                string userids = "";
                string gmsaUserids = "";
                string groupids = "";

                if (security?.Users != null)
                {
                    foreach (User user in security.Users)
                    {
                        userids = userids + user.Id + ",";
                    }
                }
                // security is dereferenced here without a null-conditional operator, unlike the
                // Users check above it.
                if (security.gmsaUsers != null)
                {
                    foreach (GmsaUser gmsaUser in security.gmsaUsers)
                    {
                        gmsaUserids = gmsaUserids + gmsaUser.Id + ",";
                    }
                }
                if (security.Groups != null)
                {
                    foreach (Group group in security.Groups)
                    {
                        groupids = groupids + group.Id + ",";
                    }
                }
                // The posted IDs are reconciled with the stored users and groups only when a
                // security model is present. Without one, hotConfig's security is left as it was.
                if (securityModel != null)
                {
                    // Each kind with at least one posted id is sent to the security helper
                    // together with the currently stored entries. The helper's result replaces
                    // that kind on the posted security object.
                    if (userids.Length > 0)
                    {
                        userids = userids.Remove(userids.Length - 1, 1);
                        ArrayList users = new ArrayList();
                        if (hotConfig.CacheSettings.Security != null)
                        {
                            // Stored users are read from hotConfig, and a missing Users array is
                            // treated as empty.
                            users = new ArrayList(hotConfig.CacheSettings.Security.Users == null ? new User[0] : hotConfig.CacheSettings.Security.Users);
                        }
                        // On this path a new security helper is built for each kind that has ids.
                        ArrayList userArray = VerifyConnection().GetUpdatedUsers(securityModel, users, userids.Split(','));
                        IList<User> tempList = new List<User>();
                        foreach (object user in userArray)
                        {
                            tempList.Add(user as User);
                        }
                        security.Users = tempList.ToArray();
                    }

                    if (gmsaUserids.Length > 0)
                    {
                        gmsaUserids = gmsaUserids.Remove(gmsaUserids.Length - 1, 1);
                        ArrayList gmsausers = new ArrayList();
                        if (hotConfig.CacheSettings.Security != null)
                        {
                            gmsausers = new ArrayList(hotConfig.CacheSettings.Security.gmsaUsers == null ? new GmsaUser[0] : hotConfig.CacheSettings.Security.gmsaUsers);
                        }
                        ArrayList userArray = VerifyConnection().GetUpdatedGmsaUsers(securityModel, gmsausers, gmsaUserids.Split(','));
                        IList<GmsaUser> tempList = new List<GmsaUser>();
                        foreach (object gmsaUser in userArray)
                        {
                            tempList.Add(gmsaUser as GmsaUser);
                        }
                        security.gmsaUsers = tempList.ToArray();
                    }

                    if (groupids.Length > 0)
                    {
                        groupids = groupids.Remove(groupids.Length - 1, 1);
                        ArrayList groups = new ArrayList();
                        if (hotConfig.CacheSettings.Security != null)
                        {
                            groups = new ArrayList(hotConfig.CacheSettings.Security.Groups == null ? new Group[0] : hotConfig.CacheSettings.Security.Groups);
                        }
                        SecurityHelper securityHelper = VerifyConnection();

                        // The ArrayList is copied into a typed array because GetUpdatedGroups
                        // takes Group[].
                        Group[] groupArray = new Group[groups.Count];

                        if (groups != null)
                        {
                            int i = 0;
                            foreach (var ob in groups)
                            {
                                groupArray[i] = (Group)ob;
                                i++;
                            }
                        }

                        // The ArrayList result is turned back into a typed array with as casts.
                        ArrayList comparedlistArray = securityHelper.GetUpdatedGroups(securityModel, groupArray, groupids.Split(','));
                        {
                            IList<Group> tempList = new List<Group>();
                            foreach (object grp in comparedlistArray)
                            {
                                tempList.Add(grp as Group);
                            }
                            security.Groups = tempList.ToArray();
                        }
                    }
                    // Only the reconciled objects reach the server config.
                    hotConfig.CacheSettings.Security = security;
                }
                // The page model gets a fresh, unreconciled copy of the posted security.
                CacheConfig.CacheSettings.Security = JsonConvert.DeserializeObject<Security>(this.ViewSecurityInfo);
            }

            // Distribution hints are written to CacheConfig, not hotConfig.
            if (CacheConfig.CacheSettings.CacheLoader != null)
            {
                if (ViewDistributionDatasets != null && !ViewDistributionDatasets.Equals(EmptyArray))
                {
                    TagList tagList = new TagList();
                    LoaderTag[] tagListArray = JsonConvert.DeserializeObject<LoaderTag[]>(ViewDistributionDatasets);
                    if (tagListArray != null)
                    {
                        tagList.DistributionHints = tagListArray;
                        CacheConfig.CacheSettings.CacheLoader.Tags = tagList;
                    }
                }
                else
                {
                    // An empty "[]" dataset list removes the tags entirely.
                    CacheConfig.CacheSettings.CacheLoader.Tags = null;
                }
            }

            // Encryption is only ever removed on this path, never added or changed, and only when
            // the server config already has it.
            if (hotConfig.CacheSettings.Encryption != null)
            {
                // A disabled encryption block is removed from hotConfig rather than stored with
                // Enabled=false.
                if (CacheConfig.CacheSettings.Encryption.Enabled == false)
                {
                    hotConfig.CacheSettings.Encryption = null;
                }
            }

            // The task is not awaited. The redirect in OnPost can happen before the apply
            // finishes.
            cacheSessionManager.ApplyHotConfigurationAsync(securityModel, cancellationToken);
        }

        /// <summary>
        /// Writes the three client-side page values into the given client settings, creating
        /// missing logging and perf counter objects first. Both save paths call it only for
        /// out-of-process caches.
        /// </summary>
        private void ApplyClientSettingsFromView(ClientSettings clientSettings)
        {
            if (clientSettings.Logging == null)
            {
                clientSettings.Logging = new ClientLogging();
            }

            if (clientSettings.PerfCounters == null)
            {
                clientSettings.PerfCounters = new ClientPerfCounters();
            }

            clientSettings.Logging.EnableLogs = this.ClientLoggingEnabled;
            // "debug" is used only when logging and detailed logging are both on. Disabled logging
            // also stores "error".
            clientSettings.Logging.LogLevel = this.ClientLoggingEnabled && this.DetailedClientLogging ? "debug" : "error";

            clientSettings.PerfCounters.Enabled = this.ClientPerfCountersEnabled;
        }

        /// <summary>
        /// Rebuilds the posted CacheConfig into a complete config and hands it to the manager.
        /// Fields a post may not change are first copied from the manager's current config. The
        /// page fields, posted JSON and session working copies are then merged in here and in the
        /// Configure helpers. Last, the config is stored on the manager and the apply is started.
        /// </summary>
        public void ApplyConfiguration()
        {
            // Every change below is written into CacheConfig. currentConfig supplies the values
            // that a post may not change.
            LocalCacheManager cacheSessionManager = SessionCacheManager.GetCacheManager(this.CacheConfig.ConfigID) as LocalCacheManager;
            CacheServerConfig currentConfig = cacheSessionManager.CacheSettings;

            // DataSharing is cleared first. It is restored only if the portable-types tree was
            // posted, so an empty "{}" tree drops it.
            CacheConfig.CacheSettings.DataSharing = null;
            // The store type comes from the current config so that a post cannot change it.
            CacheConfig.Store = currentConfig.Store;
            // For persistence or Lucene stores, the serialization formatter and isolation are
            // pinned to the current values, so the posted form cannot change them.
            if (StoreTypeUtil.IsDistributedCacheWithPersistence(currentConfig.Store) || StoreTypeUtil.IsDistributedLucene(currentConfig.Store))
            {
                CacheConfig.CacheSettings.SerializationFormatter = currentConfig.CacheSettings.SerializationFormatter;
                CacheConfig.CacheSettings.InProc = currentConfig.CacheSettings.InProc;
            }

            if (StoreTypeUtil.IsDistributedCacheWithPersistence(currentConfig.Store))
            {
                CacheConfig.CacheSettings.Encryption = currentConfig.CacheSettings.Encryption;
                // This must run after the store is copied, because it reads the current
                // DataPersistence and writes to CacheConfig.
                SetProviderSettingsInConfig(currentConfig);
            }
            // Storage type and topology always come from the server, and so does the client cache
            // block when the server has one.
            CacheConfig.CacheSettings.Storage.Type = currentConfig.CacheSettings.Storage.Type;
            CacheConfig.CacheSettings.CacheTopology = currentConfig.CacheSettings.CacheTopology;
            if (currentConfig.CacheSettings.ClientCacheSettings != null)
            {
                CacheConfig.CacheSettings.ClientCacheSettings = currentConfig.CacheSettings.ClientCacheSettings;
            }

            // The client settings are cloned so that the view edits do not touch the manager's
            // live config before the save.
            CacheConfig.CacheSettings.ClientSettings = currentConfig.CacheSettings.ClientSettings != null ? (ClientSettings)currentConfig.CacheSettings.ClientSettings.Clone() : new ClientSettings();

            // The isolation check uses the server's InProc flag, not the posted one.
            if (!currentConfig.CacheSettings.InProc)
            {
                ApplyClientSettingsFromView(CacheConfig.CacheSettings.ClientSettings);
            }
            

            //DefaultSettings
            CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Default = DefaultAbsolute;
            CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.Longer = DefaultAbsoluteLonger;
            CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Default = DefaultSliding;
            CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.Longer = DefaultSlidingLonger;

            // IsExpirationEnabled is derived from the four posted enable flags, by the same rule
            // as the hot path.
            if (CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.DefaultEnabled || CacheConfig.CacheSettings.ExpirationPolicy.SlidingExpiration.LongerEnabled || CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.DefaultEnabled || CacheConfig.CacheSettings.ExpirationPolicy.AbsoluteExpiration.LongerEnabled)
            {
                CacheConfig.CacheSettings.ExpirationPolicy.IsExpirationEnabled = true;
            }
            else
            {
                CacheConfig.CacheSettings.ExpirationPolicy.IsExpirationEnabled = false;
            }

            //Eviction
            if (String.IsNullOrEmpty((String)Request.Form["defaultpriority"]) && String.IsNullOrEmpty(CacheConfig.CacheSettings.EvictionPolicy.DefaultPriority))
            {
                // "normal" is filled in only when neither the form field nor the bound policy
                // holds a priority, so a posted value is kept.
                CacheConfig.CacheSettings.EvictionPolicy.DefaultPriority = "normal";
            }

            Decimal evictionRatio;

            int value = EvictionRatio;
            // EvictionRatio is an int, so this parse always succeeds and copies the value
            // unchanged into a decimal. For example, 5 becomes 5m. The decimal type is what the
            // config DOM holds.
            Decimal.TryParse(value.ToString(), out evictionRatio);

            CacheConfig.CacheSettings.EvictionPolicy.EvictionRatio = evictionRatio;

            // InProc stays true only when both the posted flag and the isolation field say
            // in-process. For example, posted true with "outproc" saves false, and posted false
            // with "inproc" also saves false.
            CacheConfig.CacheSettings.InProc = CacheConfig.CacheSettings.InProc && this.Isolation == "inproc";

            // Only the on state is written here. When DetailedLogging is off, whatever trace flags
            // were posted stay in place.
            if (DetailedLogging)
            {
                CacheConfig.CacheSettings.Log.TraceNotices = true;
                CacheConfig.CacheSettings.Log.TraceWarnings = true;
                CacheConfig.CacheSettings.Log.TraceDebug = true;
            }

            //SQLDependency
            if (UseCustomSQLNotificationMode)
            {
                // A custom mode is added only if none existed. Unchecking the option does not
                // remove an existing config.
                if (CacheConfig.CacheSettings.SQLDependencyConfig == null)
                {
                    CacheConfig.CacheSettings.SQLDependencyConfig = new SQLDependencyConfig();
                    CacheConfig.CacheSettings.SQLDependencyConfig.UseDefault = false;
                }
            }

            //CacheLoader
            if (((currentConfig.CacheSettings.CacheLoader == null && CacheConfig.CacheSettings.CacheLoader.Provider == null) || string.IsNullOrEmpty(CacheConfig.CacheSettings.CacheLoader.Provider.AssemblyName)))
            {
                // The loader is dropped when the posted provider has no assembly name, or when the
                // server has no loader and the post has no provider.
                CacheConfig.CacheSettings.CacheLoader = null;
            }
            else
            {
                // Loader parameters come from the session working copy for this cache, not from
                // the form.
                byte[] loaderParams;
                IDictionary<string, IDictionary<string, string>> cacheLoaderParams = new Dictionary<string, IDictionary<string, string>>();
                if (HttpContext.Session.TryGetValue("CacheLoaderParams", out loaderParams))
                {
                    cacheLoaderParams = Helper.DeSerialize(loaderParams) as IDictionary<string, IDictionary<string, string>>;
                }
                IDictionary<string, string> loaderParamsList;
                if (cacheLoaderParams.TryGetValue(this.CacheConfig.ConfigID, out loaderParamsList))
                {
                    if (loaderParamsList.Count > 0)
                    {
                        int count = 0;
                        // An existing Parameters array is reused. If it is shorter than the
                        // session list, the indexed writes below throw IndexOutOfRangeException.
                        if (CacheConfig.CacheSettings.CacheLoader.Parameters == null)
                        {
                            CacheConfig.CacheSettings.CacheLoader.Parameters = new Parameter[loaderParamsList.Count];
                        }
                        foreach (KeyValuePair<string, string> param in loaderParamsList)
                        {
                            Parameter retParam = new Parameter();
                            retParam.Name = param.Key;
                            retParam.ParamValue = param.Value;
                            CacheConfig.CacheSettings.CacheLoader.Parameters[count++] = retParam;
                        }
                    }
                    else
                    {
                        // An empty session list clears the parameters.
                        CacheConfig.CacheSettings.CacheLoader.Parameters = null;
                    }
                }
                else
                {
                    // A session with no entry for this cache also clears them.
                    CacheConfig.CacheSettings.CacheLoader.Parameters = null;
                }

                // Distribution hints from the session are merged into the posted tags. When
                // session data has no entry for this cache, the tags are removed.
                IDictionary<string, IList<string>> distributionHints = new Dictionary<string, IList<string>>();
                IList<string> taglist = new List<string>();
                if (HttpContext.Session.TryGetValue("DistributionHints", out loaderParams))
                {
                    distributionHints = Helper.DeSerialize(loaderParams) as IDictionary<string, IList<string>>;
                }
                if (distributionHints.Count > 0)
                {
                    if (distributionHints.TryGetValue(CacheConfig.ConfigID, out taglist))
                    {
                        // Each session name becomes a new LoaderTag that holds only the name.
                        LoaderTag[] loaderTags = new LoaderTag[taglist.Count];
                        int count = 0;
                        foreach (string tag in taglist)
                        {
                            LoaderTag loaderTag = new LoaderTag();
                            loaderTag.Name = tag;
                            loaderTags[count++] = loaderTag;
                        }
                        // Tags from the session are merged with the posted tags. Union removes
                        // duplicates by reference, so equal names held in different objects can
                        // both stay.
                        CacheConfig.CacheSettings.CacheLoader.Tags.DistributionHints = CacheConfig.CacheSettings.CacheLoader.Tags.DistributionHints.Union(loaderTags.ToArray()).ToArray();
                    }
                    else
                    {
                        CacheConfig.CacheSettings.CacheLoader.Tags = null;
                    }
                }
                else
                {
                    CacheConfig.CacheSettings.CacheLoader.Tags = null;
                }
            }


            // The current query indices are passed so that an empty tree post keeps them.
            ConfigureLuceneAndQueryIndex(currentConfig.CacheSettings.QueryIndices);

            //CompactSerialization handling: -
            if (this.ViewCompactSerlization != null && !this.ViewCompactSerlization.Equals(EmptyArray))
            {
                // The current compact serialization object is reused and only its classes are
                // replaced.
                CacheConfig.CacheSettings.CompactSerialization = currentConfig.CacheSettings.CompactSerialization;
                if (CacheConfig.CacheSettings.CompactSerialization == null)
                {
                    CacheConfig.CacheSettings.CompactSerialization = new CompactSerialization();
                }
                // The posted list replaces the classes in full.
                CompactClass[] classes = JsonConvert.DeserializeObject<CompactClass[]>(this.ViewCompactSerlization);
                CacheConfig.CacheSettings.CompactSerialization.CompactClasses = classes;
            }

            //PortableTypes
            if (PortableTypesTreeData != null && !PortableTypesTreeData.Equals("{}"))
            {
                CacheConfig.CacheSettings.DataSharing = currentConfig.CacheSettings.DataSharing;
                if (CacheConfig.CacheSettings.DataSharing == null)
                {
                    CacheConfig.CacheSettings.DataSharing = new DataSharing();
                }
                // The tree JSON maps keys to types, and only the values are kept. A null result
                // gives an empty list.
                Dictionary<string, Alachisoft.NCache.Config.Dom.Type> portableTypes = JsonConvert.DeserializeObject<Dictionary<string, Alachisoft.NCache.Config.Dom.Type>>(this.PortableTypesTreeData);
                List<Alachisoft.NCache.Config.Dom.Type> typesList = new List<Alachisoft.NCache.Config.Dom.Type>();
                if (portableTypes != null)
                {
                    foreach (var kvp in portableTypes)
                    {
                        typesList.Add(kvp.Value);
                    }
                }
                // TypesList is set from the posted values, replacing the stored list.
                CacheConfig.CacheSettings.DataSharing.TypesList = typesList;
            }

            if (this.ViewSecurityInfo != null && !this.ViewSecurityInfo.Equals(EmptyArray))
            {
                // The posted security replaces the bound one before the id lists are built from
                // it.
                CacheConfig.CacheSettings.Security = JsonConvert.DeserializeObject<Security>(this.ViewSecurityInfo);

                // The same trailing-comma join and trim is used as in the hot path.
                string newUserIds = "", newGmsaUserIds = "", newGroupIds = "";

                if (CacheConfig.CacheSettings.Security != null && CacheConfig.CacheSettings.Security.Users != null)
                {
                    foreach (User user in CacheConfig.CacheSettings.Security.Users)
                    {
                        newUserIds = newUserIds + user.Id + ",";
                    }
                }

                if (CacheConfig.CacheSettings.Security != null && CacheConfig.CacheSettings.Security.gmsaUsers != null)
                {
                    foreach (GmsaUser gmsaUser in CacheConfig.CacheSettings.Security.gmsaUsers)
                    {
                        newGmsaUserIds = newGmsaUserIds + gmsaUser.Id + ",";
                    }
                }

                if (CacheConfig.CacheSettings.Security.Groups != null)
                {
                    foreach (Group group in CacheConfig.CacheSettings.Security.Groups)
                    {
                        newGroupIds = newGroupIds + group.Id + ",";
                    }
                }

                // This local securityModel hides the member of the same name for the rest of this
                // block.
                SecurityModel securityModel = this.GetSessionValue<SecurityModel>("GetSecurityModel");

                // Ids are reconciled only when a security model is in session. Otherwise the
                // posted security is saved as deserialized.
                if (securityModel != null)
                {
                    // One security helper serves all three kinds on this path.
                    SecurityHelper securityHelper = VerifyConnection();
                    if (newUserIds.Length > 0)
                    {
                        newUserIds = newUserIds.Remove(newUserIds.Length - 1, 1);
                        ArrayList users = new ArrayList();
                        // Stored users are read from the manager's current config, and a missing
                        // array is treated as empty. The gmsaUsers and group steps below do the
                        // same.
                        if (cacheSessionManager.CacheSettings.CacheSettings.Security != null)
                        {
                            users = new ArrayList(cacheSessionManager.CacheSettings.CacheSettings.Security.Users == null ? new User[0] : cacheSessionManager.CacheSettings.CacheSettings.Security.Users);
                        }
                        ArrayList userArray = securityHelper.GetUpdatedUsers(securityModel, users, newUserIds.Split(','));
                        IList<User> tempList = new List<User>();
                        foreach (object user in userArray)
                        {
                            tempList.Add(user as User);
                        }
                        CacheConfig.CacheSettings.Security.Users = tempList.ToArray();
                    }

                    if (newGmsaUserIds.Length > 0)
                    {
                        newGmsaUserIds = newGmsaUserIds.Remove(newGmsaUserIds.Length - 1, 1);
                        ArrayList gmsausers = new ArrayList();
                        if (cacheSessionManager.CacheSettings.CacheSettings.Security != null)
                        {
                            gmsausers = new ArrayList(cacheSessionManager.CacheSettings.CacheSettings.Security.gmsaUsers == null ? new GmsaUser[0] : cacheSessionManager.CacheSettings.CacheSettings.Security.gmsaUsers);
                        }
                        ArrayList userArray = securityHelper.GetUpdatedGmsaUsers(securityModel, gmsausers, newGmsaUserIds.Split(','));
                        IList<GmsaUser> tempList = new List<GmsaUser>();
                        foreach (object gmsaUser in userArray)
                        {
                            tempList.Add(gmsaUser as GmsaUser);
                        }
                        CacheConfig.CacheSettings.Security.gmsaUsers = tempList.ToArray();
                    }

                    if (newGroupIds.Length > 0)
                    {
                        newGroupIds = newGroupIds.Remove(newGroupIds.Length - 1, 1);
                        ArrayList groups = new ArrayList();
                        if (cacheSessionManager.CacheSettings.CacheSettings.Security != null)
                        {
                            groups = new ArrayList(cacheSessionManager.CacheSettings.CacheSettings.Security.Groups == null ? new Group[0] : cacheSessionManager.CacheSettings.CacheSettings.Security.Groups);
                        }


                        Group[] groupArray = new Group[groups.Count];
                        if (groups != null)
                        {
                            int i = 0;
                            foreach (var ob in groups)
                            {
                                groupArray[i] = (Group)ob;
                                i++;
                            }
                        }

                        ArrayList comparedlistArray = securityHelper.GetUpdatedGroups(securityModel, groupArray, newGroupIds.Split(','));
                        {
                            IList<Group> tempList = new List<Group>();
                            foreach (object grp in comparedlistArray)
                            {
                                tempList.Add(grp as Group);
                            }
                            CacheConfig.CacheSettings.Security.Groups = tempList.ToArray();
                        }
                    }
                }
            }

            // This runs after the session-based hint merge above, so a posted dataset list
            // replaces that result, and a null or "[]" list removes the tags.
            if (CacheConfig.CacheSettings.CacheLoader != null)
            {
                if (ViewDistributionDatasets != null && !ViewDistributionDatasets.Equals(EmptyArray))
                {
                    TagList tagList = new TagList();
                    LoaderTag[] tagListArray = JsonConvert.DeserializeObject<LoaderTag[]>(ViewDistributionDatasets);
                    if (tagListArray != null)
                    {
                        tagList.DistributionHints = tagListArray;
                        CacheConfig.CacheSettings.CacheLoader.Tags = tagList;
                    }
                }
                else
                {
                    CacheConfig.CacheSettings.CacheLoader.Tags = null;
                }
            }

            // A disabled encryption block is removed here. The later check below then finds it
            // null.
            if (CacheConfig.CacheSettings.Encryption != null)
            {
                if (CacheConfig.CacheSettings.Encryption.Enabled == false)
                {
                    CacheConfig.CacheSettings.Encryption = null;
                }
            }

            // Alerts are edited in place on the posted object, not rebuilt, so fields the form did
            // not post keep their bound values.
            var cacheServerConfig = CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications;

            // Email alerts are removed only when the post disables them and the server config had
            // no alerts block.
            if (cacheServerConfig.EmailNotificationEnabled == false && currentConfig.CacheSettings.AlertsNotifications == null)
            {
                CacheConfig.CacheSettings.AlertsNotifications = null;
            }
            else
            {
                if (!string.IsNullOrEmpty(cacheServerConfig.Password))
                {
                    // Unlike the hot path, a key fetch failure is not caught here, so it aborts
                    // the save.
                    EncryptionUtil.CredentialsEncryptionKey = NodeManager.Instance.CreateOrGet(cacheSessionManager.ServerIP).GetCEKFromServer(securityModel, cancellationToken);
                    cacheServerConfig.Password = EncryptionUtil.EncryptKey(cacheServerConfig.Password, true);
                }

                // The port is taken from the page field rather than from the bound value.
                cacheServerConfig.SmtpPort = SmtpPort;

                IList<string> tempEmails = new List<string>();
                byte[] recipients;
                if (HttpContext.Session.TryGetValue("EmailRecipients", out recipients))
                {
                    tempEmails = Helper.DeSerialize(recipients) as IList<string>;
                }
                // With no session recipients, the posted Recipients array is left as bound.
                if (tempEmails.Count > 0)
                {
                    int recIndex = 0;
                    CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.Recipients = new NotificationRecipient[tempEmails.Count];
                    foreach (string email in tempEmails)
                    {
                        NotificationRecipient recipient = new NotificationRecipient();
                        recipient.ID = email;
                        CacheConfig.CacheSettings.AlertsNotifications.EMailNotifications.Recipients[recIndex++] = recipient;
                    }
                }
            }

            // The disabled case was removed above, so only an enabled block reaches the key
            // handling.
            if (CacheConfig.CacheSettings.Encryption != null)
            {
                if (!CacheConfig.CacheSettings.Encryption.Enabled)
                {
                    CacheConfig.CacheSettings.Encryption = null;
                }
                else
                {
                    // A null EncryptionField keeps whatever key was posted. When set, the plain
                    // key is encrypted with the fetched key-encryption key.
                    if (EncryptionField != null)
                    {
                        try
                        {
                            // A failure in the key fetch or the encryption is caught and logged,
                            // and the key keeps its posted value.
                            EncryptionUtil.KeyEcryptionKey = NodeManager.Instance.CreateOrGet(cacheSessionManager.ServerIP).GetKEKFromServer(securityModel, cancellationToken);

                            CacheConfig.CacheSettings.Encryption.Key = EncryptionUtil.EncryptKey(EncryptionField, false);
                        }
                        catch (Exception e)
                        {
                            _logger?.LogError(e.ToString());
                        }
                    }
                }
            }

            // Backing source, modules and custom dependency are merged last, from the session
            // working copies and the server's current blocks.
            ConfigureBackingSource(currentConfig.CacheSettings.BackingSource, this.CacheConfig.ConfigID);

            // The current ConfigVersion is carried over so that the server accepts the update as
            // following the stored version.
            CacheConfig.ConfigVersion = currentConfig.ConfigVersion;

            ConfigureModules(currentConfig.CacheSettings.Modules, cacheSessionManager);

            ConfigureCustomDependency(currentConfig.CacheSettings.CustomDependency, this.CacheConfig.ConfigID);

            cacheSessionManager.UpdateCacheConfig(CacheConfig);
            // The config is stored on the manager first, then the apply is started without being
            // awaited.
            cacheSessionManager.ApplyConfigurationAsync(securityModel, cancellationToken, false);

        }

        /// <summary>
        /// Stores the query index tree JSON in session under "CacheQueryIndexTreeState" and always
        /// replies with the string "true".
        /// </summary>
        public JsonResult OnPostSaveTreeState(string queryTreeData)
        {
            HttpContext.Session.Set("CacheQueryIndexTreeState", Helper.Serialize(queryTreeData));
            return new JsonResult("true");
        }

        /// <summary>
        /// Does the same for the compact type tree, under "CompactTypeTreeState".
        /// </summary>
        public JsonResult OnPostSaveCompactTypeTreeState(string compactTypeTreeData)
        {
            HttpContext.Session.Set("CompactTypeTreeState", Helper.Serialize(compactTypeTreeData));
            return new JsonResult("true");
        }

        /// <summary>
        /// Returns the stored portable types as tree nodes, or an empty string when the cache has
        /// no DataSharing block.
        /// </summary>
        public JsonResult OnGetPortableTypesTreeData(string configId)
        {
            LocalCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            CacheServerConfig result = cacheManager.CacheSettings;
            if (result.CacheSettings.DataSharing != null)
            {
                // The portable types are turned into tree nodes for the client tree control.
                return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(_portableProviderHelper.GetTreeFromPortableTypes(result.CacheSettings.DataSharing.Types))));
            }
            return new JsonResult("");
        }

        /// <summary>
        /// Builds portable class entries for the selected classes. Type tables are loaded from
        /// Helper's cache, and the updated .NET table is stored back. The reply is either a message
        /// naming classes that cannot be used or the class list as a JSON array.
        /// </summary>
        public JsonResult OnPostAddPortableClasses(Dictionary<string, string> datalist)
        {
            // Type information cached from earlier requests is reused. Otherwise the helper keeps
            // its own values.
            _portableProviderHelper.DotNetTypes = Helper.ContainTypeInfo("PortableClassObject") ? Helper.GetTypeInfo("PortableClassObject") : _portableProviderHelper.DotNetTypes;
            _portableProviderHelper.JavaTypes = Helper.ContainTypeInfo("PortableClassObjectJava") ? Helper.GetJavaTypeInfo("PortableClassObjectJava") : _portableProviderHelper.JavaTypes;
            _portableProviderHelper.classFields = Helper.ContainTypeInfo("PortableClassesWithFields") ? Helper.GetCacheObject<Dictionary<string, PortableClassObject>>("PortableClassesWithFields") : _portableProviderHelper.classFields;
            // AddPortableClasses reports problem classes through the two out strings.
            List<PortableClassObject> classes = _portableProviderHelper.AddPortableClasses(datalist, out string generic, out string noFields);
            // Only the .NET type table is written back to the cache here. The Java table and field
            // map are read but not stored by this handler.
            Helper.AddCacheObject("PortableClassObject", _portableProviderHelper.DotNetTypes);

            if (_portableProviderHelper.selectedClassesWithFields.Count > 0)
            {
                // Selected classes with fields are cached for later requests only when there are
                // some.
                Helper.AddCacheObject("SelectedPortableClassesWithFields", _portableProviderHelper.selectedClassesWithFields);
            }

            // A class with no fields is reported before generics. Only one message is returned
            // even if both apply.
            if (!string.IsNullOrEmpty(noFields))
            {
                return new JsonResult("Selected class has no attributes.\n" + noFields);
            }
            if (!string.IsNullOrEmpty(generic))
            {
                return new JsonResult("Generic classes are not supported.\n" + generic);
            }
            return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(classes)));
        }

        /// <summary>
        /// Looks up generic type handler classes for the given class in the assembly named in
        /// session. It replies with a JSON array, an empty string, or the serialized exception.
        /// </summary>
        public JsonResult OnPostGetGenericHandlerType(string classname, string configId)
        {
            // GetSessionValue gives null when no assembly name is in session.
            string assemblyName = GetSessionValue<string>("AssemblyName");
            try
            {
                CompactClass[] genericHanderClass = _genericProviderHelper.GetGenericTypeHandlerClass(classname, assemblyName, configId);
                if (genericHanderClass != null)
                {
                    return new JsonResult(JArray.Parse(JsonConvert.SerializeObject(genericHanderClass)));
                }
            }
            catch (Exception ex)
            {
                // The exception object itself is serialized as the reply.
                return new JsonResult(ex);
            }
            return new JsonResult("");
        }

        /// <summary>
        /// Adds or edits a read-thru or write-thru provider in the session working copy for
        /// cacheConfigId. The change stays in session until ApplyConfiguration copies the list into
        /// the config through ConfigureBackingSource.
        /// </summary>
        public JsonResult OnPostAddBackingSourceProvider(string providerName, string fullProviderName, string assemblyName, string className, bool isDefault, Dictionary<string, string> parameters, bool isReadThru, bool editProvider, string cacheConfigId)
        {
            // The new provider is built from the request first. It is then used either as the
            // added entry or as the source of the edited fields.
            Provider retProvider = new Provider();
            retProvider.AssemblyName = assemblyName;
            retProvider.ClassName = className;
            retProvider.IsDefaultProvider = isDefault;
            retProvider.ProviderName = providerName;
            retProvider.FullProviderName = fullProviderName;
            int count = 0;
            // Parameters are copied in dictionary enumeration order.
            retProvider.Parameters = new Parameter[parameters.Count];
            foreach (KeyValuePair<string, string> param in parameters)
            {
                Parameter retParam = new Parameter();
                retParam.Name = param.Key;
                retParam.ParamValue = param.Value;
                retProvider.Parameters[count++] = retParam;
            }
            if (isReadThru == true)
            {
                byte[] readThruProvider;
                IDictionary<string, IDictionary<string, Provider>> readThruProviders = new Dictionary<string, IDictionary<string, Provider>>();
                // Without this session key, the handler falls through to false.
                if (HttpContext.Session.TryGetValue("ReadThruProviders", out readThruProvider))
                {
                    readThruProviders = Helper.DeSerialize(readThruProvider) as IDictionary<string, IDictionary<string, Provider>>;
                    IDictionary<string, Provider> readThruProvidersList;
                    if (readThruProviders.TryGetValue(cacheConfigId, out readThruProvidersList))
                    {
                        if (editProvider)
                        {
                            Provider previousProvider;
                            // When editing a provider that is not in the session list, the stored
                            // config is searched by name. The edits are then applied to that
                            // object.
                            if (!readThruProvidersList.TryGetValue(providerName, out previousProvider))
                            {
                                // The search uses the manager's stored read-thru providers, and
                                // FirstOrDefault gives null when no name matches.
                                Provider[] providers = SessionCacheManager.GetCacheManager(CacheConfig.ConfigID).CacheSettings.CacheSettings.BackingSource?.Readthru?.Providers;
                                if (providers != null && providers.Length != 0)
                                    previousProvider = providers.Where(providerInConfig => providerInConfig.ProviderName == providerName).FirstOrDefault();
                            }
                            if (previousProvider != null)
                            {
                                // Only parameters, class, full name and assembly are edited. The
                                // found provider keeps its name and default flag.
                                previousProvider.Parameters = retProvider.Parameters;
                                previousProvider.ClassName = retProvider.ClassName;
                                // An empty full name keeps the previous one.
                                previousProvider.FullProviderName = String.IsNullOrEmpty(retProvider.FullProviderName) ? previousProvider.FullProviderName : retProvider.FullProviderName;
                                previousProvider.AssemblyName = retProvider.AssemblyName;
                                retProvider = previousProvider;
                            }

                            // If the provider was found nowhere, the newly built object is stored
                            // under the name, so an edit of an unknown name acts as an add.
                            readThruProvidersList[providerName] = retProvider;
                            readThruProviders[cacheConfigId] = readThruProvidersList;
                            HttpContext.Session.Set("ReadThruProviders", Helper.Serialize(readThruProviders));
                            return new JsonResult(true);
                        }
                        else
                        {
                            // Adding a name that already exists returns false and leaves the
                            // session unchanged.
                            if (!readThruProvidersList.ContainsKey(providerName))
                            {
                                readThruProvidersList.Add(providerName, retProvider);
                                readThruProviders[cacheConfigId] = readThruProvidersList;
                                HttpContext.Session.Set("ReadThruProviders", Helper.Serialize(readThruProviders));
                                return new JsonResult(true);
                            }
                        }
                    }
                    else
                    {
                        // The first provider for this cache creates its entry.
                        readThruProvidersList = new Dictionary<string, Provider>();
                        readThruProvidersList.Add(providerName, retProvider);
                        readThruProviders.Add(cacheConfigId, readThruProvidersList);
                        HttpContext.Session.Set("ReadThruProviders", Helper.Serialize(readThruProviders));
                        return new JsonResult(true);
                    }
                }

            }
            else
            {
                // Write-thru follows the same add and edit steps against the "WriteThruProviders"
                // session key.
                byte[] writeThruProvider;
                IDictionary<string, IDictionary<string, Provider>> writeThruProviders = new Dictionary<string, IDictionary<string, Provider>>();
                if (HttpContext.Session.TryGetValue("WriteThruProviders", out writeThruProvider))
                {
                    writeThruProviders = Helper.DeSerialize(writeThruProvider) as IDictionary<string, IDictionary<string, Provider>>;
                    IDictionary<string, Provider> writeThruProvidersList;
                    if (writeThruProviders.TryGetValue(cacheConfigId, out writeThruProvidersList))
                    {
                        if (editProvider)
                        {
                            Provider previousProvider;
                            if (!writeThruProvidersList.TryGetValue(providerName, out previousProvider))
                            {
                                Provider[] providers = SessionCacheManager.GetCacheManager(CacheConfig.ConfigID).CacheSettings.CacheSettings.BackingSource?.Readthru?.Providers;
                                if (providers != null && providers.Length != 0)
                                    previousProvider = providers.Where(providerInConfig => providerInConfig.ProviderName == providerName).FirstOrDefault();

                            }
                            if (previousProvider != null)
                            {
                                previousProvider.Parameters = retProvider.Parameters;
                                previousProvider.ClassName = retProvider.ClassName;
                                previousProvider.FullProviderName = String.IsNullOrEmpty(retProvider.FullProviderName) ? previousProvider.FullProviderName : retProvider.FullProviderName;
                                previousProvider.AssemblyName = retProvider.AssemblyName;
                                retProvider = previousProvider;
                            }
                            // As with read-thru, an unknown name on edit stores the newly built
                            // object.
                            writeThruProvidersList[providerName] = retProvider;
                            writeThruProviders[cacheConfigId] = writeThruProvidersList;

                            HttpContext.Session.Set("WriteThruProviders", Helper.Serialize(writeThruProviders));
                            return new JsonResult(true);
                        }
                        else
                        {
                            if (!writeThruProvidersList.ContainsKey(providerName))
                            {
                                writeThruProvidersList.Add(providerName, retProvider);

                                writeThruProviders[cacheConfigId] = writeThruProvidersList;

                                HttpContext.Session.Set("WriteThruProviders", Helper.Serialize(writeThruProviders));
                                return new JsonResult(true);
                            }
                        }
                    }
                    else
                    {
                        writeThruProvidersList = new Dictionary<string, Provider>();
                        writeThruProvidersList.Add(providerName, retProvider);
                        writeThruProviders.Add(cacheConfigId, writeThruProvidersList);

                        HttpContext.Session.Set("WriteThruProviders", Helper.Serialize(writeThruProviders));
                        return new JsonResult(true);
                    }
                }
            }
            // False means there was no session data, or a duplicate name on add.
            return new JsonResult(false);
        }

        /// <summary>
        /// Removes a provider from the read-thru or write-thru working copy for cacheConfigId. It
        /// replies false only when the session key or the cache's entry is missing.
        /// </summary>
        public JsonResult OnPostRemoveBackingSourceProvider(string providerName, bool isReadthru, string cacheConfigId)
        {
            byte[] writeThruProvider;
            IDictionary<string, IDictionary<string, Provider>> writeThruProviders = new Dictionary<string, IDictionary<string, Provider>>();
            IDictionary<string, Provider> writeThruProvidersList;

            // Both branches reuse the same variables. The session key that isReadthru selects
            // decides which list is edited.
            if (isReadthru)
            {
                if (HttpContext.Session.TryGetValue("ReadThruProviders", out writeThruProvider))
                {
                    writeThruProviders = Helper.DeSerialize(writeThruProvider) as IDictionary<string, IDictionary<string, Provider>>;

                    if (writeThruProviders.TryGetValue(cacheConfigId, out writeThruProvidersList))
                    {
                        // Removing a name that is not present still returns true.
                        writeThruProvidersList.Remove(providerName);
                        writeThruProviders[cacheConfigId] = writeThruProvidersList;

                        HttpContext.Session.Set("ReadThruProviders", Helper.Serialize(writeThruProviders));
                        return new JsonResult(true);
                    }
                }
            }
            else
            {
                if (HttpContext.Session.TryGetValue("WriteThruProviders", out writeThruProvider))
                {
                    writeThruProviders = Helper.DeSerialize(writeThruProvider) as IDictionary<string, IDictionary<string, Provider>>;

                    if (writeThruProviders.TryGetValue(cacheConfigId, out writeThruProvidersList))
                    {
                        writeThruProvidersList.Remove(providerName);
                        writeThruProviders[cacheConfigId] = writeThruProvidersList;

                        HttpContext.Session.Set("WriteThruProviders", Helper.Serialize(writeThruProviders));
                        return new JsonResult(true);
                    }
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Adds or edits a custom dependency provider in the "CustomDependencyProviders" session
        /// copy, with the same true and false replies as the backing source handler.
        /// ConfigureCustomDependency copies the list into the config on save.
        /// </summary>
        public JsonResult OnPostAddCustomDependencyProvider(string providerName, string fullProviderName, string assemblyName, string className, bool isDefault, Dictionary<string, string> parameters, bool editProvider, string cacheConfigId)
        {
            Provider retProvider = new Provider();
            retProvider.AssemblyName = assemblyName;
            retProvider.ClassName = className;
            retProvider.IsDefaultProvider = isDefault;
            retProvider.ProviderName = providerName;
            retProvider.FullProviderName = fullProviderName;
            int count = 0;
            retProvider.Parameters = new Parameter[parameters.Count];
            foreach (KeyValuePair<string, string> param in parameters)
            {
                Parameter retParam = new Parameter();
                retParam.Name = param.Key;
                retParam.ParamValue = param.Value;
                retProvider.Parameters[count++] = retParam;
            }

            byte[] cdProvider;
            IDictionary<string, IDictionary<string, Provider>> cdProviders = new Dictionary<string, IDictionary<string, Provider>>();
            if (HttpContext.Session.TryGetValue("CustomDependencyProviders", out cdProvider))
            {
                cdProviders = Helper.DeSerialize(cdProvider) as IDictionary<string, IDictionary<string, Provider>>;
                IDictionary<string, Provider> cdProvidersList;
                if (cdProviders.TryGetValue(cacheConfigId, out cdProvidersList))
                {
                    if (editProvider)
                    {
                        Provider previousProvider;
                        if (!cdProvidersList.TryGetValue(providerName, out previousProvider))
                        {
                            Provider[] providers = SessionCacheManager.GetCacheManager(CacheConfig.ConfigID).CacheSettings.CacheSettings.BackingSource?.Readthru?.Providers;
                            if (providers != null && providers.Length != 0)
                                previousProvider = providers.Where(providerInConfig => providerInConfig.ProviderName == providerName).FirstOrDefault();
                        }
                        // On edit, only the parameters of an existing provider are replaced.
                        if (previousProvider != null)
                        {
                            previousProvider.Parameters = retProvider.Parameters;
                            retProvider = previousProvider;
                        }

                        // A name found nowhere is stored with the newly built provider.
                        cdProvidersList[providerName] = retProvider;
                        cdProviders[cacheConfigId] = cdProvidersList;
                        HttpContext.Session.Set("CustomDependencyProviders", Helper.Serialize(cdProviders));
                        return new JsonResult(true);
                    }
                    else
                    {
                        if (!cdProvidersList.ContainsKey(providerName))
                        {
                            cdProvidersList.Add(providerName, retProvider);
                            cdProviders[cacheConfigId] = cdProvidersList;
                            HttpContext.Session.Set("CustomDependencyProviders", Helper.Serialize(cdProviders));
                            return new JsonResult(true);
                        }
                    }
                }
                else
                {
                    cdProvidersList = new Dictionary<string, Provider>();
                    cdProvidersList.Add(providerName, retProvider);
                    cdProviders.Add(cacheConfigId, cdProvidersList);
                    HttpContext.Session.Set("CustomDependencyProviders", Helper.Serialize(cdProviders));
                    return new JsonResult(true);
                }


            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Removes a custom dependency provider. A name that is missing still gives true, while a
        /// missing session key or cache entry gives false.
        /// </summary>
        public JsonResult OnPostRemoveCustomDependencyProvider(string providerName, string cacheConfigId)
        {
            byte[] cdProvider;
            IDictionary<string, IDictionary<string, Provider>> cdProviders = new Dictionary<string, IDictionary<string, Provider>>();
            if (HttpContext.Session.TryGetValue("CustomDependencyProviders", out cdProvider))
            {
                cdProviders = Helper.DeSerialize(cdProvider) as IDictionary<string, IDictionary<string, Provider>>;
                IDictionary<string, Provider> cdProvidersList;
                if (cdProviders.TryGetValue(cacheConfigId, out cdProvidersList))
                {
                    cdProvidersList.Remove(providerName);
                    cdProviders[cacheConfigId] = cdProvidersList;

                    HttpContext.Session.Set("CustomDependencyProviders", Helper.Serialize(cdProviders));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Adds a loader parameter to the session copy for cacheConfigID. The first parameter for a
        /// cache creates its entry, and a missing session key gives false.
        /// </summary>
        public JsonResult OnPostAddCacheLoaderParam(string paramName, string paramValue, string cacheConfigID)
        {
            IDictionary<string, IDictionary<string, string>> cacheLoaderParams = new Dictionary<string, IDictionary<string, string>>();
            byte[] loaderParam;
            if (HttpContext.Session.TryGetValue("CacheLoaderParams", out loaderParam))
            {
                cacheLoaderParams = Helper.DeSerialize(loaderParam) as IDictionary<string, IDictionary<string, string>>;
                IDictionary<string, string> loaderParamsList;
                if (cacheLoaderParams.TryGetValue(cacheConfigID, out loaderParamsList))
                {
                    // A duplicate parameter name returns false. Values cannot be changed through
                    // add.
                    if (!loaderParamsList.ContainsKey(paramName))
                    {
                        loaderParamsList.Add(paramName, paramValue);
                        cacheLoaderParams[cacheConfigID] = loaderParamsList;

                        HttpContext.Session.Set("CacheLoaderParams", Helper.Serialize(cacheLoaderParams));
                        return new JsonResult(true);
                    }
                }
                else
                {
                    loaderParamsList = new Dictionary<string, string>();
                    loaderParamsList.Add(paramName, paramValue);
                    cacheLoaderParams.Add(cacheConfigID, loaderParamsList);
                    HttpContext.Session.Set("CacheLoaderParams", Helper.Serialize(cacheLoaderParams));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Removes a loader parameter. Unlike provider removal, a name that is not present gives
        /// false.
        /// </summary>
        public JsonResult OnPostRemoveCacheLoaderParam(string paramName, string cacheConfigID)
        {
            byte[] loaderParams;
            IDictionary<string, IDictionary<string, string>> cacheLoaderParams = new Dictionary<string, IDictionary<string, string>>();
            IDictionary<string, string> loaderParamsList = new Dictionary<string, string>();
            if (HttpContext.Session.TryGetValue("CacheLoaderParams", out loaderParams))
            {
                cacheLoaderParams = Helper.DeSerialize(loaderParams) as IDictionary<string, IDictionary<string, string>>;
                if (cacheLoaderParams.TryGetValue(cacheConfigID, out loaderParamsList))
                {
                    if (loaderParamsList.ContainsKey(paramName))
                    {
                        loaderParamsList.Remove(paramName);
                        cacheLoaderParams[cacheConfigID] = loaderParamsList;
                        HttpContext.Session.Set("CacheLoaderParams", Helper.Serialize(cacheLoaderParams));
                        return new JsonResult(true);
                    }
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Adds a distribution hint name to the session list for the cache. The duplicate check is
        /// case-sensitive, so "Pool" and "pool" can both be kept.
        /// </summary>
        public JsonResult OnPostAddDistributionHint(string distributionhint, string cacheConfigId)
        {
            byte[] loaderParam;
            IDictionary<string, IList<string>> distributionHints = new Dictionary<string, IList<string>>();
            if (HttpContext.Session.TryGetValue("DistributionHints", out loaderParam))
            {
                distributionHints = Helper.DeSerialize(loaderParam) as IDictionary<string, IList<string>>;
                IList<string> dataPools;
                if (distributionHints.TryGetValue(cacheConfigId, out dataPools))
                {
                    // Duplicate hints are rejected.
                    if (!dataPools.Contains(distributionhint))
                    {
                        dataPools.Add(distributionhint);
                        distributionHints[cacheConfigId] = dataPools;

                        HttpContext.Session.Set("DistributionHints", Helper.Serialize(distributionHints));
                        return new JsonResult(true);
                    }
                }
                else
                {
                    dataPools = new List<string>();
                    dataPools.Add(distributionhint);
                    distributionHints.Add(cacheConfigId, dataPools);
                    HttpContext.Session.Set("DistributionHints", Helper.Serialize(distributionHints));
                    return new JsonResult(true);
                }
            }

            return new JsonResult(false);
        }

        /// <summary>
        /// Removes a hint and replies true, or replies false when the hint, the cache entry or the
        /// session key is missing.
        /// </summary>
        public JsonResult OnPostRemoveDistributionHint(string distributionhint, string cacheConfigId)
        {
            byte[] loaderParam;
            IDictionary<string, IList<string>> distributionHints = new Dictionary<string, IList<string>>();
            if (HttpContext.Session.TryGetValue("DistributionHints", out loaderParam))
            {
                distributionHints = Helper.DeSerialize(loaderParam) as IDictionary<string, IList<string>>;
                IList<string> dataPools;
                if (distributionHints.TryGetValue(cacheConfigId, out dataPools))
                {
                    if (dataPools.Contains(distributionhint))
                    {
                        dataPools.Remove(distributionhint);
                        distributionHints[cacheConfigId] = dataPools;
                        HttpContext.Session.Set("DistributionHints", Helper.Serialize(distributionHints));
                        return new JsonResult(true);
                    }
                }
            }

            return new JsonResult(false);
        }

        /// <summary>
        /// Asks the cache's node to run the refresher dataset named by paramName and turns the
        /// node's reply pair into JSON. It returns the pair itself on success, its message on
        /// failure, or a fixed text when the message is blank.
        /// </summary>
        public JsonResult OnPostInvokeRefresherDataset(string paramName, string cacheName, string cacheConfigID)
        {
            var localCacheManger = SessionCacheManager.GetCacheManager(cacheConfigID) as LocalCacheManager;
            // The node address comes from the manager's server status.
            ServerStatus status = localCacheManger.GetServerStatus(false);
            // The default refresh preference is always sent.
            RefreshPreference refreshMode = default(RefreshPreference);

            KeyValuePair<bool, string> response = new KeyValuePair<bool, string>(false, String.Empty);

            try
            {
                // A node that NodeManager cannot provide is reported as unreachable through the
                // catch below.
                CacheNode connection = NodeManager.Instance.CreateOrGet(status.NodeIP);
                if (connection == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(Events.SERVER_NOT_REACHABLE, new string[] { status.NodeIpAndName }));
                }

                // This blocks on the node call. A true key returns the whole pair.
                response = connection.InvokeRefresherDataset(cancellationToken, cacheName, paramName, refreshMode, securityModel).Result;
                if (response.Key)
                {
                    return new JsonResult(response);
                }

                if (!string.IsNullOrWhiteSpace(response.Value))
                {
                    return new JsonResult(response.Value);
                }
                return new JsonResult("Unable to communicate with NCache service.");

            }
            catch (Exception e)
            {
                _logger?.LogError("Error: " + e.ToString());
                // The inner exception's message is preferred, which unwraps the AggregateException
                // that Result throws.
                return new JsonResult("Error: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
            }
        }

        /// <summary>
        /// Adds a conflict resolver parameter to the session dictionary, which holds one set for
        /// the whole session rather than one per cache. An existing key or a missing session key
        /// gives false.
        /// </summary>
        public JsonResult OnPostAddConflictResolverParam(string paramName, string paramValue)
        {
            byte[] resolverParams;
            IDictionary<string, string> conflictResolverParams = new Dictionary<string, string>();
            if (HttpContext.Session.TryGetValue("ConflictResolverParams", out resolverParams))
            {
                conflictResolverParams = Helper.DeSerialize(resolverParams) as IDictionary<string, string>;
                // Adding a key that already exists returns false.
                if (!conflictResolverParams.ContainsKey(paramName))
                {
                    conflictResolverParams.Add(paramName, paramValue);

                    HttpContext.Session.Set("ConflictResolverParams", Helper.Serialize(conflictResolverParams));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Removes a conflict resolver parameter. A name that is not present gives false.
        /// </summary>
        public JsonResult OnPostRemoveConflictResolverParam(string paramName)
        {
            byte[] resolverParams;
            IDictionary<string, string> conflictResolverParams = new Dictionary<string, string>();
            if (HttpContext.Session.TryGetValue("ConflictResolverParams", out resolverParams))
            {
                conflictResolverParams = Helper.DeSerialize(resolverParams) as IDictionary<string, string>;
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
        /// Adds an address to the session recipient list, which both save paths turn into
        /// NotificationRecipient entries.
        /// </summary>
        public JsonResult OnPostAddRecipientEmail(string email)
        {
            byte[] recipients;
            IList<string> emailRecipients = new List<string>();
            if (HttpContext.Session.TryGetValue("EmailRecipients", out recipients))
            {
                emailRecipients = Helper.DeSerialize(recipients) as IList<string>;

                // Addresses are compared exactly, including case.
                if (!emailRecipients.Contains(email))
                {
                    emailRecipients.Add(email);

                    HttpContext.Session.Set("EmailRecipients", Helper.Serialize(emailRecipients));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Removes an exact match from the recipient list. It gives false when the address is
        /// absent or the session has no list.
        /// </summary>
        public JsonResult OnPostRemoveRecipientEmail(string email)
        {
            byte[] recipients;
            IList<string> emailRecipients = new List<string>();
            if (HttpContext.Session.TryGetValue("EmailRecipients", out recipients))
            {
                emailRecipients = Helper.DeSerialize(recipients) as IList<string>;

                if (emailRecipients.Contains(email))
                {
                    emailRecipients.Remove(email);

                    HttpContext.Session.Set("EmailRecipients", Helper.Serialize(emailRecipients));
                    return new JsonResult(true);
                }
            }
            return new JsonResult(false);
        }


        /// <summary>
        /// Returns domain users or groups for the security picker. It needs a security model from
        /// session or from stored manager settings, and with neither it replies with an empty list.
        /// </summary>
        public JsonResult OnGetAvailableDomainUsersOrGroups()
        {
            TreeHelper treeHelper = new TreeHelper();
            SecurityModel securityModel = this.GetSessionValue<SecurityModel>("GetSecurityModel");

            // A security model already in session is used first. Otherwise it is loaded from
            // stored manager settings and cached in session.
            if (securityModel != null)
                return new JsonResult(treeHelper.GetUserOrGroup(securityModel, false, true));

            securityModel = GetDataFromDb();
            if (securityModel != null)
            {
                // The loaded model is cached in session, so later calls and the full save find it
                // under "GetSecurityModel".
                HttpContext.Session.Set("GetSecurityModel", Helper.Serialize(securityModel));
                return new JsonResult(treeHelper.GetUserOrGroup(securityModel, false, true));
            }
            isNodeSecurityEnabled = false;

            return new JsonResult(new List<LdapUser>());
        }


        /// <summary>
        /// Reloads the manager's configuration and blocks until it finishes. OnGet also calls it
        /// after building the page and ignores the reply.
        /// </summary>
        public JsonResult OnPostRefreshCache(string configId)
        {
            try
            {
                (SessionCacheManager.GetCacheManager(configId) as LocalCacheManager).ReloadConfiguration(securityModel, cancellationToken).Wait();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Exception occurred while refreshing cache against configID {0}", configId);

                // Wait wraps failures in an AggregateException, so the innermost exception is
                // taken before the error is chosen.
                ex = Helper.GetInnerMostExceptionIfThere(ex);

                // A management failure is reported as the cache having been removed.
                if (ex is ManagementException)
                    ex = new CacheRemovedException(configId: configId);

                // The error and config id are passed to the base class to build the redirect data
                // for the client.
                return GetErrorRedirectData(ex, new object[] { null, configId, null });
            }

            return new JsonResult(new Result<string, string>("Success", string.Empty));
        }

        /// <summary>
        /// Starts the cache and blocks until the manager's task ends. It replies true on success or
        /// with a message on failure.
        /// </summary>
        public JsonResult OnPostStartCache(string configId)
        {
            try
            {
                Task task = (SessionCacheManager.GetCacheManager(configId) as LocalCacheManager).StartCacheAsync(securityModel, cancellationToken, false);
                task.Wait();

                // Wait throws on fault, so reaching here normally means the task completed
                // successfully.
                if (task.IsCompletedSuccessfully)
                    return new JsonResult(true);

            }
            catch (SecurityException secExcep)
            {
                // SecurityException is expected to carry the server IP in Data.
                string serverIp = secExcep.Data["ServerIP"].ToString();
                // The user name is quoted for the message, or left empty when there is no security
                // model.
                var userID = securityModel == null ? string.Empty : "'" + securityModel.UserName + "'";

                var msg = ErrorMessages.GetErrorMessage(Events.USER_MISSING_ROLE_OPERATION, new[] { userID, serverIp });

                _logger?.LogError(msg);
                return new JsonResult(msg);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.Message);
                return new JsonResult(ex.Message);
            }

            return new JsonResult(false);
        }

        /// <summary>
        /// Same pattern as OnPostStartCache, for stopping the cache.
        /// </summary>
        public JsonResult OnPostStopCache(string configId)
        {
            try
            {
                Task task = (SessionCacheManager.GetCacheManager(configId) as LocalCacheManager).StopCacheAsync(securityModel, cancellationToken, false, false);
                task.Wait();

                if (task.IsCompletedSuccessfully)
                    return new JsonResult(true);

            }
            catch (SecurityException secExcep)
            {
                string serverIp = secExcep.Data["ServerIP"].ToString();
                var userID = securityModel == null ? string.Empty : "'" + securityModel.UserName + "'";

                var msg = ErrorMessages.GetErrorMessage(Events.USER_MISSING_ROLE_OPERATION, new[] { userID, serverIp });

                _logger?.LogError(msg);
                return new JsonResult(msg);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.Message);
                return new JsonResult(ex.Message);
            }

            return new JsonResult(false);
        }

        /// <summary>
        /// Same pattern again, for restarting the cache.
        /// </summary>
        public JsonResult OnPostRestartCache(string configId)
        {
            try
            {
                Task task = (SessionCacheManager.GetCacheManager(configId) as LocalCacheManager).RestartCacheAsync(securityModel, cancellationToken, false);
                task.Wait();

                if (task.IsCompletedSuccessfully)
                    return new JsonResult(true);

            }
            catch (SecurityException secExcep)
            {
                string serverIp = secExcep.Data["ServerIP"].ToString();
                var userID = securityModel == null ? string.Empty : "'" + securityModel.UserName + "'";

                var msg = ErrorMessages.GetErrorMessage(Events.USER_MISSING_ROLE_OPERATION, new[] { userID, serverIp });

                _logger?.LogError(msg);
                return new JsonResult(msg);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.Message);
                return new JsonResult(ex.Message);
            }

            return new JsonResult(false);
        }



        #region "Helper Functions

        /// <summary>
        /// This returns default(T) when the key is absent. A stored value of another type throws
        /// InvalidCastException.
        /// </summary>
        private T GetSessionValue<T>(string key)
        {
            T obj = default(T);

            byte[] value;
            if (HttpContext.Session.TryGetValue(key, out value))
            {
                obj = (T)Helper.DeSerialize(value);
            }
            return obj;
        }

        /// <summary>
        /// Moves the session read-thru and write-thru working copies for cacheConfigId into the
        /// posted backing source and rebuilds write-behind from the page fields. It then decides
        /// whether to keep the block. backingsource is the server's current block, and it only
        /// supplies fallback write-behind settings and the removal test.
        /// </summary>
        private void ConfigureBackingSource(BackingSource backingsource, string cacheConfigId)
        {
            byte[] readThruProvider;
            // Stays true until either session list supplies providers. Together with a missing
            // server block, it removes the backing source at the end.
            bool clearBackingSource = true;
            IDictionary<string, IDictionary<string, Provider>> readThruProviders = new Dictionary<string, IDictionary<string, Provider>>();
            if (HttpContext.Session.TryGetValue("ReadThruProviders", out readThruProvider))
            {
                readThruProviders = Helper.DeSerialize(readThruProvider) as IDictionary<string, IDictionary<string, Provider>>;
                // This starts as an empty, non-null dictionary. When the session dictionary has no
                // entries at all, TryGetValue is never called, so the list stays non-null and
                // read-thru keeps its posted Enabled flag.
                IDictionary<string, Provider> readThruProvidersList = new Dictionary<string, Provider>();
                if (readThruProviders.Count > 0 && readThruProviders.TryGetValue(cacheConfigId, out readThruProvidersList))
                {
                    // Providers are copied in dictionary enumeration order.
                    Provider[] readThrus = new Provider[readThruProvidersList.Count];
                    int counter = 0;
                    foreach (KeyValuePair<string, Provider> readThroughProvider in readThruProvidersList)
                    {
                        // The default flag is set again from DefaultReadThruProvider on the way
                        // out. OnGet cleared it on the session clones, so the page's selection,
                        // not the stored flag, decides the default. Only the provider whose key
                        // matches exactly is marked.
                        if (readThroughProvider.Key == DefaultReadThruProvider)
                        {
                            readThroughProvider.Value.IsDefaultProvider = true;
                        }
                        readThrus[counter++] = readThroughProvider.Value;
                    }
                    if (CacheConfig.CacheSettings.BackingSource.Readthru.Providers == null)
                    {
                        CacheConfig.CacheSettings.BackingSource.Readthru.Providers = new Provider[readThrus.Length];
                    }
                    // The session list replaces any providers bound from the form.
                    CacheConfig.CacheSettings.BackingSource.Readthru.Providers = readThrus;
                    clearBackingSource = false;
                }

                // TryGetValue sets its out argument to null when the config id is missing. That
                // only happens when session data exists but holds no entry for this cache.
                // Read-thru is then switched off so it is not left enabled with no providers.
                if (readThruProvidersList == null)
                {
                    if (CacheConfig.CacheSettings.BackingSource.Readthru.Enabled)
                    {
                        CacheConfig.CacheSettings.BackingSource.Readthru.Enabled = false;
                    }
                }
            }

            byte[] writeThruProvider;
            IDictionary<string, IDictionary<string, Provider>> writeThruProviders = new Dictionary<string, IDictionary<string, Provider>>();
            if (HttpContext.Session.TryGetValue("WriteThruProviders", out writeThruProvider))
            {
                writeThruProviders = Helper.DeSerialize(writeThruProvider) as IDictionary<string, IDictionary<string, Provider>>;
                // As with read-thru, an empty session dictionary skips TryGetValue and leaves
                // write-thru's Enabled flag as posted.
                IDictionary<string, Provider> writeThruProvidersList = new Dictionary<string, Provider>();
                if (writeThruProviders.Count > 0 && writeThruProviders.TryGetValue(cacheConfigId, out writeThruProvidersList))
                {
                    Provider[] writeThrus = new Provider[writeThruProvidersList.Count];
                    int counter = 0;
                    foreach (KeyValuePair<string, Provider> writeThroughProvider in writeThruProvidersList)
                    {
                        if (writeThroughProvider.Key == DefaultWriteThruProvider)
                        {
                            writeThroughProvider.Value.IsDefaultProvider = true;
                        }
                        writeThrus[counter++] = writeThroughProvider.Value;
                    }
                    if (CacheConfig.CacheSettings.BackingSource.Writethru.Providers == null)
                    {
                        CacheConfig.CacheSettings.BackingSource.Writethru.Providers = new Provider[writeThrus.Length];
                    }
                    CacheConfig.CacheSettings.BackingSource.Writethru.Providers = writeThrus;
                    clearBackingSource = false;
                }

                // This is the same rule as for read-thru. No write-thru entry for this cache in
                // session data means write-thru is disabled.
                if (writeThruProvidersList == null)
                {
                    if (CacheConfig.CacheSettings.BackingSource.Writethru.Enabled)
                    {
                        CacheConfig.CacheSettings.BackingSource.Writethru.Enabled = false;
                    }
                }
            }

            // Write-behind is rebuilt whenever the posted write-thru flag is on, after the session
            // check above, which may have switched it off.
            if (CacheConfig.CacheSettings.BackingSource.Writethru.Enabled)
            {
                // WriteBehind is always rebuilt from the page fields rather than patched. Any
                // batch settings left over from a previous save are dropped when batching is off.
                CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind = new WriteBehind();

                if (EnableBatching)
                {
                    CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig = new BatchConfig();
                    CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.BatchInterval = BatchInterval;
                    CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.BatchConfig.OperationDelay = OperationDelay;
                    CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode = "batch";
                }
                else
                {
                    CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Mode = "non-batch";
                }
                CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Throttling = ThrottlingOperations;
                CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.RequeueLimit = FailedOpsQueueLimit;
                CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind.Eviction = FailedOpsEvictionRatio;
            }
            else if (backingsource != null && backingsource.Writethru.WriteBehind != null)
            {
                // With write-thru off, the server's write-behind block is carried over unchanged
                // in place of the bound one.
                CacheConfig.CacheSettings.BackingSource.Writethru.WriteBehind = backingsource.Writethru.WriteBehind;
            }


            // The whole backing source is removed only if the server config had none and neither
            // session list produced providers. An existing backing source is kept, even if it is
            // empty.
            if ((backingsource == null) && (clearBackingSource == true))
            {
                CacheConfig.CacheSettings.BackingSource = null;
            }
        }

        /// <summary>
        /// Copies the session custom dependency providers for cacheConfigId into the posted config.
        /// The same rules as for the backing source apply, including that an empty session
        /// dictionary leaves the posted Enabled flag alone.
        /// </summary>
        private void ConfigureCustomDependency(CustomDependencyProvider customDependency, string cacheConfigId)
        {
            byte[] cdProvider;
            IDictionary<string, IDictionary<string, Provider>> cdProviders = new Dictionary<string, IDictionary<string, Provider>>();
            if (HttpContext.Session.TryGetValue("CustomDependencyProviders", out cdProvider))
            {
                IDictionary<string, Provider> cdProvidersList = new Dictionary<string, Provider>();
                cdProviders = Helper.DeSerialize(cdProvider) as IDictionary<string, IDictionary<string, Provider>>;
                if (cdProviders.Count > 0 && cdProviders.TryGetValue(cacheConfigId, out cdProvidersList))
                {
                    Provider[] cdProviderList = new Provider[cdProvidersList.Count];
                    int counter = 0;
                    foreach (KeyValuePair<string, Provider> providerEntry in cdProvidersList)
                    {
                        cdProviderList[counter++] = providerEntry.Value;
                    }
                    if (CacheConfig.CacheSettings.CustomDependency.Providers == null)
                    {
                        CacheConfig.CacheSettings.CustomDependency.Providers = new Provider[cdProviderList.Length];
                    }
                    // The session list replaces any providers bound from the form.
                    CacheConfig.CacheSettings.CustomDependency.Providers = cdProviderList;
                }
                // A null list here means the session data had no entry for this cache id. The
                // custom dependency is then disabled so it is not left on without providers.
                if (cdProvidersList == null)
                {
                    if (CacheConfig.CacheSettings.CustomDependency.Enabled == true)
                    {
                        CacheConfig.CacheSettings.CustomDependency.Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Merges the posted query index classes and Lucene fields into CacheConfig. queryIndices
        /// is the server's current block, which is reused when a class tree was posted. The two
        /// Lucene steps then create a block if one is still missing.
        /// </summary>
        private void ConfigureLuceneAndQueryIndex(QueryIndex queryIndices)
        {
            // A posted class tree replaces the classes of the server's block. When the tree is
            // null or "[]", the bound value is kept instead.
            if (QueryIndexesTreeData != null && !QueryIndexesTreeData.Equals(EmptyArray))
            {
                // The cached DisplayType entry is read and then removed, so the next tree build
                // starts fresh.
                Helper.GetTypeInfo("DisplayType");
                Helper.RemoveTypeInfo("DisplayType");
                // The current indices are reused and only their classes are replaced.
                CacheConfig.CacheSettings.QueryIndices = queryIndices;
                if (CacheConfig.CacheSettings.QueryIndices == null)
                {
                    CacheConfig.CacheSettings.QueryIndices = new QueryIndex()
                    {
                        LuceneConfig = new LuceneIndex()
                    };
                }

                // The posted classes become the index classes.
                Class[] classes = JsonConvert.DeserializeObject<Class[]>(this.QueryIndexesTreeData);
                CacheConfig.CacheSettings.QueryIndices.Classes = classes.ToArray();
            }

            if (this.EnableLuceneIndex)
            {
                if (CacheConfig.CacheSettings.QueryIndices == null)
                {
                    CacheConfig.CacheSettings.QueryIndices = new QueryIndex()
                    {
                        LuceneConfig = new LuceneIndex()
                    };
                }
                // Lucene is only switched on here. Unchecking it is handled by the path block
                // below.
                CacheConfig.CacheSettings.QueryIndices.LuceneConfig.Enabled = this.EnableLuceneIndex;
            }

            // A path requires a Lucene block, so one is created if missing before the path and
            // flag are written.
            if (!string.IsNullOrEmpty(LuceneIndexPath))
            {
                if (CacheConfig.CacheSettings.QueryIndices == null)
                {
                    CacheConfig.CacheSettings.QueryIndices = new QueryIndex()
                    {
                        LuceneConfig = new LuceneIndex()
                    };
                }
                // A non-empty path writes the checkbox state, which can disable Lucene.
                CacheConfig.CacheSettings.QueryIndices.LuceneConfig.Enabled = this.EnableLuceneIndex;
                CacheConfig.CacheSettings.QueryIndices.LuceneConfig.IndexPath = LuceneIndexPath;
            }
        }

        /// <summary>
        /// Adds or edits an external module in the "CachingModules" session copy. Success replies
        /// with an empty dictionary, which serializes as {}, and failure replies with false. An add
        /// of an existing name or a missing session key fails.
        /// </summary>
        public JsonResult OnPostAddModule(string moduleName, Dictionary<string, string> parameters, bool editProvider)
        {
            Module retModule = new Module();
            int count = 0;
            retModule.ModuleName = moduleName;
            retModule.Parameters = new Parameter[parameters.Count];
            Dictionary<string, string> _errors = new Dictionary<string, string>();

            foreach (KeyValuePair<string, string> param in parameters)
            {
                Parameter retParam = new Parameter();
                retParam.Name = param.Key;
                retParam.ParamValue = param.Value;
                retModule.Parameters[count++] = retParam;
            }

            byte[] modules;
            IDictionary<string, ModuleInfo> externalModule = new Dictionary<string, ModuleInfo>();
            if (HttpContext.Session.TryGetValue("CachingModules", out modules))
            {
                externalModule = Helper.DeSerialize(modules) as IDictionary<string, ModuleInfo>;
                if (editProvider)
                {
                    Module previousProvider = null;
                    // The stored config is searched only when the session lacks the name, so
                    // editing a module already in session replaces it with one built from the
                    // posted parameters alone.
                    if (!externalModule.ContainsKey(moduleName))
                    {
                        Module[] providers = SessionCacheManager.GetCacheManager(CacheConfig.ConfigID).CacheSettings.CacheSettings.Modules.ExternalModules;
                        if (providers != null && providers.Length != 0)
                            previousProvider = providers.Where(providerInConfig => providerInConfig.ModuleName == moduleName).FirstOrDefault();
                    }
                    if (previousProvider != null)
                    {
                        previousProvider.Parameters = retModule.Parameters;
                        retModule = previousProvider;
                    }

                    // An edit stores the module even when no previous entry exists.
                    externalModule[moduleName] = ModuleInfo.FromModule(retModule);
                    HttpContext.Session.Set("CachingModules", Helper.Serialize(externalModule));
                    return new JsonResult(_errors);
                }
                else
                {
                    if (!externalModule.ContainsKey(moduleName))
                    {
                        externalModule.Add(moduleName, ModuleInfo.FromModule(retModule));
                        HttpContext.Session.Set("CachingModules", Helper.Serialize(externalModule));
                        return new JsonResult(_errors);
                    }
                }
            }
            return new JsonResult(false);
        }

        /// <summary>
        /// Returns the manager's configured modules as JSON, or the exception message on failure.
        /// </summary>
        public JsonResult OnPostGetConfiguredModules(string configId)
        {
            try
            {
                LocalCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
                var modules = cacheManager.GetAllConfiguredModules();

                return new JsonResult(modules);

            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Exception Occurred While Getting all Configured Modules");
                return new JsonResult(ex.Message);
            }
        }

        /// <summary>
        /// Removes a module from the session copy, replying true whenever the session key exists.
        /// </summary>
        public JsonResult OnPostRemoveModule(string moduleName)
        {
            byte[] modules;
            IDictionary<string, ModuleInfo> externalModule = new Dictionary<string, ModuleInfo>();
            if (HttpContext.Session.TryGetValue("CachingModules", out modules))
            {
                externalModule = Helper.DeSerialize(modules) as IDictionary<string, ModuleInfo>;
                // Removing a name that is not present still returns true.
                externalModule.Remove(moduleName);
                HttpContext.Session.Set("CachingModules", Helper.Serialize(externalModule));
                return new JsonResult(true);

            }

            return new JsonResult(false);
        }

        /// <summary>
        /// Builds CacheConfig's module list from the server's external modules and the session
        /// module entries. Each session module is rebuilt from form fields: its enable flag from
        /// its checkbox and its parameters from form fields named after each parameter key. It then
        /// replaces a stored module of the same name or is appended. Stored modules with no session
        /// entry are kept as they were.
        /// </summary>
        public void ConfigureModules(Modules modules, LocalCacheManager cacheManager)
        {
            List<Module> externalModules;

            if (modules != null)
            {
                externalModules = modules.ExternalModules.ToList();
            }
            else
            {
                externalModules = new List<Module>();
            }
            byte[] temp;
            if (HttpContext.Session.TryGetValue("CachingModules", out temp))
            {
                // Session modules are ModuleInfo entries written in OnGet. If none exist, the
                // bound Modules property is used.
                Modules = Helper.DeSerialize(temp) as IDictionary<string, ModuleInfo>;
            }
            // Modules is either the session copy or, when there is none, the value bound from the
            // form.
            foreach (var p in Modules)
            {
                bool isChecked = false;
                // A module is enabled only when its checkbox field posts exactly "true".
                if (!string.IsNullOrEmpty((String)Request.Form[p.Value.CheckboxId]) && Request.Form[p.Value.CheckboxId] == "true")
                {
                    isChecked = true;
                }

                // Distributed Lucene stores always enable every listed module.
                if (StoreTypeUtil.IsDistributedLucene(cacheManager.CacheSettings.Store))
                {
                    isChecked = true;
                }

                Module _externalModule = new Module();
                _externalModule.ModuleName = p.Key;
                List<Parameter> paramsList = new List<Parameter>();
                _externalModule.Enable = isChecked;

                // Each parameter's form value is looked up by its key, and the stored parameter's
                // Name is used for the saved entry.
                foreach (var item in p.Value.Parameters)
                {
                    Parameter _parameter = new Parameter();
                    // The Lucene index path is posted under the LuceneIndexPath field, so its key
                    // is mapped.
                    string itemKeyAfterConversion = ConvertTo(item.Key);
                    // Empty form values are left out of the parameters, not stored as blanks.
                    if (!string.IsNullOrEmpty((String)Request.Form[itemKeyAfterConversion]))
                    {
                        _parameter.Name = item.Value.Name;
                        _parameter.ParamValue = (String)Request.Form[itemKeyAfterConversion];
                        paramsList.Add(_parameter);
                    }
                }
                _externalModule.Parameters = paramsList.ToArray();

                // Matching ignores case. For example, a stored "Lucene" is replaced by a session
                // "lucene", and the session's spelling is kept.
                if (externalModules.Count > 0)
                {
                    // Existing modules are matched by name ignoring case and replaced wholesale.
                    int existingIndex = externalModules.FindIndex(module => module.ModuleName.Equals(_externalModule.ModuleName, StringComparison.InvariantCultureIgnoreCase));
                    if (existingIndex >= 0)
                    {
                        externalModules[existingIndex] = _externalModule;
                    }
                    else
                    {
                        externalModules.Add(_externalModule);
                    }
                }
                else
                {
                    externalModules.Add(_externalModule);
                }
            }

            // A new Modules object is assigned here, with only ExternalModules set.
            CacheConfig.CacheSettings.Modules = new Modules();
            CacheConfig.CacheSettings.Modules.ExternalModules = new Module[externalModules.Count];
            CacheConfig.CacheSettings.Modules.ExternalModules = externalModules.ToArray();

        }


        /// <summary>
        /// Returns the library and class names of the named module from the manager, or false when
        /// the manager has no configuration for it.
        /// </summary>
        public JsonResult OnPostGetModuleInfo(string configId, string moduleName)
        {
            try
            {
                LocalCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
                ExternalModuleConfiguration moduleToView = cacheManager.GetModuleConfiguration(moduleName);

                if (moduleToView != null)
                {
                    var result = new Dictionary<string, string>()
                {
                    {"libraryName", moduleToView.AssemblyName },
                    {"className", moduleToView.ClassName }
                };

                    return new JsonResult(result);
                }
                else
                    return new JsonResult(false);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Exception Occurred While Getting Module Information");
                return new JsonResult(ex.Message);
            }
        }

        /// <summary>
        /// Guards the size field for the developer edition. When the manager reports that edition
        /// and the posted size differs, the stored size is returned; for example, posted 2048
        /// against stored 1024 gives 1024. Otherwise the reply is true.
        /// </summary>
        public JsonResult OnPostCheckDevEdition(string configId, int cacheSize)
        {
            LocalCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            if (cacheManager.CheckDevEdition())
            {
                CacheServerConfig cacheConfig = cacheManager.CacheSettings;
                // In the developer edition the size cannot change, so the stored size is returned
                // to reset the field.
                if (cacheConfig.CacheSettings.Storage.Size != cacheSize)
                {
                    return new JsonResult(cacheConfig.CacheSettings.Storage.Size);
                }
            }
            return new JsonResult(true);
        }


        /// <summary>
        /// Builds a security helper from the security model's domain controllers, ports and search
        /// base, with the model's user name and password as the user info.
        /// </summary>
        private SecurityHelper VerifyConnection()
        {
            if (securityModel != null)
            {
                UserInfo info = new UserInfo
                {
                    UserId = securityModel.UserName,
                    Password = securityModel.Password,
                    UserDn = securityModel.SearchBase,
                };

                return SecurityHelper.GetSecurityHelper(securityModel.DomainController, securityModel.Port, securityModel.SecondaryDomainController, securityModel.SecondaryPort, info, securityModel.SearchBase, false, _logger);
            }
            // This returns null without a security model. Callers reach it only after checking
            // securityModel.
            return null;
        }

        /// <summary>
        /// Starts a stress test for executionTime on the cache and waits when the manager returns a
        /// task. Convert.ToInt32 gives 0 for a null string and throws for text such as "ten", which
        /// the general catch turns into a message.
        /// </summary>
        public ActionResult OnPostStartTestStress(string configID, string executionTime)
        {
            try
            {
                Task task = (SessionCacheManager.GetCacheManager(configID) as LocalCacheManager).StartStressTestAsync(Convert.ToInt32(executionTime), securityModel, cancellationToken, false);

                if (task != null)
                    task.Wait();
            }
            catch (SecurityException secExp)
            {
                string serverIp = secExp.Data["ServerIP"].ToString();
                var userID = securityModel == null ? string.Empty : "'" + securityModel.UserName + "'";

                var msg = ErrorMessages.GetErrorMessage(Events.USER_MISSING_ROLE_OPERATION, new[] { userID, serverIp });

                _logger?.LogError(msg);
                return new JsonResult(msg);

            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Exception occurred while start test stress cache against configID {0}", (object)configID);

                ex = Helper.GetInnerMostExceptionIfThere(ex);
                return new JsonResult(ex.Message);
            }

            return new JsonResult(true);
        }

        /// <summary>
        /// Asks the cache's node to test a persistence store connection with the posted parameters.
        /// It returns a ConnectionStatus: "TestStore" with a success text, or "FailedStore" with
        /// the error. A missing "ProviderType" or "StoreName" key throws KeyNotFoundException,
        /// which also becomes a failure status.
        /// </summary>
        public JsonResult OnPostTestConnection(Dictionary<string, string> parameters, string configId)
        {
            LocalCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            var serverStatus = cacheManager.GetServerStatus(false);
            string serverIp = string.Empty;
            PersistenceConnectionTest persistenceConnectionTest = null;
            ConnectionStatus connectionStatus = default(ConnectionStatus);
            // This ends up false only when the node returned a blank connection string.
            var testwithSQL = true;
            var providerType = default(PersistenceProviderType);
            try
            {
                providerType = PersistenceProviderTypeUtil.GetPersistenceProvider(parameters["ProviderType"]);
                // A count of one server is added because this is a single-server cache. Add throws
                // if the key was already posted.
                parameters.Add("CacheServerCount", "1");
                serverIp = serverStatus.NodeIpAndName;
                CacheNode connection = NodeManager.Instance.CreateOrGet(serverStatus.NodeIP);
                if (connection == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(Events.SERVER_NOT_REACHABLE, new string[] { serverStatus.NodeIpAndName }));
                }

                // A default status value is passed as it is to the node call.
                PersistenceProviderTestConnection status = default(PersistenceProviderTestConnection);

                persistenceConnectionTest = connection.TestPersisenceProviderConnection(cancellationToken, status, false,
                                            parameters["StoreName"], providerType, parameters).Result;

                // An empty connection string counts as failure.
                if (persistenceConnectionTest != null && string.IsNullOrWhiteSpace(persistenceConnectionTest.ConnectionString))
                {
                    testwithSQL = false;
                }

                // A null result and a blank connection string both fall to the failure branch.
                if (testwithSQL && persistenceConnectionTest != null && !string.IsNullOrWhiteSpace(persistenceConnectionTest.ConnectionString))
                {
                    connectionStatus = new ConnectionStatus
                    {
                        Status = "TestStore",
                        Message = "Connection with persistence store successfully tested from all server node(s).",
                    };
                }
                else
                {
                    throw new Exception("Failed to test connection with persistence store.");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("Failed to test connection with persistence store from server " + serverIp + ". Error: " + ex.ToString());

                var error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                connectionStatus = new ConnectionStatus
                {
                    Status = "FailedStore",
                    Message = "Failed to test connection with persistence store from server " + serverIp + ". Error: " + error,
                };
            }
            return new JsonResult(connectionStatus);
        }

        /// <summary>
        /// Asks the node to create the persistence store. On success, the returned connection
        /// string is encrypted, Base64 encoded and parked in Helper's cache with the provider type
        /// under the unique provider key. Any failure clears that entry and returns "FailedStore".
        /// </summary>
        public JsonResult OnPostCreatePersistenceStore(string configId, Dictionary<string, string> parameters)
        {
            LocalCacheManager cacheManager = SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            string serverIp = string.Empty;
            PersistenceConnectionTest persistenceConnectionTest = null;

            ConnectionStatus connectionStatus = default(ConnectionStatus);
            var serverStatus = cacheManager.GetServerStatus(false);
            try
            {
                var providerType = PersistenceProviderTypeUtil.GetPersistenceProvider(parameters["ProviderType"]);

                // The failure text here uses the bare node IP, while the test handler uses the IP
                // and name.
                serverIp = serverStatus.NodeIP;

                CacheNode connection = NodeManager.Instance.CreateOrGet(serverStatus.NodeIP);

                if (connection == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(Events.SERVER_NOT_REACHABLE, new string[] { serverIp }));
                }

                persistenceConnectionTest = connection.CreatePersisenceProvider(cancellationToken, false, parameters["StoreName"], providerType, parameters).Result;

                if (persistenceConnectionTest != null && !string.IsNullOrWhiteSpace(persistenceConnectionTest.ConnectionString))
                {

                    PersistanceProviderSettings providerSettings = new PersistanceProviderSettings();
                    // The connection string is stored encrypted and Base64 encoded.
                    // SetProviderSettingsInConfig picks it up on save.
                    providerSettings.ConnectionString = Convert.ToBase64String(EncryptionUtil.Encrypt(persistenceConnectionTest.ConnectionString));
                    providerSettings.ProviderType = PersistenceProviderTypeUtil.GetPersistenceProvider(providerType);

                    Helper.AddCacheObject(Helper.GetUniqueProviderName(ProviderSettingsKey), providerSettings);

                    connectionStatus = new ConnectionStatus
                    {
                        Status = "CreateStore",
                        Message = "Persistence store successfully connected.",
                    };
                }
                else
                {
                    // The stored settings are cleared on failure so that a stale success is not
                    // applied.
                    Helper.AddCacheObject(Helper.GetUniqueProviderName(ProviderSettingsKey), null);
                    throw new Exception("Failed to connect persistence store.");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("Failed to test connection with persistence store from server " + serverIp + ". Error: " + ex.ToString());
                var error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                connectionStatus = new ConnectionStatus
                {
                    Status = "FailedStore",
                    Message = "Failed to test connection with persistence store from server " + serverIp + ". Error: " + error,
                };
                Helper.AddCacheObject(Helper.GetUniqueProviderName(ProviderSettingsKey), null);
            }
            return new JsonResult(connectionStatus);
        }

        /// <summary>
        /// Replies true only when the cache's node reports Windows Server. An unreachable node or
        /// any error gives false.
        /// </summary>
        public JsonResult OnPostCheckServersOSPlatform(string configId)
        {
            bool isSupported = false;
            LocalCacheManager localCacheManager = SessionCacheManager.GetCacheManager(configId) as LocalCacheManager;
            var serverStatus = localCacheManager.GetServerStatus(false);

            try
            {
                CacheNode connection = NodeManager.Instance.CreateOrGet(serverStatus.NodeIP);

                if (connection == null)
                {
                    throw new Exception(ErrorMessages.GetErrorMessage(Events.SERVER_NOT_REACHABLE, new string[] { serverStatus.NodeIP }));
                }

                OSInfo serverOs = connection.GetHostInfo();

                // Only Windows Server counts as supported. Any error also yields false.
                if (serverOs == OSInfo.WindowsServer)
                {
                    isSupported = true;
                }
                else
                {
                    isSupported = false;
                }
            }
            catch
            {
                isSupported = false;
            }

            return new JsonResult(isSupported);
        }

        #region Provider Stuff
        /// <summary>
        /// Creates ProviderParameters with nine empty entries, replacing any bound dictionary.
        /// </summary>
        public void InitializeProviderObjects()
        {
            ProviderParameters = new Dictionary<string, string>();
            // These keys must exist because the view binds to each one.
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

        /// <summary>
        /// Fills the provider fields from the stored persistence settings. The connection string is
        /// Base64 decoded, decrypted and split by position, and a masked copy is kept for display.
        /// </summary>
        private void GetProviderSettingsFromConfig()
        {
            InitializeProviderObjects();
            DataPersistence = CacheConfig.CacheSettings.DataPersistence;

            // The stored string is decrypted and split on ';' into path, user and password by
            // position. For example, "p;u;x" gives Path="p", UserName="u", Password="x".
            string connectionString = EncryptionUtil.Decrypt(Convert.FromBase64String(DataPersistence.PersistanceProviderSetting.ConnectionString));
            // Fewer parts leave the later fields empty. For example, "p;u" gives Password "" and a
            // shown string of "p;u".
            string[] splitString = connectionString.Split(';');

            ProviderParameters["Path"] = splitString.Length >= 1 ? splitString[0] : string.Empty;
            ProviderParameters["UserName"] = splitString.Length >= 2 ? splitString[1] : string.Empty;
            ProviderParameters["Password"] = splitString.Length >= 3 ? splitString[2] : string.Empty;
            ProviderConnectionString = connectionString;

            // Replace masks every match of the password text, including inside the path or user
            // name. For example, "ab;u;ab" becomes "**;u;**".
            if (!string.IsNullOrWhiteSpace(ProviderParameters["Password"]))
            {
                var password = ProviderParameters["Password"];
                var maskedString = string.Empty;
                foreach (var character in password)
                {
                    maskedString += "*";
                }
                // Every occurrence of the password in the shown string is replaced by one '*' per
                // character. For example, "p;u;abc" becomes "p;u;***".
                ProviderConnectionString = ProviderConnectionString.Replace(password, maskedString);
            }
        }

        /// <summary>
        /// Sets the provider setting and store name on DataPersistence and places it on
        /// CacheConfig. config is the manager's current config and must have a DataPersistence
        /// block, and the posted DataPersistence must be bound.
        /// </summary>
        private void SetProviderSettingsInConfig(CacheServerConfig config)
        {
            PersistanceProviderSettings providerSettings = Helper.GetCacheObject<PersistanceProviderSettings>(Helper.GetUniqueProviderName(ProviderSettingsKey));

            // Settings from a successful create are used once and then cleared. Otherwise the
            // current server settings are kept.
            if (providerSettings != null)
            {
                DataPersistence.PersistanceProviderSetting = providerSettings;
                // Clearing the cache entry means that a later save without a new create falls back
                // to the server's settings.
                Helper.AddCacheObject(Helper.GetUniqueProviderName(ProviderSettingsKey), null);
            }
            else
            {
                DataPersistence.PersistanceProviderSetting = config.CacheSettings.DataPersistence.PersistanceProviderSetting;
            }

            // The store name always comes from the server, so a post cannot rename the store.
            DataPersistence.StoreName = config.CacheSettings.DataPersistence.StoreName;
            CacheConfig.CacheSettings.DataPersistence = DataPersistence;
        }

        #endregion

        /// <summary>
        /// Maps the module parameter key "fulltextsearchindexindexpath" to the LuceneIndexPath form
        /// field, and returns any other key unchanged as the form field name. The match is exact
        /// and case-sensitive.
        /// </summary>
        string ConvertTo(string key)
        {
            if (key.Equals("fulltextsearchindexindexpath"))
            {
                return "LuceneIndexPath";
            }
            return key;
        }

        /// <summary>
        /// Rebuilds the security model from stored manager settings, or returns null when no
        /// password is stored.
        /// </summary>
        private SecurityModel GetDataFromDb()
        {
            SecurityModel securityModel;

            // A model is built only when a password is stored. The password is Base64 decoded and
            // then decrypted with the older scheme.
            if (DataContext.GetManagerSettings("SecurityModelPassword") != null)
            {
                securityModel = new SecurityModel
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
            {
                securityModel = null;
            }
            return securityModel;
        }
        #endregion
    }
}
