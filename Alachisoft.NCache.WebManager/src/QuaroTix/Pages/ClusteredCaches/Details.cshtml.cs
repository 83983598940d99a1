/*
 * Holds the state of a Razor page that shows and edits one clustered cache: form-bound properties
 * with starting defaults, helper objects built once per page instance, and read-only properties
 * worked out from the loaded configuration. The constructor stores the logger and hosting
 * environment and creates the tree and provider helpers used by the rest of the partial class.
 * Most store-type properties read CacheConfig.Store directly, so CacheConfig must be assigned
 * before the view reads them. GetStoreDisplayName instead returns an empty string when CacheConfig
 * is null.
 */
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.State.Model;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.WebManager;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace QuaroTix.Pages.ClusteredCaches
{
    public partial class DetailsModel : Alachisoft.NCache.WebManager.Pages.AbstractPageModel
    {
        private CancellationToken cancellationToken;
        private ILogger _logger;
        private readonly TreeHelper _treeHelper;
        private readonly GenericProvderHandler _genericProviderHelper;
        private readonly PortableProvderHandler _portableProviderHelper;
        /// <summary>
        /// Text of an empty JSON array, used as the starting value of QueryIndices and
        /// DistributionDatasets so they hold a valid array before any data is loaded.
        /// </summary>
        private const string EmptyArray = "[]";
        public const string TempManagerFolder = "webmanager";
        private const string ProviderSettingsKey = "Settings";
        /// <summary>
        /// The operating system is checked again on every read rather than cached.
        /// </summary>
        public bool IsWindows
        {
            get
            {
                return RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
            }
        }
        /// <summary>
        /// Taken from the shared NodeManager.Instance when the page model is created, so every page
        /// instance uses the same manager.
        /// </summary>
        private NodeManager nodeManager = NodeManager.Instance;

        [BindProperty]
        public bool ClientPerfCountersEnabled { get; set; } = true;
        [BindProperty]
        public string OperationDelay { get; set; } = "0";
        [BindProperty]
        public string BatchInterval { get; set; } = "5000";
        [BindProperty]
        public string ThrottlingOperations { get; set; } = "500";
        [BindProperty]
        public string FailedOpsQueueLimit { get; set; } = "5000";
        [BindProperty]
        public string FailedOpsEvictionRatio { get; set; } = "5";
        /// <summary>
        /// The longer absolute and sliding defaults start at double the normal ones, 10 against 5.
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
        [BindProperty]
        public int EvictionRatio { get; set; } = 5;
        [BindProperty]
        public int SmtpPort { get; set; } = 25;
        [BindProperty]
        public int SmtpPortCC { get; set; } = 25;
        [BindProperty]
        public string QueryIndices { get; set; } = EmptyArray;
        [BindProperty]
        public string DistributionDatasets { get; set; } = EmptyArray;

        /// <summary>
        /// With no setter, a posted value cannot replace this, so it keeps what PlaygroundState
        /// held when the page model was built.
        /// </summary>
        [BindProperty]
        public string CacheID { get; } = PlaygroundState.CacheID;

        [BindProperty]
        public bool IsPlaygroundEnv { get; } = PlaygroundState.PlaygroundEnvironment;
        /// <summary>
        /// Fixed when the page model is built: ".jar" when Helper reports a Java installation,
        /// otherwise ".dll".
        /// </summary>
        [BindProperty]
        public string FileExtention { get; } = Helper.IsJavaInstallation ? ".jar" : ".dll";

        /// <summary>
        /// Starts empty rather than null, so the form field renders blank until a request binds a
        /// value.
        /// </summary>
        [BindProperty]
        public string EMailNotificationPassword { get; set; } = string.Empty;

        /// <summary>
        /// Each request gets its own TreeHelper and provider handlers, so no helper state is shared
        /// between page instances.
        /// </summary>
        public DetailsModel(ILogger<DetailsModel> logger, IDependencyInverter inverter, Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment) : base(inverter)
        {
            _logger = logger;
            _treeHelper = new TreeHelper();
            _genericProviderHelper = new GenericProvderHandler();
            _portableProviderHelper = new PortableProvderHandler();
            _hostingEnvironment = hostingEnvironment;
        }
        public string Name { get; private set; }
        public string Topology { get; private set; }

        [BindProperty]
        public bool isNodeSecurityEnabled { get; set; }
        [BindProperty]
        public CacheServerConfig CacheConfig { get; set; }
        [BindProperty]
        public CacheServerConfig ClientCacheConfig { get; set; }
        [BindProperty]
        public int DataReloadThreshold { get; set; }
        [BindProperty]
        public bool DetailedLogging { get; set; }
        [BindProperty]
        public bool ClientLoggingEnabled { get; set; }
        [BindProperty]
        public bool DetailedClientLogging { get; set; }
        [BindProperty]
        public bool DetailedLoggingClientCache { get; set; }
        [BindProperty]
        public bool UseCustomSQLNotificationMode { get; set; }

        [BindProperty]
        public bool UseCustomSQLNotificationModeClientCache { get; set; }

        [BindProperty]
        public ArrayList ServerInfos { get; set; }
        [BindProperty]
        public bool ApplyClientCacheConfiguration { get; set; }
        /// <summary>
        /// The setter ignores any posted value. The getter returns ClientCacheConfig.ConfigID, or
        /// "" when no client cache configuration is loaded.
        /// </summary>
        [BindProperty]
        public string ClientCacheConfigId { get { if (ClientCacheConfig != null) return ClientCacheConfig.ConfigID; else return ""; } set { } }
        [BindProperty]
        public bool IsCacheRunning { get; set; }

        [BindProperty]
        public Dictionary<string, ClientStatus> ClientNodeNames { get; set; }

        [BindProperty]
        public string QueryIndexesTreeData { get; set; }

        [BindProperty]
        public string ViewCompactSerlization { get; set; }

        [BindProperty]
        public string PortableTypesTreeData { get; set; }

        [BindProperty]
        public int NoOfRetries { get; set; }

        [BindProperty]
        public int RetryInterval { get; set; }

        [BindProperty]
        public bool EnableBatching { get; set; }

        [BindProperty]
        public bool EnableLuceneIndex { get; set; }

        [BindProperty]
        public string ExistingLuceneIndexPath { get; set; }

        [BindProperty]
        public string NewLuceneIndexPath { get; set; }

        [BindProperty]
        public string EncryptionField { get; set; }

        [BindProperty]
        public string DefaultReadThruProvider { get; set; }

        [BindProperty]
        public string DefaultWriteThruProvider { get; set; }

        [BindProperty]
        public string IsolationCC { get; set; }

        [BindProperty]
        public bool IsHotApply { get; set; }

        [BindProperty]
        public int MaxTypeHandler { get; set; }

        [BindProperty]
        public int MaxSharedTypeHandler { get; set; }

        [BindProperty]
        public string CompactSerliazation { get; set; }

        [BindProperty]
        public string ActiveTab { get; set; }

        [BindProperty]
        public string SecurityInfo { get; set; }

        [BindProperty]
        public string Redirected { get; set; }

        [BindProperty]
        public string ViewSecurityInfo { get; set; }

        [BindProperty]
        public string ViewDistributionDatasets { get; set; }

        [BindProperty]
        public string OSPlatform { get; set; }

        [BindProperty]
        public IDictionary<string, ModuleInfo> Modules { get; set; }

        /// <summary>
        /// Only this store-derived property guards against a null CacheConfig.
        /// </summary>
        [BindProperty]
        public string GetStoreDisplayName
        {
            get
            {
                if (CacheConfig != null)
                {
                    // Passes false to the store's display-name method.
                    return CacheConfig.Store.GetStoreDisplayName(false);
                }
                return string.Empty;
            }
        }

        [BindProperty]
        public bool IsDistributedLucene
        {
            get
            {
                // Dereferences CacheConfig.Store with no null check, so reading this before
                // CacheConfig is set throws a NullReferenceException. The same holds for the other
                // StoreTypeUtil-based properties.
                return StoreTypeUtil.IsDistributedLucene(CacheConfig.Store);
            }
        }

        [BindProperty]
        public bool IsDistributedCacheWithPeristence
        {
            get
            {
                return StoreTypeUtil.IsDistributedCacheWithPersistence(CacheConfig.Store);
            }
        }
        [BindProperty]
        public string IsDistributedCacheWithPeristenceForJS
        {
            get
            {
                // Gives the same test as IsDistributedCacheWithPeristence as the lowercase
                // literals "true" or "false", which can be written straight into script.
                if(!(StoreTypeUtil.IsDistributedCacheWithPersistence(CacheConfig.Store)))
                {
                    return "false";
                }
                return "true";
            }
        }

        [BindProperty]
        public bool IsDistrubutedCacheStore
        {
            get
            {
                return StoreTypeUtil.IsDistributedCacheStore(CacheConfig.Store);
            }
        }

        [BindProperty]
        public string GetPersistenceProviderName
        {
            get
            {
                // The null-conditional chain passes a null provider type when DataPersistence or
                // its provider setting is missing, instead of throwing.
                return PersistenceProviderTypeUtil.GetPersistenceProviderDisplayName(DataPersistence?.PersistanceProviderSetting?.ProviderType);
            }
        }

        [BindProperty]
        public CacheDataPersistence DataPersistence { get; set; }

        [BindProperty]
        public IDictionary<string, string> ProviderParameters { get; set; }

        [BindProperty]
        public string ProviderConnectionString { get; set; }

        private readonly Microsoft.AspNetCore.Hosting.IHostingEnvironment _hostingEnvironment;
        /// <summary>
        /// Constant naming the full-data client cache mode.
        /// </summary>
        private const string fullDataClientCache = "full-data";

        /// <summary>
        /// Uses the dictionary indexer, so an ip that is not a key throws KeyNotFoundException.
        /// ClientNodeNames must also be populated first.
        /// </summary>
        public string GetClientNodeAvailabilityStatus(string ip)
        {
            return ClientNodeNames[ip].NodeStatus;
        }

        [BindProperty]
        public string ListOfRefDataset { get; set; }

        [BindProperty]
        public bool IsSqlQueryAllowedOnClientCache { get; set; }

        [BindProperty]
        public bool DisableL2FallbackOnMiss { get; set; }

    }
}
