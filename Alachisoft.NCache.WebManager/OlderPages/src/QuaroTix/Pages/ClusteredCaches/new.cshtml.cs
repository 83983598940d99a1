/*
 * A Razor Pages form model that turns posted clustered-cache settings into an NCache
 * configuration. The constructor sets every form default, and GET shows those defaults after
 * deleting the "currentCache-cookie". On POST, OnPostAsync checks model state and reads an
 * optional uploaded XML file. It rejects deprecated or unsupported topology and serialization
 * choices by writing messages to the "cluster-error-cookie". It then builds and saves a
 * CacheConfigManager (aliased NCache) and copies the form values into a NewConfiguration. Every
 * branch returns Page(), and any exception is logged and reported through the same cookie.
 */
using Alachisoft.NCache.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuaroTix.Middleware;
using static Alachisoft.NCache.Management.CacheConfigManager;
using Serilog.Core;
using System.Web;
using System.Xml;
using System.Xml.Schema;
using NCache = Alachisoft.NCache.Management.CacheConfigManager;

namespace QuaroTix.Pages.ClusteredCaches
{

    /// <summary>
    /// Holds one bound property per form field; the constructor assigns the defaults, so
    /// initializers on the properties are overwritten by the constructor values.
    /// </summary>
    public class NewModel : PageModel
    {
        /// <summary>
        /// Compared against TopologyTypeEnum constants; PartitionedOfReplica is turned away in
        /// OnPostAsync and the value is otherwise copied to NewConfiguration._topologyType.
        /// </summary>
        [BindProperty]
        public string TopologyType { get; set; }

        /// <summary>
        /// Name must start and end with a letter or digit with underscores or dashes only inside,
        /// and be 2 to 31 characters: "ab" and "a_b" pass, "a" fails the length check, "_ab" fails
        /// the pattern. The same value names the performance counters and the new configuration.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "A cache name is required.")]
        [RegularExpression("^[a-z0-9A-Z]([a-z0-9A-Z_-]*[a-z0-9A-Z])?$", ErrorMessage = "Invalid character(s) in cache name. A valid name can only contain letters, numbers, underscores and dashes. The first and last character of the name cannot contain an underscore or dash, nor can they be blank.")]
        [StringLength(31, MinimumLength = 2, ErrorMessage = "Cache name has to be between 2 and 31 characters.")]
        public string ClusteredCacheName { get; set; } = string.Empty;

        [BindProperty]
        [Required]
        public bool CreateAnother { get; set; }

        /// <summary>
        /// Text flag; only the value "1" makes OnPostAsync create the CacheConfigManager, and the
        /// constructor defaults it to "1".
        /// </summary>
        [BindProperty]
        [Required]
        public string StartManually { get; set; }

        /// <summary>
        /// Compared against SerializationType constants; Binary and CompactFramework are rejected
        /// with a cookie message, while the constructor default is Both.
        /// </summary>
        [BindProperty]
        [Required]
        public string Serialization { get; set; }

        [BindProperty]
        [Required]
        public int TimeoutInterval { get; set; }

        /// <summary>
        /// Range is 1 to UInt16.MaxValue, so 0 and 65536 are rejected by model validation; the
        /// constructor sets 7804.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "A port is required.")]
        [Range(1, UInt16.MaxValue, ErrorMessage = "Port must be a number between 1 and 65535.")]
        [Display(Name = "Cluster Port")]
        public int ClusterPort { get; set; }

        /// <summary>
        /// Allowed from 1 to 50 ports; the constructor default is 1.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "A port range is required.")]
        [Range(1, 50, ErrorMessage = "Port range must be between 1 and 50")]
        [Display(Name = "Port Range")]
        public int PortRange { get; set; } = 1;

        /// <summary>
        /// Must begin with a letter followed by letters, digits or underscores, so "Type_1" passes
        /// and "1Type" fails; copied to NewConfiguration.CompactSerialization.
        /// </summary>
        [BindProperty]
        [Required]
        [RegularExpression("^[a-zA-Z][a-zA-Z0-9_]*$", ErrorMessage = "Invalid Name!")]
        public string CompactSerialization { get; set; } = string.Empty;


        [BindProperty]
        [Required]
        public bool EnablePipeline { get; set; } = false;

        /// <summary>
        /// The range check is unconditional, so a value outside 50 to 5000 fails validation even
        /// when EnablePipeline is false; copied to _pipelineInterval.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Replication interval is required when pipelining is enabled.")]
        [Range(50, 5000, ErrorMessage = "Invalide range for interval.")]
        public int ReplicationInterval { get; set; } = 250;

        [BindProperty]
        public bool EnableEncryption { get; set; } = false;

        [BindProperty]
        public string Algorithm { get; set; } 

        [BindProperty]
        public string EncryptionProvider { get; set; }

        /// <summary>
        /// Copied into both _encryptionKey and EncryptionKey on the new configuration.
        /// </summary>
        [BindProperty]
        public string EncyptionKey { get; set; }


        [BindProperty]
        [Required]
        public bool EnableCompression { get; set; } = false;

        /// <summary>
        /// Copied to _compressionThresholdSize whether or not EnableCompression is set.
        /// </summary>
        [BindProperty]
        [Required]
        public int CompressionThresholdSize { get; set; } = 100;

        [BindProperty]
        [Required]
        public bool EnableEvictionPolicy { get; set; } = false;

        /// <summary>
        /// Chooses the default eviction policy and decides whether DefaultPriority is parsed or
        /// replaced by EvictionPriority.Default.
        /// </summary>
        [BindProperty]
        public string EvictionPolicy { get; set; } 

        /// <summary>
        /// For LFU or LRU this must be a member name of EvictionPriority, since Enum.Parse throws
        /// on anything else and the catch block then reports a generic error.
        /// </summary>
        [BindProperty]
        public string DefaultPriority { get; set; }


        /// <summary>
        /// Validated at 5 to 100 but only copied to the configuration when the notification
        /// processor is enabled; otherwise 0 is written.
        /// </summary>
        [BindProperty]
        [Range(5, 100, ErrorMessage = "Eviction percentage can be in range of 5 to 100.")]
        public int EvictionPercentage { get; set; } = 5;

        /// <summary>
        /// Accepted from 5 to 43200; written to CleanupInterval only with the notification
        /// processor enabled.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "A cleanup interval is required.")]
        [Range(5, 43200, ErrorMessage = "Invalid range for cleanup interval.")]
        public int CleanupInterval { get; set; } = 15;

        /// <summary>
        /// Accepted from 1 to 300 and copied to CachingStartup under the same condition as
        /// CleanupInterval.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Cache module startup interval is required.")]
        [Range(1, 300, ErrorMessage = "Invalid range for cache module startup interval.")]
        public int CacheModuleStartup { get; set; } = 60;

        [BindProperty]
        [Required]
        public bool EnableAutoStart { get; set; } = false;

        /// <summary>
        /// When true, IndexDirectory is copied to NewConfiguration.IndexDir; when false the
        /// directory text is ignored.
        /// </summary>
        [BindProperty]
        public bool IsIndexOnDisk { get; set; } = false;

        /// <summary>
        /// The constructor default "not-on-disk" pairs with IsIndexOnDisk being false.
        /// </summary>
        [BindProperty]
        public string IndexDirectoryType { get; set; } = string.Empty;

        [BindProperty]
        public string IndexDirectory { get; set; }

        //Database
        //Database - General
        [BindProperty]
        public bool EnableDatabaseStorage { get; set; } = false;

        [BindProperty]
        public string DatastorageFormat { get; set; }

        [BindProperty]
        public bool EnableRollback { get; set; } = false;

        [BindProperty]
        public string ProviderInstance { get; set; }


        /// <summary>
        /// Optional XML upload; OnPostAsync accepts it only when the reported content type is
        /// exactly "text/xml".
        /// </summary>
        [BindProperty]
        [DataType(DataType.Upload)]
        public IFormFile CacheConfiguration { get; set; }

        [BindProperty]
        public string StoreName { get; set; }

        //Database - Write Through
        [BindProperty]
        public bool EnableWriteThrough { get; set; } = false;

        /// <summary>
        /// Works together with ConcurrencyModel when write-through is on; see the write-through
        /// branch for which combination enables optimistic concurrency.
        /// </summary>
        [BindProperty]
        public ConcurrencyOptionType ConcurrencyOptions { get; set; }

        [BindProperty]
        public ConcurrencyModelType ConcurrencyModel { get; set; }

        //Database - Write Behind
        [BindProperty]
        public bool EnableWriteBehind { get; set; } = false;


        /// <summary>
        /// Must be at least 1; copied to _asyncWorkers only when write-behind is enabled, otherwise
        /// 2 is written.
        /// </summary>
        [BindProperty]
        [Range(1, int.MaxValue, ErrorMessage = "Invalid number of workers.")]
        public int AsyncWorkers { get; set; } = 2;

        [BindProperty]
        public int BatchInterval { get; set; } = 0;

        [BindProperty]
        public int Retries { get; set; }

        [BindProperty]
        public int RetryInterval { get; set; }

        //Database - Read Through
        [BindProperty]
        public bool EnableReadThrough { get; set; } = false;

        /// <summary>
        /// Copied to both SelectedLoaderId and BulkLoadId whenever database storage is enabled,
        /// independent of EnableReadThrough.
        /// </summary>
        [BindProperty]
        public int LoaderId { get; set; }
        
        [BindProperty]
        public string AssemblyName { get; set; }

        [BindProperty]
        public string ClassName { get; set; }

        /// <summary>
        /// Parameters 1 to 4 map to LoaderParam1 to LoaderParam4, while parameters 3, 4 and 5 are
        /// also joined into LoaderArgs.
        /// </summary>
        [BindProperty]
        public string Parameter1 { get; set; }

        [BindProperty]
        public string Parameter2 { get; set; }
        
        [BindProperty]
        public string Parameter3 { get; set; }
        
        [BindProperty]
        public string Parameter4 { get; set; }
        
        [BindProperty]
        public string Parameter5 { get; set; }

        [BindProperty]
        public bool EnableBulkLoad { get; set; }

        [BindProperty]
        public string Query { get; set; }
        
        

        [BindProperty]
        public Providers.DataSourceProvider DatasourceProvider { get; set; }
        
        [BindProperty]
        public Providers.DataSourceProviderDetail DatasourceProviderDetail { get; set; }

        [BindProperty]
        public Providers.ClientProviderDetail ClientProviderDetail { get; set; }

        [BindProperty]
        public List<Providers.DataSourceProvider> DataSourceProviders { get; set; }

        [BindProperty]
        public List<Providers.ClientProviders> ClientProviders { get; set; }

        [BindProperty]
        public string UnkownClientProviderName { get; set; }

        [BindProperty]
        public string UnkownDatasourceProviderName { get; set; }

        //Database - Operation Mode
        [BindProperty]
        public bool EnableFetchOnly { get; set; } = false;
        

        //CacheNotification
        
        [BindProperty]
        public bool EnableNotificationProcessor { get; set; } = false;

        /// <summary>
        /// Required is checked only while the notification processor is enabled; OnPostAsync drops
        /// the check when it is off.
        /// </summary>
        [BindProperty]
        [Required]
        public string AssemblyPath { get; set; }

        /// <summary>
        /// The same applies to the class name.
        /// </summary>
        [BindProperty]
        [Required]
        public string AssemblyClass { get; set; }

        /// <summary>
        /// Copied to the configuration in both branches of the notification-processor choice.
        /// </summary>
        [BindProperty]
        public ProcessingStragies ProcessingStrategy { get; set; }

        [BindProperty]
        public PreAttachmentOptions PreAttachmentOptions { get; set; }

        /// <summary>
        /// Used when the notification processor is enabled; when it is disabled the configuration
        /// receives 10 instead.
        /// </summary>
        [BindProperty]
        [Required]
        public int BulkOperationInterval { get; set; } = 5;

        /// <summary>
        /// Copied to MaxBulkOperationItems when the processor is enabled; when it is disabled the
        /// configuration receives 500.
        /// </summary>
        [BindProperty]
        [Required]
        public int MaxQueueSize { get; set; }

        [BindProperty]
        public EviactionPolicyType PreAttachmentEvictionPolicy { get; set; }

        /// <summary>
        /// Defaults to 100000 and is copied to the configuration whether or not the processor is
        /// enabled, as is ItemTimeout.
        /// </summary>
        [BindProperty]
        public int NotificationKeyCount { get; set; }

        [BindProperty]
        public int ItemTimeout { get; set; }

        [BindProperty]
        public bool SecondaryCache { get; set; }

        [BindProperty]
        public bool EnableNetStorage { get; set; }

        [BindProperty]
        public enumNetworkContention NetworkContention { get; set; }

        [BindProperty]
        public int TCPPort { get; set; }

        [BindProperty]
        public int TCPPort2 { get; set; }

        [BindProperty]
        public enumRoleOfNetStorage NetStorageMode { get; set; }

        [BindProperty]
        public enumDataFlowMode DataFlowMode { get; set; }

        /// <summary>
        /// Used only in the catch block of OnPostAsync to log the exception.
        /// </summary>
        private readonly ILogger<NewModel> _logger;

        /// <summary>
        /// Built from the current HttpContext in each handler that needs it; on a successful POST
        /// it is not assigned.
        /// </summary>
        public Middleware.CookieManager CookieManager { get; private set; }

        /// <summary>
        /// Runs before model binding, so on POST the bound values replace these defaults;
        /// [BindProperty] without SupportsGet does not bind on GET, so the form is rendered with
        /// exactly these values.
        /// </summary>
        public NewModel(ILogger<NewModel> logger)
        {
            _logger = logger;
            TopologyType = TopologyTypeEnum.PartitionedReplica;
            ClusteredCacheName = "";
            CreateAnother = false;
            StartManually = "1";
            Serialization = SerializationType.Both;
            TimeoutInterval = 60;
            ClusterPort = 7804;
            PortRange = 1;
            CompactSerialization = "";
            EnablePipeline = false;
            ReplicationInterval = 250;
            EnableEncryption = false;
            Algorithm = EncryptionTypes.AES_128;
            EncryptionProvider = "";
            EncyptionKey = "";
            EnableCompression = false;
            CompressionThresholdSize = 100;
            EnableEvictionPolicy = false;
            EvictionPolicy = EvictionTypes.LFU;
            DefaultPriority = EvictionPriorityType.Default;
            EvictionPercentage = 5;
            CleanupInterval = 15;
            CacheModuleStartup = 60;
            EnableAutoStart = false;
            IsIndexOnDisk = false;
            IndexDirectoryType = "not-on-disk";
            IndexDirectory = "";
            EnableDatabaseStorage = false;
            DatastorageFormat = "";
            EnableRollback = false;
            ProviderInstance = "";
            StoreName = "";
            EnableWriteThrough = false;
            ConcurrencyOptions = ConcurrencyOptionType.Pessimistic;
            ConcurrencyModel = ConcurrencyModelType.LockBased;
            EnableWriteBehind = false;
            AsyncWorkers = 2;
            BatchInterval = 0;
            Retries = 0;
            RetryInterval = 0;
            EnableReadThrough = false;
            EnableFetchOnly = false;
            LoaderId = 0;
            AssemblyPath = "";
            AssemblyClass = "";
            ProcessingStrategy = ProcessingStragies.SequentialQueue;
            PreAttachmentOptions = PreAttachmentOptions.Queue;
            BulkOperationInterval = 5;
            MaxQueueSize = 0;
            PreAttachmentEvictionPolicy = EviactionPolicyType.None; ;
            EnableNotificationProcessor = false;
            NotificationKeyCount = 100000;
            ItemTimeout = 3600;
            SecondaryCache = false;
            EnableNetStorage = false;
            NetworkContention = enumNetworkContention.LocalhostOnly;
            TCPPort = 8250;
            TCPPort2 = 8260;
            NetStorageMode = enumRoleOfNetStorage.BackUp;
            DataFlowMode = enumDataFlowMode.Async;
        }

        /// <summary>
        /// Clears the "currentCache-cookie" if the browser sent one, so a fresh create form is not
        /// tied to a previously selected cache.
        /// </summary>
        public void OnGet()
        {
            CookieManager = new CookieManager(HttpContext);
            string cookieText = CookieManager.GetCookie("currentCache-cookie");
            if (cookieText != null)
                this.CookieManager.DeleteCookie("currentCache-cookie");
        }


        /// <summary>
        /// Steps run in a fixed order: validation, upload handling, rejection of unsupported
        /// choices, creating and saving the manager, then filling NewConfiguration. The first
        /// rejection returns at once.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            // The Required checks on AssemblyPath and AssemblyClass apply only to the notification
            // processor, so their errors are removed before IsValid is read; doing this after the
            // check would block every post with the processor off.
            if (!EnableNotificationProcessor)
            {
                ModelState.Remove(nameof(AssemblyPath));
                ModelState.Remove(nameof(AssemblyClass));
            }
            // Re-renders the form with the validation messages; no cookie is written on this path.
            if (!ModelState.IsValid)
            {
                return Page();
            }
            try
            {
                string contents;

                // With no upload the XML step is skipped and processing continues with the form
                // values alone.
                if (CacheConfiguration != null)
                {
                    // The match is exact, so an upload reported as "application/xml" falls to the
                    // else branch and is rejected as the wrong file type.
                    if (CacheConfiguration.ContentType == "text/xml")
                    {
                        // Convert IFormFile to byte[]
                        using (var stream = CacheConfiguration.OpenReadStream())
                        {
                            // Copies the upload into memory so the whole file can be decoded as
                            // UTF-8 text.
                            byte[] bytes;
                            using (var memoryStream = new MemoryStream())
                            {
                                stream.CopyTo(memoryStream);
                                bytes = memoryStream.ToArray();
                            }
                            contents = Encoding.UTF8.GetString(bytes);
                            // CRLF pairs are removed and the text is cut from the first
                            // "<cache-config" to the end of the first "</cache-config>"; for
                            // "<?xml version='1.0'?><cache-config a='1'></cache-config>" only the
                            // cache-config element remains. If either tag is missing, Substring
                            // throws and the catch block reports the generic error.
                            contents = contents.Trim().Replace("\r\n", "");
                            int indexStart = contents.IndexOf("<cache-config");
                            int indexEnd = contents.IndexOf("</cache-config>") + "</cache-config>".Length;
                            contents = contents.Substring(indexStart, indexEnd - indexStart);
                            XmlDocument xmlDocument = new XmlDocument();
                            // LoadXml throws XmlException on malformed text, which also lands in
                            // the catch block.
                            xmlDocument.LoadXml(contents);
                        }
                    }
                    else
                    {
                        // Messages with an empty text are filtered out before the array is stored
                        // in the cookie for one hour, and the page is re-rendered.
                        ValidationMessages validationMessages = new ValidationMessages();
                        validationMessages.AddError("Wrong file type uploaded! Please upload an XML file. ");
                        string[] messages = validationMessages.Where(_ => !string.IsNullOrEmpty(_._message)).Select(_ => _._message).ToArray();
                        this.CookieManager = new Middleware.CookieManager(HttpContext);
                        this.CookieManager.SetCookie("cluster-error-cookie", messages, TimeSpan.FromHours(1));
                        return Page();
                    }
                }

                // Checked after the upload, so a wrong file type is reported before a deprecated
                // topology.
                if (TopologyType == TopologyTypeEnum.PartitionedOfReplica)
                {
                    ValidationMessages validationMessages = new ValidationMessages();
                    validationMessages.AddError("Partitioned of replicas topology is deprecated! Please use partitioned replica only.");
                    string[] messages = validationMessages.Where(_ => !string.IsNullOrEmpty(_._message)).Select(_ => _._message).ToArray();
                    this.CookieManager = new Middleware.CookieManager(HttpContext);
                    this.CookieManager.SetCookie("cluster-error-cookie", messages, TimeSpan.FromHours(1));
                    return Page();
                }
                // Serialization checks run after the topology check; Binary and CompactFramework
                // each return with their own message.
                if (Serialization == SerializationType.Binary)
                {
                    ValidationMessages validationMessages = new ValidationMessages();
                    validationMessages.AddError("Binary Serialization is not supported by default for .NET Core, it needs to be added manually.");
                    string[] messages = validationMessages.Where(_ => !string.IsNullOrEmpty(_._message)).Select(_ => _._message).ToArray();
                    this.CookieManager = new Middleware.CookieManager(HttpContext);
                    this.CookieManager.SetCookie("cluster-error-cookie", messages, TimeSpan.FromHours(1));
                    return Page();
                }
                if (Serialization == SerializationType.CompactFramework)
                {
                    ValidationMessages validationMessages = new ValidationMessages();
                    validationMessages.AddError("Compact Framework Serialization is deprecated!");
                    string[] messages = validationMessages.Where(_ => !string.IsNullOrEmpty(_._message)).Select(_ => _._message).ToArray();
                    this.CookieManager = new Middleware.CookieManager(HttpContext);
                    this.CookieManager.SetCookie("cluster-error-cookie", messages, TimeSpan.FromHours(1));
                    return Page();
                }

                // Stays null unless StartManually is "1".
                NCache nCache = null;
                Dictionary<string, LoggerInfoItem> _enabledCacheLoggers = new Dictionary<string, LoggerInfoItem>();
				// Both daemon log levels stay at Default here, so later checks on Debug are false.
				DaemonLogLevels enableTraceLog = DaemonLogLevels.Default;
				DaemonLogLevels enableDetailTraceLog = DaemonLogLevels.Default;

				// Creates a local, modified, clustered configuration on this host's DNS name.
				if (StartManually == "1") {
					nCache = new NCache(true, false);
					nCache.Server = Dns.GetHostName();
					nCache.ConfigurationStatus = Status.Modified;
					nCache.ConfiguredAt = NCacheConfigLocation.Local;
                    nCache.CacheType = CacheTopologyTypeEnum.Clustered;
                    // Registers performance counters for the cache name through the shared
                    // PerfStatsCollector instance before any settings are applied.
                    bool register = PerfStatsCollector.getInstance().RegisterCacheCounters(ClusteredCacheName);

                    // The eviction and size settings are applied only when CacheType reads back as
                    // "clustered-cache".
                    if ((nCache != null && nCache.CacheType == "clustered-cache")) {
						if (EnableEvictionPolicy) {
							Alachisoft.NCache.Management.EvictionPolicy evictionPolicy = new Alachisoft.NCache.Management.EvictionPolicy();
							// The default policy is the chosen EvictionPolicy; the choice also
							// decides how Priority is set.
							evictionPolicy.DefaultPolicy = EvictionPolicy;
							// LFU and LRU take the priority parsed from DefaultPriority, for
							// example "Default" parses to EvictionPriority.Default; any other
							// policy is forced to EvictionPriority.Default.
							switch (EvictionPolicy) {
								case EvictionTypes.LFU:
									evictionPolicy.Priority = (EvictionPriority)Enum.Parse(typeof(EvictionPriority), DefaultPriority);
									break;
								case EvictionTypes.LRU:
									evictionPolicy.Priority = (EvictionPriority)Enum.Parse(typeof(EvictionPriority), DefaultPriority);
									break;
								default:
									evictionPolicy.Priority = EvictionPriority.Default;
									break;
							}

                            evictionPolicy.Enabled = EnableEvictionPolicy;
                            nCache.EvictionPolicies += new Hashtable();
							nCache.EvictionPolicy = evictionPolicy;
						}

                        // Set whenever the cache is clustered, whether or not eviction was
                        // enabled.
                        nCache.MaxSize = 0;
						nCache.TimeOut = 60;
					}
				}

				if (nCache != null && nCache.CacheType == "clustered-cache") {
					Alachisoft.NCache.Management.Cluster nCacheCluster = new Alachisoft.NCache.Management.Cluster();
					nCacheCluster.AddInProc(System.Net.IPAddress.Any.ToString());
					nCache.Channel = nCacheCluster;
				}

				PerfStatsCollector perfStatsCollector = null;
				// Persists the manager before NewConfiguration is built from it; if nCache is
				// still null here the call throws and the catch block reports the generic error.
				nCache.Save();

				// The cache name is passed twice and the local-configuration flag is derived from
				// ConfiguredAt, which is Local for a manager created above.
				NewConfiguration newConfiguration = new NewConfiguration(ClusteredCacheName, "2.0", false, false, nCache, _enabledCacheLoggers, null,
					ClusteredCacheName, perfStatsCollector, true, nCache.ConfiguredAt == NCacheConfigLocation.Local ? true : false,
						nCache.CacheType, enableTraceLog, enableDetailTraceLog);

				newConfiguration.CompactSerialization = CompactSerialization;
				newConfiguration._enablePipeline = EnablePipeline;
				newConfiguration._pipelineInterval = ReplicationInterval;
				newConfiguration._encryptionEnabled = EnableEncryption;
				newConfiguration._encryptionProvider = EncryptionProvider;
				newConfiguration._encryptionKey = EncyptionKey;

				// The same key also goes through the EncryptionKey property in addition to the
				// _encryptionKey field.
				newConfiguration.EncryptionKey = EncyptionKey;

				newConfiguration._compressionEnabled = EnableCompression;
				newConfiguration._compressionThresholdSize = CompressionThresholdSize;
				newConfiguration._topologyType = TopologyType;
				
				if (IsIndexOnDisk)
				{
					newConfiguration.IndexDir = IndexDirectory;
				}

				// Trace logging follows the ENABLE_TRACE_LOGS entry when the dictionary holds any
				// entries; a missing entry turns it off, and a value that Convert.ToBoolean cannot
				// read throws into the catch block.
				if (_enabledCacheLoggers != null && _enabledCacheLoggers.Count > 0)
				{
					LoggerInfoItem enableLogInfoItem;
					if (_enabledCacheLoggers.TryGetValue("ENABLE_TRACE_LOGS", out enableLogInfoItem))
					{
						if (Convert.ToBoolean(enableLogInfoItem.Value))
							newConfiguration.EnableTraceLogging = true;
						else
							newConfiguration.EnableTraceLogging = false;
					}
					else
						newConfiguration.EnableTraceLogging = false;
				}

				// WRITE-THROUGH, WRITE-BEHIND, READ-THROUGH

				string cacheType = "local-cache";
				// Marks the configuration as produced by the new-cache wizard.
				newConfiguration.LocalCacheWizardType = VariousWizardTypes.NewCache;
				// Database logging is on only when the detail trace level is Debug; with Default
				// from above it is false.
				newConfiguration.EnableDatabaseLogging = (enableDetailTraceLog != null) ? enableDetailTraceLog == DaemonLogLevels.Debug : false;
				// Database storage governs write-through, write-behind, read-through and
				// fetch-only together; turning it off resets them all in the else branch.
				if (EnableDatabaseStorage)
				{
					newConfiguration.ForceNewContentSave = true;
					newConfiguration.SaveSecQueryString = true;
					newConfiguration._cacheType = cacheType;
					newConfiguration.DataStorageFormat = DatastorageFormat;
					newConfiguration.EnableRollback = EnableRollback;
					newConfiguration.StoreName = StoreName;

                    string idProvider = ProviderInstance;
					
					// Looks up the selected data source provider by the ProviderInstance id; a
					// null result or missing AdminInfo skips the mismatch check.
					Providers.DataSourceProvider datasource = Providers.GetDataSourceProvider(idProvider);
                    // A mismatch is any field both sides fill but differently; the assembly check
                    // is a suffix test, so "Lib.Provider.dll" matches "Provider.dll" while
                    // "Other.dll" does not. On a mismatch the configuration's provider name and
                    // version are recorded in the unknown-provider fields.
                    if (datasource != null && datasource.AdminInfo != null)
                    {
                        if ((!string.IsNullOrEmpty(datasource.AdminInfo.ProviderVersion) && !string.IsNullOrEmpty(newConfiguration.ProviderVersion)
                            && datasource.AdminInfo.ProviderVersion != newConfiguration.ProviderVersion)
                            || (!string.IsNullOrEmpty(datasource.AdminInfo.ProviderName) && !string.IsNullOrEmpty(newConfiguration.ProviderName)
                            && datasource.AdminInfo.ProviderName != newConfiguration.ProviderName)
                            || (!string.IsNullOrEmpty(datasource.AdminInfo.AssemblyName) && !string.IsNullOrEmpty(newConfiguration.AssemblyName)
                            && !datasource.AdminInfo.AssemblyName.EndsWith(newConfiguration.AssemblyName))
                            || (!string.IsNullOrEmpty(datasource.AdminInfo.DataStorageFormat) && !string.IsNullOrEmpty(newConfiguration.DataStorageFormat)
                            && datasource.AdminInfo.DataStorageFormat != newConfiguration.DataStorageFormat))
                        {
                            newConfiguration.UnkownDatasourceProviderName = newConfiguration.ProviderName;
                            newConfiguration.UnkownClientProviderName = newConfiguration.ProviderVersion;
                        }
                    }
					// For Sql, OleDb or an empty format the configuration's AssemblyName is reused
					// as the provider assembly.
					if ((newConfiguration.DataStorageFormat == DataSourceFormatTypes.Sql || newConfiguration.DataStorageFormat == DataSourceFormatTypes.OleDb)
						|| String.IsNullOrEmpty(newConfiguration.DataStorageFormat))
					{
						newConfiguration.ProviderAssemblyName = newConfiguration.AssemblyName;
					}

					// WRITE-THROUGH
					if (EnableWriteThrough)
					{
						newConfiguration.EnableWriteThru = true;
						newConfiguration._writeOptions = ConcurrencyOptions;
						newConfiguration._concurrencyModel = ConcurrencyModel;

						// Optimistic sets the flag, but LockBased clears it afterwards, so
						// Optimistic with LockBased ends with optimistic concurrency off.
						if (ConcurrencyOptions == ConcurrencyOptionType.Optimistic)
						{
							newConfiguration.EnableOptimisticConcurrency = true;
						}
						if (ConcurrencyModel == ConcurrencyModelType.LockBased)
						{
							newConfiguration.EnableOptimisticConcurrency = false;
						}
					}
					else
					{
						// Disabled write-through clears options and model to None so no stale
						// selection is saved.
						newConfiguration.EnableWriteThru = false;
						newConfiguration._writeOptions = ConcurrencyOptionType.None;
						newConfiguration._concurrencyModel = ConcurrencyModelType.None;
						newConfiguration.EnableOptimisticConcurrency = false;
					}

					// WRITE-BEHIND
					if (EnableWriteBehind)
					{
						// Values come straight from the form; only AsyncWorkers has a range check.
						newConfiguration.EnableWriteBehind = true;
						newConfiguration._asyncWorkers = AsyncWorkers;
						newConfiguration._batchInterval = BatchInterval;
						newConfiguration._retries = Retries;
						newConfiguration._retryInterval = RetryInterval;

					}
					else
					{
						// These reset values match the constructor defaults for the write-behind
						// fields.
						newConfiguration.EnableWriteBehind = false;
						newConfiguration._asyncWorkers = 2;
						newConfiguration._batchInterval = 0;
						newConfiguration._retries = 0;
						newConfiguration._retryInterval = 0;
					}

					// READ-THROUGH
					newConfiguration.ReadThruProviders.Clear();
					// Bulk load and loader id are applied even when read-through is disabled.
					newConfiguration.EnableBulkLoad = EnableBulkLoad;
					newConfiguration.SelectedLoaderId = LoaderId;
					newConfiguration.BulkLoadId = LoaderId;
					if (EnableReadThrough)
					{
						newConfiguration.EnableReadThru = true;
						newConfiguration.InsertLoaderName = AssemblyName;
						newConfiguration.InsertLoaderClass = ClassName;
						newConfiguration.LoaderParam1 = Parameter1;
						newConfiguration.LoaderParam2 = Parameter2;
						newConfiguration.LoaderParam3 = Parameter3;
						newConfiguration.LoaderParam4 = Parameter4;
						// LoaderArgs starts empty and appends parameters 3, 4 and 5 without a
						// separator, with null read as empty: "a", null, "c" gives "ac".
						newConfiguration.LoaderArgs = "";
						newConfiguration.LoaderArgs += Parameter3 ?? "";
						newConfiguration.LoaderArgs += Parameter4 ?? "";
						newConfiguration.LoaderArgs += Parameter5 ?? "";
						newConfiguration.Query = Query;
					}
					else
					{
						// Disabling read-through blanks every loader field so no earlier loader
						// setting remains.
						newConfiguration.EnableReadThru = false;
						newConfiguration.InsertLoaderName = String.Empty;
						newConfiguration.InsertLoaderClass = String.Empty;
						newConfiguration.LoaderParam1 = String.Empty;
						newConfiguration.LoaderParam2 = String.Empty;
						newConfiguration.LoaderParam3 = String.Empty;
						newConfiguration.LoaderParam4 = String.Empty;
						newConfiguration.LoaderArgs = String.Empty;
						newConfiguration.Query = String.Empty;
					}

					// DATASTORAGE
					if (EnableFetchOnly)
						newConfiguration.FetchOnly = true;
					else
						newConfiguration.FetchOnly = false;
				}
				else
				{
					// Only the feature flags and rollback are turned off; store name, format and
					// provider fields set earlier are left as they are.
					newConfiguration.EnableWriteThru = false;
					newConfiguration.EnableWriteBehind = false;
					newConfiguration.EnableReadThru = false;
					newConfiguration.EnableBulkLoad = false;
					newConfiguration.FetchOnly = false;
					newConfiguration.EnableRollback = false;
				}

				// AssemblyPath and AssemblyClass overwrite the configuration's AssemblyName and
				// ClassName, so the provider comparison above has already used the earlier
				// AssemblyName.
				if (EnableNotificationProcessor) {
					newConfiguration.EnableNotificationProcessor = EnableNotificationProcessor;
					newConfiguration.EvictionPercentage = EvictionPercentage;
					newConfiguration.CleanupInterval = CleanupInterval;
					newConfiguration.CachingStartup = CacheModuleStartup;
					newConfiguration.EnableAutoStart = EnableAutoStart;
					newConfiguration.AssemblyName = AssemblyPath;
					newConfiguration.ClassName = AssemblyClass;
					newConfiguration.ProcessingStrategy = ProcessingStrategy;
					newConfiguration.BulkOperationInterval = BulkOperationInterval;
					newConfiguration.MaxBulkOperationItems = MaxQueueSize;
					newConfiguration.PreAttachEvictionPolicy = PreAttachmentEvictionPolicy;
					newConfiguration.PreAttachOptions = PreAttachmentOptions;
					newConfiguration.NotificationKeyCount = NotificationKeyCount;
					newConfiguration.ItemTimeout = ItemTimeout;

				} else {
                    // Disabled processing clears the notification settings object and writes fixed
                    // fallbacks: original pre-attach, interval 10, at most 500 bulk items, no
                    // eviction.
                    newConfiguration.EnableNotificationProcessor = false;
                    newConfiguration.CacheNotificationSettings = null;
					newConfiguration.EvictionPercentage = 0;
					newConfiguration.CleanupInterval = 0;
					newConfiguration.CachingStartup = 0;
					newConfiguration.AssemblyName = String.Empty;
					newConfiguration.ClassName = String.Empty;
					newConfiguration.ProcessingStrategy = ProcessingStrategy;
					newConfiguration.PreAttachOptions = PreAttachOptions.Original;
					newConfiguration.BulkOperationInterval = 10;
					newConfiguration.MaxBulkOperationItems = 500;
					newConfiguration.PreAttachEvictionPolicy = EviactionPolicyType.None;
					newConfiguration.NotificationKeyCount = NotificationKeyCount;
					newConfiguration.ItemTimeout = ItemTimeout;
				}

				// Re-renders the form with the posted values rather than redirecting.
				return Page();
			}
			catch (Exception ex)
			{
				// Any failure in the try block, including parse and XML errors, ends here: the
				// full exception goes to the log and the user gets a generic message in the error
				// cookie for one hour.
				this.CookieManager = new Middleware.CookieManager(HttpContext);

                _logger.LogError(ex, "Error processing cluster cache configuration request.");
                string[] messages = { "An error occurred while processing the cluster cache configuration. See the server log for details." };
				CookieManager.SetCookie("cluster-error-cookie", messages , TimeSpan.FromHours(1));
				return Page();
			}

		}

		/// <summary>
		/// Static properties are shared by every request and thread in the process, not per user.
		/// Numeric settings are held as text; toggles default to false and most text defaults to
		/// empty, while CacheStartUp, BindPort, PortRange and ReplInterval start as null.
		/// </summary>
		public static class ClusterSettings
		{
			public static string CacheStartUp { get; set; }
			public static string BindPort { get; set; }
			public static string PortRange { get; set; }
			public static string ReplInterval { get; set; }
			public static bool PipelineToggle { get; set; } = false;
			public static bool EncryptionToggle { get; set; } = false;
			public static string EncryptAlgorithm { get; set; } = string.Empty;
			public static string EncryptProvider { get; set; } = string.Empty;
			public static string EncryptKey { get; set; } = string.Empty;
			public static bool CompressionToggle { get; set; } = false;
			public static string CompressThreshold { get; set; } = string.Empty;
			public static bool EvictionToggle { get; set; } = false;
			public static string Eviction { get; set; } = string.Empty;
			public static string DefaultPriority { get; set; } = string.Empty;
			public static string EvictionPercentage { get; set; } = string.Empty;
			public static string CleanInterval { get; set; } = string.Empty;
			public static bool ExpirationToggle { get; set; } = false;
		}

	}

}
