/*
 * Holds the settings for creating a cache as public properties, each marked twice: a PowerShell
 * Parameter attribute so a cmdlet can bind it from arguments or the pipeline, and a CLIArgument
 * attribute giving its short and long command-line names. Each property passes its value straight
 * to a private field, except the persistence-store connection string, which is encrypted and
 * Base64-encoded every time it is read. Numeric settings start at -1 (the eviction ratio at
 * decimal.MinusOne) and nullable enum settings at null. An unbound setting therefore reads back as
 * that starting value, not as the default its help text names. The constructor does nothing, so
 * every value arrives through the setters.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Class representing parameters required to create new cache. Class inherits from ToolsParameters Base.
    /// The Automation framework will automatically extract the parameters from the CMDLet and will pass it to its inherited base.
    /// These pararmeters are to be added in the command line for legacy ncache.exe/management tools(dotnet core dlls).
    /// This class will be used by NCache Management Tools and corresponding CMDLets 
    /// to parse, create and execute their corrsponding command line.
    /// </summary>
    public class CreateCacheParameters : ParameterBase
    {

        /// <summary>
        /// Backs Name; it starts empty rather than null, so Name reads as an empty string until it
        /// is bound.
        /// </summary>
        private string _cacheId = string.Empty;

        /// <summary>
        /// Backs Path; it starts empty, so an omitted path reads as an empty string.
        /// </summary>
        private string _path = string.Empty;

        private string _file = string.Empty;

        /// <summary>
        /// Backs Server; it stays empty when no server is given.
        /// </summary>
        private string _server = string.Empty;

        /// <summary>
        /// Backs Port; it holds -1 until set, so an unbound Port reads -1, not the 9803 that the
        /// help text mentions.
        /// </summary>
        private int _port = -1;
        
        /// <summary>
        /// Backs Size, in megabytes per the help text; it holds -1 until set, not 1024.
        /// </summary>
        private long _cacheSize = -1;

        /// <summary>
        /// Backs EvictionRatio; decimal.MinusOne (-1) until set, which lies outside the percentage
        /// values the help describes, such as 5.
        /// </summary>
        decimal _ratio = decimal.MinusOne;

        /// <summary>
        /// Backs CleanupInterval, in seconds per the help text; it holds -1 until set rather than
        /// 15.
        /// </summary>
        int _cleanupInterval = -1;

        string _AssemblyPath = string.Empty;

        string _class = string.Empty;

        /// <summary>
        /// Backs Topology; it is null until set, so an omitted topology can be told apart from
        /// every CacheTopologyParam value.
        /// </summary>
        CacheTopologyParam? _topology;

        /// <summary>
        /// Backs EvictionPolicy; it is null until set, so an omitted policy can be told apart from
        /// every EvictionPolicyParam value.
        /// </summary>
        EvictionPolicyParam? _evictionPolicy;

        /// <summary>
        /// Backs ReplicationStrategy; it is null when not supplied.
        /// </summary>
        ReplicationStrategyParam? _repStrategy;

        /// <summary>
        /// Backs ClusterPort; it holds -1 until set. The help text ties this port to topologies
        /// other than local.
        /// </summary>
        int _clusterPort = -1;

        /// <summary>
        /// Backs DefaultPriority as free text; the priority names listed in the help are not
        /// checked against it here.
        /// </summary>
        string _defPriority = string.Empty;

        /// <summary>
        /// Backs InMemoryStoreType; it is null when no store type is given.
        /// </summary>
        Alachisoft.NCache.Common.Enum.StoreType? _storeType;

        /// <summary>
        /// Backs PersistenceStoreName; this field has no initializer, unlike the string fields
        /// above, so it reads null rather than empty until set.
        /// </summary>
        string _storeName;

        /// <summary>
        /// Backs the NewPersistenceStore switch; it is false until the switch is given.
        /// </summary>
        bool _isNewPersistenceStore;

        /// <summary>
        /// Name of cache with which cache will be registered.
        /// This is a positional parameter.
        /// </summary>
        [Parameter(Position = 0,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the name of the cache for which cache will be registered. ")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("n", "name", "Specifies the name of the cache.", false, true)]
        public string Name
        {
            // Stores the name exactly as given, with no trimming or case change, unlike CacheName
            // in CreateClientCacheParameters, which lowercases it.
            set
            {
                this._cacheId = value;
            }
            get
            {
                return this._cacheId;
            }
        }

        /// <summary>
        /// Name of server on which cache will be registered.
        /// </summary>
		[Parameter(
            Mandatory = false,
			ValueFromPipelineByPropertyName = true,
			ValueFromPipeline = true,
			HelpMessage = "Specifies the NCache server names/ips where Cache should be configured, seperated by commas e.g. 203.0.113.10, 203.0.113.9"
			)]
        [ValidateNotNullOrEmpty]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.")]
        public string Server
        {
            // Stores the text verbatim; a comma-separated list of servers, as the help text
            // describes, stays one string, and this setter does not split it.
            set
            {
                this._server = value;
            }
            get
            {
                return this._server;
            }
        }

		/// <summary>
		/// Port on which Ncache server is listening.
		/// </summary>
		[Parameter(
			Mandatory = false,
			ValueFromPipelineByPropertyName = true,
			ValueFromPipeline = true,
			HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803."
			)]
		[CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.")]
		public int Port
        {
            set
            {
                this._port = value;
            }
            get
            {
                return this._port;
            }
        }

        /// <summary>
        /// Size of the cache.
        /// </summary>
		[Parameter(
			Mandatory = false,
			ValueFromPipelineByPropertyName = true,
			ValueFromPipeline = true,
			HelpMessage = "Specifies the size(MB) of the cache to be created, default size is 1024 MB."
			)]
		[CLIArgument("", "size", "Specifies the size(MB) of the cache to be created, default size is 1024 MB.")]
		public long Size
        {
            // Stores the size without a range check, so zero or negative sizes are kept as given.
            set
            {
                this._cacheSize = value;
            }
            get
            {
                return this._cacheSize;
            }
        }

        /// <summary>
        /// Defines the behaviour of object to be inserted.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the eviction policy for cache items. Cached items will be cleaned from the cache according to the specified policy if the cache reaches its limit. Possible values are\n\ti.   Priority\n\tii.  LFU\n\tiii. LRU (default)")]
		[CLIArgument("ep", "eviction-policy", "Specifies the eviction policy for cache items. Cached items will be cleaned from the cache according to the specified policy if the cache reaches its limit. Possible values are\n\ti.   Priority\n\tii.  LFU\n\tiii. LRU (default)")]
        [ValidateNotNullOrEmpty]
        public EvictionPolicyParam? EvictionPolicy
        {
            // ValidateNotNullOrEmpty makes PowerShell reject an explicit null at binding time, but
            // a null assigned directly from code is stored.
            set
            {
                this._evictionPolicy = value;
            }
            get
            {
                return this._evictionPolicy;
            }
        }

        /// <summary>
        /// Value of ratio.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the eviction ratio (Percentage) for cache items. Cached items will be cleaned from the cache according to the specified ratio if the cache reaches its limit. Default value is 5 (percent) ")]
		[CLIArgument("er", "eviction-ratio", "Specifies the eviction ratio (Percentage) for cache items. Cached items will be cleaned from the cache according to the specified ratio if the cache reaches its limit. Default value is 5 (percent) ")]
        public decimal EvictionRatio
        {
            // Stores the ratio unchecked; a value of 5 means 5 percent per the help text, and
            // nothing here limits it to the range 0 to 100.
            set
            {
                this._ratio = value;
            }
            get
            {
                return this._ratio;
            }
        }


        /// <summary>
        /// Value of cleanup interval.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the time interval (seconds) after which cache cleanup is called. Default clean-interval is 15 (seconds)")]
		[CLIArgument("ci", "cleanup-interval", "Specifies the time interval (seconds) after which cache cleanup is called. Default clean-interval is 15 (seconds)")]
        public int CleanupInterval
        {
            set
            {
                this._cleanupInterval = value;
            }
            get
            {
                return this._cleanupInterval;
            }
        }

        /// <summary>
        /// Value of topology.
        /// </summary>
         [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "For topology other than local you have to give topology and cluster port. Specifies the topology in case of clustered cache. Possible values are \n\ti.\tlocal\n\tii.\treplicated\n\tiii.\tpartitioned\n\tiv.\tpartitionreplica"
            )]
		[CLIArgument("t", "topology", "For topology other than local you have to give topology and cluster port. Specifies the topology in case of clustered cache. Possible values are \n\ti.\tlocal\n\tii.\treplicated\n\tiii.\tpartitioned\n\tiv.\tpartitionreplica")]
        [ValidateNotNullOrEmpty]
        public CacheTopologyParam? Topology
        {
            // The setter does not check that ClusterPort is also given, although the help pairs a
            // non-local topology with a cluster port.
            set
            {
                this._topology = value;
            }
            get
            {
                return this._topology;
            }
        }

        /// <summary>
        /// Value of replication strategy.
        /// </summary>
		[Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
			HelpMessage = "Only in case of 'partition-replica-server' being the topology,this specifies the replication strategy\n\ti.\tasync (default)\n\tii.\tsync")]
		[CLIArgument("rs", "replication-strategy", "Only in case of 'partition-replica-server' being the topology,this specifies the replication strategy\n\ti.\tasync (default)\n\tii.\tsync")]
        [ValidateNotNullOrEmpty]
        public ReplicationStrategyParam? ReplicationStrategy
        {
            // The strategy is kept whatever the Topology is; this setter does not check it against
            // the partition-replica topology.
            set
            {
                this._repStrategy = value;
            }
            get
            {
                return this._repStrategy;
            }
        }


        /// <summary>
        /// Value of cluster-port.
        /// </summary>
		[Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
			HelpMessage = "Specifies the port of the server, at which server listens.")]
		[CLIArgument("cp", "cluster-port", "Specifies the port of the server, at which server listens.")]
		public int ClusterPort
        {
            set
            {
                this._clusterPort = value;
            }
            get
            {
                return this._clusterPort;
            }
        }

        /// <summary>
        /// Holds the default priority in case of priority based policy.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the default priority in case of priority based eviction policy is selected. Possible values are\n\ti.\thigh\n\tii.\tabovenormal\n\tiii.\tnormal (default)\n\tiv.\tbelownormal\n\tv.\tlow")]
		[CLIArgument("dp", "default-priority", "Specifies the default priority in case of priority based eviction policy is selected. Possible values are\n\ti.\thigh\n\tii.\tabovenormal\n\tiii.\tnormal (default)\n\tiv.\tbelownormal\n\tv.\tlow")]
        public string DefaultPriority
        {
            get { return _defPriority; }
            // Any string is accepted, including one that matches none of the listed priorities.
            set { _defPriority = value; }
        }


        /// <summary>
        /// Gets or sets the path of the cache source configuration .
        /// </summary>
		[Parameter(
			Mandatory = false,
			ValueFromPipelineByPropertyName = true,
			ValueFromPipeline = true,
			HelpMessage = "Specifies the path of the cache source config which will be configured."
			)]
		[CLIArgument("", "path", "Specifies the path of the cache source config which will be configured.")]
		public string Path
        {
            get
            {
                return _path;
            }

            // Stores the path as given; it does not check that the configuration file exists.
            set
            {
                _path = value;
            }
        }

        /// <summary>
        /// Optional to the PowerShell binder; the help text makes it depend on the store type, but
        /// that rule is not checked in this class.
        /// </summary>
        [Parameter(
               Mandatory = false,
               ValueFromPipelineByPropertyName = true,
               ValueFromPipeline = true,
               HelpMessage = "Specifies the persistence store name.This parameter is required if the store type for this cache is 'Distributed Cache with Persistence'.")]
		[CLIArgument("psn", "persistence-store-name", "Specifies the persistence store name.This parameter is required if the store type for this cache is 'Distributed Cache with Persistence'.")]
		public string PersistenceStoreName
        {
            get
            {
                return this._storeName;
            }
            set
            {
                this._storeName = value;
            }
        }

        /// <summary>
        /// SwitchParameter converts implicitly to and from bool, so the getter wraps the stored
        /// flag and the setter keeps only whether the switch is present.
        /// </summary>
        [Parameter(
          Mandatory = false,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = true,
          HelpMessage = "Specifies that a new store be created for this cache.")]
		[CLIArgument("nps", "new-persistence-store", "Specifies that a new store be created for this cache.")]
		public SwitchParameter NewPersistenceStore
        {
            get
            {
                return this._isNewPersistenceStore;
            }
            set
            {
                this._isNewPersistenceStore = value;
            }
        }

		[Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
			HelpMessage = "Specifies a valid connection string for persistence store. This parameter is required if the store type for this cache is 'Distributed Cache with Persistence'.")]
		[CLIArgument("pscs", "persistence-store-connection-string", "Specifies a valid connection string for persistence store. This parameter is required if the store type for this cache is 'Distributed Cache with Persistence'.")]
		public string PersistenceStoreConnectionString
        {
            // A non-empty stored string is passed through EncryptionUtil.Encrypt on each read, and
            // the resulting bytes are returned as Base64 text, so the plain string never appears
            // in what is read back; null or empty is returned unchanged. The plain value stays in
            // _connString, so two reads each encrypt the original text rather than encrypting an
            // already encoded string.
            get
            {
                if (!String.IsNullOrEmpty(this._connString))
                    return Convert.ToBase64String(Alachisoft.NCache.Common.EncryptionUtil.Encrypt(this._connString));
                else
                    return this._connString;
            }
            // Stores plain text; assigning the getter's output back here would cause it to be
            // encrypted a second time on the next read.
            set
            {
                this._connString = value;
            }
        }

        /// <summary>
        /// Stores the index path as given; _indexPath has no initializer, so the property reads
        /// null until set.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "By default, index directories are generated at NCHOME\\bin\\modules\\data\\lucene. If you want these indexes to be generated at a different location, please specify a valid path.")]
		[CLIArgument("lip", "lucene-index-path", "Specifies the path where lucene indexes will be stored. This parameter is required if the store type for this cache is 'Distributed Lucene with Persistence'.")]
		public string LuceneIndexPath
        {
            get
            {
                return this._indexPath;
            }
            set
            {
                this._indexPath = value;
            }
        }

        [Parameter(
          Mandatory = false,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = true,
          HelpMessage = "By default, index directories are generated at NCHOME\\bin\\modules\\data\\lucene. If you want these indexes to be generated at a different location, please specify a valid path.")]
		[CLIArgument("uei", "use-existing-index", "Specifies whether cache should use an existing index or create a new one.", false, false)]
		public SwitchParameter UseExistingIndex
        {
            // Converts the stored bool to a SwitchParameter implicitly; it is false when the
            // switch was never given.
            get
            {
                return this._useExistingIndex;
            }
            set
            {
                this._useExistingIndex = value;
            }
        }

        /// <summary>
        /// Nullable, so an omitted store type stays null; the help lists two choices, but any
        /// StoreType value can be assigned.
        /// </summary>
        [Parameter(
          Mandatory = false,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = true,
          HelpMessage = "Specifies the type of the cache.\n\ti.\tDistributedCache\n\tii.\tPubSubMessaging")]
		[CLIArgument("imst", "in-memory-store-type", "Specifies the type of the cache.\n\ti.\tDistributedCache\n\tii.\tPubSubMessaging")]
        public Alachisoft.NCache.Common.Enum.StoreType? InMemoryStoreType
        {
            get
            {
                return this._storeType;
            }
            set
            {
                this._storeType = value;
            }
        }

        /// <summary>
        /// Constructor of CreateCacheParameters class
        /// </summary>
        public CreateCacheParameters()
        {
            //Default constructor
        }

        /// <summary>
        /// Holds the connection string in plain text; only the value returned by the
        /// PersistenceStoreConnectionString getter is encrypted.
        /// </summary>
        private string _connString;

        private string _parameters;

        /// <summary>
        /// Backs LuceneIndexPath; null until set, so an omitted path can be told apart from an
        /// empty one.
        /// </summary>
        private string _indexPath;

        //will be a boolean parameter and is optional so if it is not provided in cli & SP, default will be `false `. 
        //Not required to enter value. Default value of switch parameter is false so just giving name is enough
        private bool _useExistingIndex;

    }
}
