/*
 * Carries the target server and port for listing the clients connected to an NCache service; the
 * class stores the two values and nothing more.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class GetConnectedClientsParameters : ParameterBase
    {
        /// <summary>
        /// An empty server and port -1 remain when nothing is passed; the local machine and 9803
        /// defaults named in the help text are not applied in this class.
        /// </summary>
        private string _server = string.Empty;
        private int _port = -1;

        /// <summary>
        /// Server alone takes pipeline input by value, so a piped server name string binds here.
        /// </summary>
        [Parameter(ValueFromPipeline = true,
             HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string Server
        {
            set { _server = value; }
            get { return _server; }
        }
        [Parameter(ValueFromPipelineByPropertyName = true,
         HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]
        public int Port
        {
            set { _port = value; }
            get { return _port; }
        }
    }
}
