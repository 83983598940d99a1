/*
 * Holds the Server and Port inputs for Send-Heartbeat, each bound either as a PowerShell parameter
 * or as a command-line switch. Server starts empty and Port starts at 8250, so both can be left
 * out.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class SendForcedHeartbeatBase : ParameterBase
    {
        private string _server = string.Empty;
        private int _managementPort = 8250; // Default port for management operations

        /// <summary>
        /// When set through PowerShell, an empty value is rejected, while leaving the parameter out
        /// keeps the empty default.
        /// </summary>
        [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", null, false)]
        [ValidateNotNullOrEmpty]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// No range check is done, so any int reaches the RPC service's Port unchanged.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 8250.", null, false)]
        public int Port
        {
            get { return _managementPort; }
            set { _managementPort = value; }
        }
    }
}
