/*
 * Names a bridge to remove, with an optional server and port for reaching the bridge service. Only
 * Name is mandatory and positional. Server and Port keep their initial values when omitted.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class RemoveBridgeParameters : ParameterBase
    {
        /// <summary>
        /// Optional and without ValidateNotNullOrEmpty, so an omitted or empty value leaves an
        /// empty string for the caller to interpret.
        /// </summary>
        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies a server name where the NCache bridge service is running.")]
        [CLIArgument("s",
                     "server",
                     "Specifies a server name where the NCache bridge service is running.",
                     null,
                     false)]
        public string Server { get => _server; set => _server = value; }
        private string _server = string.Empty;


        /// <summary>
        /// Mandatory and at position 0, so the bridge name can be passed first without naming the
        /// parameter. Empty input is refused.
        /// </summary>
        [Parameter(Position = 0,
                Mandatory = true,
                ValueFromPipelineByPropertyName = true,
                ValueFromPipeline = false,
                HelpMessage = "Specifies the Bridge ID to be used.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("n",
                    "name",
                    "Specifies the name of the bridge.",
                    false,
                    true)]
        public string Name { get => _bridgeId; set => _bridgeId = value; }
        private string _bridgeId = "";

        [Parameter(Mandatory = false,
                        ValueFromPipelineByPropertyName = true,
                        ValueFromPipeline = false,
                        HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p",
                    "port",
                    "Specifies the port on which NCache Bridge service is listening. Default port is 9817.",
                    null,
                    false)]
        public int Port { get => port; set => port = value; }
        /// <summary>
        /// Reads -1 when omitted; neither port number quoted in the two help texts is assigned
        /// here.
        /// </summary>
        private int port = -1;
    }
}
