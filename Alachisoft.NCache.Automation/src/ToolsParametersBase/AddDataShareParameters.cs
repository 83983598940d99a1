/*
 * Holds the inputs for configuring a cache source config on a cache. The cache name and config
 * path are mandatory, while the server and port are optional. Each property wraps a private field
 * and binds from same-named properties of piped objects, never from whole pipeline objects. Each
 * also carries a CLIArgument attribute with its command-line names.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddDataShareParameters : ParameterBase
    {


        private string _cacheId = string.Empty;
        private string _path = string.Empty;
        private string _file = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Stays -1 until Port is bound; nothing here checks the range of a bound value.
        /// </summary>
        private int _port = -1;
        private bool _nodeploy = false;
        string _DeployAssemblyPath = string.Empty;

        /// <summary>
        /// Positional and mandatory, but with ValueFromPipeline false and no
        /// ValidateNotNullOrEmpty, unlike the cache-name properties of the remove commands.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the name of the cache.")]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }

        /// <summary>
        /// The CLIArgument short name is empty, so only the long name "config-path" is given. The
        /// path is stored unchecked.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the path of the cache source config which will be configured.")]
        [CLIArgument("", "config-path", "Specifies the path of the cache source config which will be configured.", false, false)]
        public string ConfigPath
        {
            get { return _path; }
            set { _path = value; }
        }


       

        /// <summary>
        /// Optional; an unbound Server keeps the empty-string default.
        /// </summary>
        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 8250.", false, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
    }
}
