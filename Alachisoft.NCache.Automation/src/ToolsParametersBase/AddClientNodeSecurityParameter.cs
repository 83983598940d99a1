/*
 * Collects the inputs for configuring credentials for a cache on a client node, and derives from
 * CommonParametersBase rather than ParameterBase. The cache name, node name, server and cache user
 * credentials are mandatory; the port and admin credentials are optional. The two PSCredential
 * properties are auto-properties with Credential attributes, while the other properties wrap
 * private fields.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddClientNodeSecurityParameter : CommonParametersBase
    {
        string _nodeName = string.Empty;
        string _cacheId = string.Empty;
        /// <summary>
        /// Starts at 8250 rather than -1, so an unbound Port still returns a concrete port number.
        /// </summary>
        int _port = 8250;
        string _server = string.Empty;


        /// <summary>
        /// Position 0 and ValueFromPipeline let the cache name come first without its parameter
        /// name or be piped in as a plain string. ValidateNotNullOrEmpty refuses an empty name.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the id/name of the cache for which security on the specified client node to be configured")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }


        /// <summary>
        /// Mandatory but with no validation attribute, and it binds only from a NodeName property
        /// on piped objects.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the IP address of the client node where the credentials configuration will take place.")]
        [CLIArgument("nn", "node-name", "Specifies the IP address of the client node where the credentials configuration will take place.", false, false)]
        public string NodeName
        {
            get { return _nodeName; }
            set { _nodeName = value; }
        }

        [Parameter(Mandatory = false, 
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 8250.", false, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        [Parameter(Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "servers", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// Credential() turns a plain user name into a PSCredential by prompting for the password.
        /// The property is mandatory and, like CacheName and AdminCredentials, also accepts whole
        /// pipeline objects.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the administrator account. To configure security on any node, administrative rights are required.")]

        [ValidateNotNullOrEmpty]
        [Credential()]
        public PSCredential CacheUserCredentials { get; set; }

        /// <summary>
        /// Optional, so the property stays null when not supplied; ValidateNotNullOrEmpty checks
        /// only values that are actually bound.
        /// </summary>
        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the administrator account. To configure security on any node, administrative rights are required.")]

        [ValidateNotNullOrEmpty]
        [Credential()]
        public PSCredential AdminCredentials { get; set; }
    }
}
