/*
 * Holds the options for removing one named dataset from a cache's loader and refresher, with an
 * optional server and port.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>Parameters for removing a dataset from a cache's loader and refresher.</summary>
    public class RemoveDatasetParameters : ParameterBase
    {
        /// <summary>
        /// No Position, so the dataset must be passed by name.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the name of the dataset to remove.")]
        [CLIArgument("d", "dataset", "Specifies the name of the dataset to remove.", false, false)]
        public string Dataset { get => _dataset; set => _dataset = value; }
        /// <summary>
        /// Starts empty, and because the property is mandatory, binding sets it before the cmdlet
        /// runs.
        /// </summary>
        private string _dataset = string.Empty;

        /// <summary>
        /// Also named only: neither mandatory value here is positional or takes a whole piped
        /// object, only a matching property name.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the name of the cache.")]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName { get => _cacheId; set => _cacheId = value; }
        private string _cacheId = string.Empty;

        /// <summary>
        /// Empty when omitted, which the help text describes as the local machine.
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
