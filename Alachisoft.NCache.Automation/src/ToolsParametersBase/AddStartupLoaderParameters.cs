/*
 * Holds the options of a cmdlet that sets up a cache's startup loader and refresher. Each property
 * carries both a PowerShell Parameter attribute and a CLIArgument attribute, so the same class
 * binds from a cmdlet call or from command-line switches. Cache name, assembly path and loader
 * class are mandatory. The rest fall back to their field initialisers or type defaults: empty
 * strings, zero retries, a 15-minute refresh interval, absent switches and a port of -1.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>Parameters for configuring a cache's startup loader and refresher from a provider assembly.</summary>
    public class AddStartupLoaderParameters : ParameterBase
    {
        /// <summary>
        /// Position 0 and ValueFromPipeline let the cache name come as the first unnamed argument
        /// or as a piped string, and ValidateNotNullOrEmpty rejects an empty one before the setter
        /// runs.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName { get => _cacheId; set => _cacheId = value; }
        private string _cacheId = string.Empty;

        /// <summary>
        /// Mandatory and named only, since it has no Position; the path is kept as given and
        /// nothing here checks that the file exists.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the path of the assembly which will be configured as a startup loader.")]
        [CLIArgument("ap", "assembly-path", "Specifies the path of the assembly which will be configured as a startup loader.", false, false)]
        public string AssemblyPath { get => _assemblyPath; set => _assemblyPath = value; }
        private string _assemblyPath = string.Empty;

        /// <summary>
        /// Takes the full name of the loader type, namespace included, which is looked for inside
        /// the assembly at AssemblyPath.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the fully qualified class which implements ICacheLoader.")]
        [CLIArgument("c", "class", "Specifies the fully qualified class from the startup loader assembly which implements ICacheLoader.", false, false)]
        public string Class { get => _class; set => _class = value; }
        private string _class = string.Empty;

        /// <summary>"key1=value1$key2=value2"; null when none are given.</summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the list of the parameters passed to the startup loader.")]
        [CLIArgument("", "parameters", "Specifies the list of the parameters passed to the startup loader ('$'separated) e.g. key1=value1'$'key2=value2'$'....", false, false)]
        public string Parameters { get; set; }

        /// <summary>
        /// Auto-property with no initialiser, so it is 0 when the caller leaves it out.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the number of retries if loading fails.")]
        [CLIArgument("r", "retries", "Specifies the number of retries if loading fails.", false, false)]
        public int Retries { get; set; }

        /// <summary>
        /// Counts seconds, unlike RefreshInterval, which counts minutes; it is 0 when left out.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the interval in seconds between two retries.")]
        [CLIArgument("ri", "retry-interval", "Specifies the interval in seconds between two retries.", false, false)]
        public int RetryInterval { get; set; }

        /// <summary>Minutes between two polls for the datasets to refresh, 1 to 3600.</summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the interval in minutes after which the refresher polls for datasets to refresh, from 1 to 3600.")]
        [CLIArgument("rfi", "refresh-interval", "Specifies the interval in minutes after which the refresher polls for datasets to refresh.", false, false)]
        public int RefreshInterval { get => _refreshInterval; set => _refreshInterval = value; }
        /// <summary>
        /// Starts at 15, inside the 1 to 3600 range, so a call that omits the interval still
        /// carries a value in range.
        /// </summary>
        private int _refreshInterval = 15;

        /// <summary>
        /// A SwitchParameter is false unless the switch is named, so polling stays off by default.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies that the refresher polls the data source for the datasets to refresh.")]
        [CLIArgument("pdr", "poll-for-datasets-to-refresh", "Specifies that the refresher polls the data source for the datasets to refresh.", false, false)]
        public SwitchParameter PollForDatasetsToRefresh { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies that no assembly is deployed.")]
        [CLIArgument("nd", "no-deploy", "Specify if no assembly should be deployed.", false, false)]
        public SwitchParameter NoDeploy { get; set; }

        /// <summary>
        /// Optional, unlike AssemblyPath, and empty when not given.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the path of the assemblies the startup loader depends on.")]
        [CLIArgument("dap", "dependent-assembly-path", "Specifies the dependent assembly path.", false, false)]
        public string DependentAssemblyPath { get => _dependentAssemblyPath; set => _dependentAssemblyPath = value; }
        private string _dependentAssemblyPath = string.Empty;

        /// <summary>
        /// Left empty when omitted, which the help text describes as the local machine.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string Server { get => _server; set => _server = value; }
        private string _server = string.Empty;

        /// <summary>-1 means no port was given; the cmdlet then takes the transport's default.</summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]
        public int Port { get => _port; set => _port = value; }
        private int _port = -1;
    }
}
