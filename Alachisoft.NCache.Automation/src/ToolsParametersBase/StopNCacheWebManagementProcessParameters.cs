/*
 * Holds the server name and management port for stopping the web management process, bindable both
 * by PowerShell and by the command-line argument parser.
 */
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class StopNCacheWebManagementProcessParameters : ParameterBase
    {
        /// <summary>
        /// Stays empty unless one of the two binders sets a server.
        /// </summary>
        private string _serverName = "";

        [Argument("/s", "/server", "-s", "--server")]
        [Parameter(Position = 1, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        public string Server
        {
            get { return _serverName; }
            set { _serverName = value; }
        }

        /// <summary>
        /// Holds 8250 unless a port is supplied through either binder.
        /// </summary>
        private int _managementPort = 8250;

        [Argument("/p", "/port", "-p", "--port")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the port if the server channel is not using the default port.")]
        public int Port
        {
            get { return _managementPort; }
            set { _managementPort = value; }
        }
    }
}
