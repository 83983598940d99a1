/*
 * Holds the inputs for removing a client node from a cache: a mandatory cache name, server and
 * client node, plus an optional port and a Force switch. Each property wraps a private field, and
 * Force stores a bool behind a SwitchParameter. Only CacheName is positional and accepts whole
 * pipeline objects.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class RemoveClientNodeParameter : ParameterBase
    {
        string _cacheId = string.Empty;
        /// <summary>
        /// Backs the ClientNode property despite its name.
        /// </summary>
        string _clientCacheId = string.Empty;
        /// <summary>
        /// Stays -1 until a Port value is bound.
        /// </summary>
        int _port = -1;
        string _server = string.Empty;
        private int _cacheSize = 0;
        private bool _force = false;



        /// <summary>
        /// Position 0 and ValueFromPipeline let the cache name be given first or piped in as a
        /// string; ValidateNotNullOrEmpty rejects an empty name before the setter runs.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies id of cache registered on the server. The cache with this id is unregistered on the server.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }

        /// <summary>
        /// Mandatory, so PowerShell prompts for it when absent, and it binds only from a Server
        /// property on piped objects.
        /// </summary>
        [Parameter(
             ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            Mandatory = true,
        HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running and a cache with the specified cache-name is registered. Cache configuration is copied from this server to the destination server. The default is the local machine.", null, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// Mandatory but without ValidateNotNullOrEmpty; ValueFromPipeline is left at its default
        /// of false.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipelineByPropertyName = true,
        HelpMessage = "Specifies a client node (node to be added as client node) where the NCache service is running.")]
        [CLIArgument("", "client-node", "Specifies a client node where the NCache service is running.", null, false)]
        public string ClientNode
        {
            get { return _clientCacheId; }
            set { _clientCacheId = value; }
        }

        /// <summary>
        /// Optional; a bound int replaces the -1 default with no range check.
        /// </summary>
        [Parameter(
            ValueFromPipelineByPropertyName = true,
        HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 8250.", null, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// The setter casts the SwitchParameter to bool and the getter converts back, so Force is
        /// false unless -Force is given.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies forceful removal of a client mode.")]
        [CLIArgument("f", "force", "Specifies forceful removal of a client mode.", false, false)]
        public SwitchParameter Force
        {
            get { return _force; }
            set { _force = (bool)value; }
        }
    }
}
