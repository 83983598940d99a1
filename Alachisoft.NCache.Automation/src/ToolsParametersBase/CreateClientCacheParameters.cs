/*
 * Holds the settings for creating a client cache that belongs to a clustered cache. PowerShell
 * binds these properties by property name, and CLIArgument maps them to short and long
 * command-line switches. Only CacheName also takes a piped value and changes its input, by
 * lowercasing it. The optional port, size and cleanup interval are nullable, so an omitted one
 * reads null rather than a sentinel, while the data reload threshold starts at 20 and
 * update-server-config at true. DataFormat carries no Parameter attribute and is set only from
 * code.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Class representing parameters required to create new client cache. Class inherits from ToolsParameters Base.
    /// The Automation framework will automatically extract the parameters from the CMDLet and will pass it to its inherited base.
    /// These pararmeters are to be added in the command line for legacy ncache.exe/management tools(dotnet core dlls).
    /// This class will be used by NCache Management Tools and corresponding CMDLets 
    /// to parse, create and execute their corrsponding command line.
    /// </summary>
    public class CreateClientCacheParameters : ParameterBase
    {
        /// <summary>
        /// Backs CacheName and holds the lowercased form of whatever was assigned.
        /// </summary>
        string _cacheId = string.Empty;
        string _clientCacheId = string.Empty;
        string _server = string.Empty;
        string _path = string.Empty;
        /// <summary>
        /// Null means no port was given; the 9803 default named in the help text is not stored
        /// here.
        /// </summary>
        int? _port;
        /// <summary>
        /// Null when no size is given; the 1024 MB default from the help is not filled in.
        /// </summary>
        long? _cacheSize;
        /// <summary>
        /// Null when omitted, rather than the 15 seconds the help names.
        /// </summary>
        int? _cleanupInterval;
        /// <summary>
        /// Kept as free text; a value such as true stays a string and is not parsed into a bool
        /// here.
        /// </summary>
        string _eviction;
        /// <summary>
        /// Starts true, so the default applies when the switch is omitted. Turning it off needs an
        /// explicit -UpdateServerConfig:$false, because naming a switch alone sets it to true.
        /// </summary>
        bool _updateServerConfig = true;
        bool _IsOptimistic;
        /// <summary>
        /// False unless the InProc switch is given, which gives the out-of-process default
        /// described in the help text.
        /// </summary>
        bool _inProc;
        /// <summary>
        /// A percentage of freed room, per the help text, at which reloading starts; it is 20 when
        /// not supplied.
        /// </summary>
        int _datareloadthrehsold = 20;
        /// <summary>
        /// Backs DataFormat; it stays null until code assigns it.
        /// </summary>
        ClientCacheFormat? _clientCacheFormat;
        /// <summary>
        /// Backs Type; it is null when omitted, even though the help names regular as the default.
        /// </summary>
        ClientCacheType? _type;
        /// <summary>
        /// False unless the switch is given.
        /// </summary>
        bool _failQueryOnPartialDataset;
        /// <summary>
        /// False unless the switch is given, which keeps fallback to the clustered cache on by
        /// default.
        /// </summary>
        bool _disableL2FallbackOnMiss;
        #region Members

        /// Name of cache with which cache will be registered.
        /// This is a positional parameter.

        [Parameter(Position = 0,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the clustered cache name. A clustered cache must be specified for creating a client cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            // Lowercases the name with the culture-sensitive ToLower, so MyCache is stored as
            // mycache. A null assigned directly from code throws NullReferenceException, while the
            // binder's ValidateNotNullOrEmpty rejects null and empty values before the setter
            // runs.
            set { _cacheId = value.ToLower(); }
        }

        /// <summary>
        /// Bound only by property name, not from a piped value.
        /// </summary>
        [Parameter(Mandatory = false,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = false,
          HelpMessage = "Specifies the path of the cache source config which will be configured."
        )]
        [CLIArgument("", "path", "Specifies the path of the cache source config which will be configured.", false, false)]
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// Mandatory for the cmdlet, so PowerShell asks for a value when none is bound.
        /// </summary>
        [Parameter(Mandatory = true,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = false,
          HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine."
        )]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }
        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the type of client cache. Possible values are\n\ti.\tregular (default)\n\tii.\tfulldata"
            )]
        [CLIArgument("cct", "client-cache-type", "Specifies the type of client cache. Possible values are\n\ti.\tregular (default)\n\tii.\tfulldata", false, false)]
        public ClientCacheType? Type
        {
            get { return _type; }
            // Stored as given; the regular default the help text describes is not set here.
            set { _type = value; }
        }
        [Parameter(
          Mandatory = false,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = false,
          HelpMessage = "Throw an exception when querying a partially loaded dataset in the client cache(Full-Data), with no fallback to the clustered cache."
        )]
        [CLIArgument("sqlquery", "failQueryOnPartialDataset", "Throw an exception when querying a partially loaded dataset in the client cache(Full-Data), with no fallback to the clustered cache.", false, false)]
        public SwitchParameter FailQueryOnPartialDataset
        {
            get { return _failQueryOnPartialDataset; }
            set { _failQueryOnPartialDataset = value; }
        }

        [Parameter(
          Mandatory = false,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = false,
          HelpMessage = "Return a cache miss for any key not found in the client cache(Full-Data), with no fallback to the clustered cache."
        )]
        [CLIArgument("l2fallback", "disableL2FallbackOnMiss", "Return a cache miss for any key not found in the client cache(Full-Data), with no fallback to the clustered cache.", false, false)]
        public SwitchParameter DisableL2FallbackOnMiss
        {
            get { return _disableL2FallbackOnMiss; }
            set { _disableL2FallbackOnMiss = value; }
        }
        /// <summary>
        /// Nullable, so an omitted port stays null and 0 remains a distinct value that was set
        /// explicitly.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803." 
            )]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]
        public int? Port
        {
            get { return _port; }
            set { _port = value; }
        }


        [Parameter(
          Mandatory = false,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = false,
          HelpMessage = "Specifies the size(MB) of the cache to be created, default size is 1024 MB."
        )]
        [CLIArgument("", "size", "Specifies the cache size (MB) allocated to the client cache. Default value is 1024 MB.", false, false)]
        public long? Size
        {
            get { return _cacheSize; }
            set { _cacheSize = value; }
        }
        /// <summary>
        /// The setter does not check for true or false; any string is stored.
        /// </summary>
        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies whether the client cache evicts items when it is full (true) or not (false)." 
            )]
        [CLIArgument("ev", "eviction", "Specifies whether the client cache evicts items when it is full (true) or not (false).", false, false)]
        public string Eviction
        {
            set { _eviction = value; }
            get { return _eviction; }
        }
        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the time interval (seconds) after which cache cleanup is called. Default clean-interval is 15 (seconds)")]
        [CLIArgument("ci", "cleanup-interval", "Specifies the time interval (seconds) after which cache cleanup is called. Default clean-interval is 15 (seconds)", false, false)]
        public int? CleanupInterval
        {
            get { return _cleanupInterval; }
            set { _cleanupInterval = value; }
        }
        [Parameter(
          Mandatory = false,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = false,
          HelpMessage = "Specifies whether to update the client-nodes sections of server node(s) of the specified cluster. The default value is true. (Useful when cluster nodes and clients are in different networks)"
      )]
        [CLIArgument("usc", "update-server-config", "Specifies whether to update the client-nodes sections of server node(s) of the specified cluster. The default value is true. (Useful when cluster nodes and clients are in different networks)", false, false)]
        public SwitchParameter UpdateServerConfig
        {
            // SwitchParameter converts implicitly to bool, so only whether the switch is present
            // is stored, replacing the starting value true.
            set { _updateServerConfig = value; }

            get { return _updateServerConfig; }
        }

        [Parameter(
          Mandatory = false,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = false,
          HelpMessage = " Specifies whether the client cache is inProc or outProc. Default value is outProc"
          
      )]
        [CLIArgument("i", "inproc", " Specifies whether the client cache is inProc or outProc. Default value is outProc", false, false)]
        public SwitchParameter InProc
        {
            get { return _inProc; }
            set { _inProc = value; }
        }

        /// <summary>
        /// Has no Parameter or CLIArgument attribute, so PowerShell does not bind it and it has no
        /// command-line name; only code assigns it.
        /// </summary>
        public ClientCacheFormat? DataFormat
        {
            set { _clientCacheFormat = value; }

            get { return _clientCacheFormat; }

        }

        [Parameter(
          Mandatory = false,
          ValueFromPipelineByPropertyName = true,
          ValueFromPipeline = false,
          HelpMessage = "This value determines when the system should attempt to resync the data types that lost data due to eviction. Once the specified percentage of room is created in the cache, the system will reload the data for the affected data types."
      )]
        [CLIArgument("drt", "data-reload-threshold", "This value determines when the system should attempt to resync the data types that lost data due to eviction. Once the specified percentage of room is created in the cache, the system will reload the data for the affected data types.", false, false)]
        public int DataReloadThreshold
        {
            get { return _datareloadthrehsold; }
            // Stored with no range check; for example, 20 means a reload once 20 percent of the
            // space is free.
            set { _datareloadthrehsold = value; }
        }
        #endregion

        /// <summary>
        /// Constructor of CreateClientCacheParameters class
        /// </summary>
        public CreateClientCacheParameters()
        {
            //Default constructor
        }

    }

}
