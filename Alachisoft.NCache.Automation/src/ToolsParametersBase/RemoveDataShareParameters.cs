/*
 * Holds the cache name, server and port for removing a cache source config from a cache. CacheName
 * is mandatory, positional, bindable from the pipeline and validated as non-empty. Server and Port
 * are optional and default to an empty string and -1.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class RemoveDataShareParameters : ParameterBase
    {
        private string _cacheId = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Stays -1 until a Port value is bound.
        /// </summary>
        private int _port = -1;




        /// <summary>
        /// Position 0 and ValueFromPipeline let the name be given first or piped as a string; an
        /// empty value is refused at binding.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the clustered cache name. A clustered cache must be specified for creating a client cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }



        /// <summary>
        /// Optional; when it is not bound, Server returns the empty string it started with.
        /// </summary>
        [Parameter(
        ValueFromPipelineByPropertyName = true,
        HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "  Specifies the NCache server IP.", null, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        [Parameter(
            ValueFromPipelineByPropertyName = true,
        HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 8250.", null, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
    }
}
