/*
 * Holds the options for recording a cache server's public IP address, where only the address
 * itself is mandatory.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Options of Set-CacheServerPublicIP: the public address to keep, the node (the local
    /// machine when none is given) and its management port (-1: the install's).
    /// </summary>
    public class SetPublicIPParam : ParameterBase
    {
        private string _publicIP = string.Empty;
        private string _server = string.Empty;
        private int _port = -1;

        /// <summary>
        /// Position 0 and ValueFromPipeline let the address be the first unnamed argument or a
        /// piped string; it is stored as text, and nothing here checks its address format.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
            HelpMessage = "Specifies the public IP address by which the cache server is reached from outside its network.")]
        [CLIArgument("ip", "public-ip", "Specifies the public IP address by which the cache server is reached from outside its network.", null, true)]
        public string PublicIP
        {
            get { return _publicIP; }
            set { _publicIP = value; }
        }

        /// <summary>
        /// Optional yet validated: an omitted server keeps string.Empty because validation runs
        /// only on bound values, while an explicitly empty one is rejected.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", null, false)]
        [ValidateNotNullOrEmpty]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// The help text speaks of 8250, but the backing field starts at -1, so an omitted port
        /// reaches the cmdlet as -1 rather than 8250.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 8250.", null, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
    }
}
