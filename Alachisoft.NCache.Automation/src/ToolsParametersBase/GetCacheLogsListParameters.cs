/*
 * Holds the server, port and cache name for a command that lists cache logs, each exposed as a
 * PowerShell parameter and a command-line option backed by a private field. Nothing is mandatory,
 * so omitted values read back as an empty server, port -1 and an empty cache name.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class GetCacheLogsListParameters : ParameterBase
    {
        private string _server = string.Empty;
        private string _cacheId = string.Empty;
        private int _port = -1;

        /// <summary>
        /// Unlike Port and CacheName, this does not bind from a same-named property of piped
        /// objects.
        /// </summary>
        [Parameter(ValueFromPipeline = true, HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.")]
        public string Server 
        { 
            get => _server;
            set => _server = value;
        }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.")]
        public int Port 
        { 
            // Returns -1 when no port was given, not the 9803 named in the help text.
            get => _port;
            set => _port = value;
        }

        /// <summary>
        /// Position 0 with non-empty validation means an explicit empty name is rejected, while an
        /// omitted one stays empty.
        /// </summary>
        [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }
    }
}
