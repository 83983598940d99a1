using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameter set for Add-CacheSecurity; the cache, server and port shown here select the node
    /// whose stored configuration is read, changed and pushed back.
    /// </summary>
    public class ConfigureCacheSecurityParameters : UpdateSecurityParametersBase
    {
        private string _cacheId = string.Empty;

        /// <summary>
        /// Mandatory and positional, so the cache name can be piped in or given first; every task
        /// rejects an empty name before contacting a server.
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the target cache to enable security.")]
        [Argument("", "")]
        public string Name
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }

        /// <summary>
        /// Starts empty, and the enable and disable tasks stop with an error while it stays empty,
        /// so a server has to be supplied.
        /// </summary>
        private string _server = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = " Specifies a server name where the NCache service is running and a cache with the specified cache-name is registered.The default is the local machine.")]
        [Argument("/s", "/server", "-s", "--server")]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// Callers that set this to zero get 8250 back from the enable and disable tasks before
        /// they connect.
        /// </summary>
        private int _port = 8250;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port if the server channel is not using the default port.")]
        [Argument("/ps", "/port", "-ps", "--port")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        private string _userName = string.Empty;

        private string _nodeUserName = string.Empty;


    }
}
