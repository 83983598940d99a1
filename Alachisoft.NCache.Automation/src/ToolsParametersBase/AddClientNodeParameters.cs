/*
 * Holds the inputs for adding a client node to a cache. Each public property wraps a private field
 * and carries both a PowerShell Parameter attribute and a CLIArgument attribute that gives it
 * short and long names, such as "cn" and "cache-name". CacheName, Server and ClientNode are
 * mandatory, so PowerShell prompts for them when they are absent. Port and the two switches are
 * optional and keep their field defaults. ClientBindingIp has no Parameter attribute, so only code
 * can set it.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddClientNodeParameters : ParameterBase
    {
        /// <summary>
        /// Protected, so derived classes can read the flag directly instead of going through the
        /// UpdateServerConfig switch; it starts false.
        /// </summary>
        protected bool _updateServerConfig;
        private bool _acquireServerMapping;
        private string _cacheId = string.Empty;
        /// <summary>
        /// Stays -1 until a Port value is bound; any int is stored exactly as given, and nothing
        /// here checks its range.
        /// </summary>
        private int _port = -1;
        private string _server = string.Empty;
        private string _clientNode = string.Empty;
        private string _bindingAddress = string.Empty;

        /// <summary>
        /// Position 0 lets the cache name be passed as the first unnamed argument, and
        /// ValueFromPipeline lets a piped string bind here directly. ValidateNotNullOrEmpty rejects
        /// a null or empty value before the setter runs.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = " Specifies name of clustered cache to which client node is to be added. Cache must exist on source server.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }

        /// <summary>
        /// Mandatory, so PowerShell prompts for a server when none is given. ValueFromPipeline is
        /// false, so it binds only from a Server property on piped objects.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")] 
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", null, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// Mandatory and validated as non-empty, and it binds only by property name from piped
        /// objects.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies a client node (node to be added as client node) where the NCache service is running.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("", "client-node", "Specifies a client node where the NCache service is running.", null, false)]
        public string ClientNode
        {
            get { return _clientNode; }
            set { _clientNode = value; }
        }

        [Parameter(
            ValueFromPipelineByPropertyName = true, 
            ValueFromPipeline = false,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 8250.", null, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// Has no Parameter attribute, so cmdlet binding never sets it; it stays the empty string
        /// unless code assigns a value.
        /// </summary>
        public string ClientBindingIp
        {
            get { return _bindingAddress; }
            set { _bindingAddress = value; }
        }

        /// <summary>
        /// Exposed as a SwitchParameter but stored as a bool. The setter casts the switch to bool,
        /// and the getter's bool converts back implicitly, so leaving out -UpdateServerConfig
        /// leaves the field false.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies whether to update the client-nodes sections of server node(s) of the specified cluster. The default value is true. (Useful when cluster nodes and clients are in different networks)")]
        [CLIArgument("usc", "update-server-config", "Specifies whether to update the client-nodes sections of server node(s) of the specified cluster. The default value is true. (Useful when cluster nodes and clients are in different networks)", false, false)]
        public SwitchParameter UpdateServerConfig
        {
            get { return _updateServerConfig; }
            set { _updateServerConfig = (bool)value; }
        }

        /// <summary>
        /// Uses the same bool-backed switch pattern as UpdateServerConfig, so it reads false unless
        /// the switch is supplied.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies whether to fetch the server mapping list from the server node(s).The default value is false.(Useful when cluster nodes and clients are in different networks)")]
        [CLIArgument("asm", "acquire-server-mapping", "Specifies whether to fetch the server mapping list from the server node(s).The default value is false.(Useful when cluster nodes and clients are in different networks)", false, false)]
        public SwitchParameter AcquireServerMapping
        {
            get { return _acquireServerMapping; }
            set { _acquireServerMapping = (bool)value; }
        }

    }
    
}
