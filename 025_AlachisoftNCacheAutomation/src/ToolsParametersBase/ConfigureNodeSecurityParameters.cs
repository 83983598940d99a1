using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameter set for configuring security on a client node rather than on a cache.
    /// </summary>
    public class ConfigureNodeSecurityParameters : UpdateSecurityParametersBase
    {
        private string _nodeName = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the client node where security is to be configured.")]
        [Argument("/n", "/node-name", "-n", "--node-name")]
        public string NodeName
        {
            get { return _nodeName; }
            set { _nodeName = value; }
        }

        /// <summary>
        /// Unlike the cache parameter set, this port takes the short switch "/p" rather than "/ps".
        /// </summary>
        private int _port = 8250;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port if the server channel is not using the default port.")]
        [Argument("/p", "/port", "-p", "--port")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        private bool _writeToServiceConfig;

        /// <summary>
        /// A switch: given alone on the command line it turns on, and the Argument attribute
        /// defaults it to false.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies whether to write to service configurations.")]
        [Argument("/w", "/writetoservice", "-w", "--writetoservice", false)]
        public SwitchParameter WriteToServiceConfig
        {
            get { return _writeToServiceConfig; }
            set { _writeToServiceConfig = value; }
        }

        private string _cacheId = "";

        private string _admin = string.Empty;

    }
}
