/*
 * Holds the options for removing a custom dependency provider from a cache by name, with an
 * optional server and port for reaching the NCache service.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>Parameters for removing a named custom dependency provider from a cache.</summary>
    public class RemoveCustomDependencyParameters : ParameterBase
    {
        /// <summary>
        /// Position 0 and ValueFromPipeline let the cache name be the first unnamed argument or a
        /// piped string; empty values fail validation before the setter runs.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
                   HelpMessage = "Specifies the name of the cache from which the custom dependency provider will be removed.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName { get => _cacheId; set => _cacheId = value; }
        private string _cacheId = string.Empty;

        /// <summary>
        /// No Position, so the provider name must be passed by name; like the cache name, it cannot
        /// be null or empty.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies the name of the custom dependency provider to remove.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("pn", "provider-name", "Specifies the name of the custom dependency provider to remove.", false, true)]
        public string ProviderName { get => _providerName; set => _providerName = value; }
        /// <summary>
        /// Starts empty, and because the property is mandatory, binding sets it before the cmdlet
        /// runs.
        /// </summary>
        private string _providerName = string.Empty;

        /// <summary>
        /// Optional; when omitted it keeps string.Empty, which the help text describes as the local
        /// machine.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", null, false)]
        public string Server { get => _server; set => _server = value; }
        private string _server = string.Empty;

        /// <summary>-1 means no port was given; the cmdlet then takes the transport's default.</summary>
        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", null, false)]
        public int Port { get => _port; set => _port = value; }
        private int _port = -1;
    }
}
