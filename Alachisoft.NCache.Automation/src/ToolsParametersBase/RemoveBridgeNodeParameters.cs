/*
 * Carries the inputs for taking one server out of a named bridge: the server to remove, the bridge
 * name and the bridge service port. Server and Name are both mandatory, and Name is positional at
 * 0. Every property binds from pipeline input only by property name.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class RemoveBridgeNodeParameters : ParameterBase
    {
        /// <summary>
        /// Required, but unlike Name it has no ValidateNotNullOrEmpty. The mandatory flag alone
        /// still refuses an empty string.
        /// </summary>
        [Parameter(Mandatory = true,
                        ValueFromPipelineByPropertyName = true,
                        ValueFromPipeline = false,
                        HelpMessage = "Specifies a server name where the NCache bridge service is running and a bridge with the specified bridge-name is registered. This server will be removed from specified bridge.")]
        [CLIArgument("s",
                        "server",
                        "Specifies a server name where the NCache bridge service is running and a bridge with the specified bridge-name is registered. This server will be removed from specified bridge.",
                        null,
                        false)]
        public string Server { get => _server; set => _server = value; }
        private string _server = string.Empty;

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
        /// <summary>
        /// Starts as an empty string, but it cannot stay empty once bound, because the mandatory
        /// flag and ValidateNotNullOrEmpty both refuse empty input.
        /// </summary>
        private string _bridgeId = "";

        [Parameter(Mandatory = false,
                        ValueFromPipelineByPropertyName = true,
                        ValueFromPipeline = false,
                        HelpMessage = "Specifies the port on which NCache Bridge service is listening. Default port is 9817.")]
        [CLIArgument("p",
                     "port",
                     "Specifies the port on which NCache Bridge service is listening. Default port is 9817.",
                     null,
                     false)]
        public int Port { get => port; set => port = value; }
        /// <summary>
        /// Reads -1 when -Port is omitted; no bridge service port is assigned as a default in this
        /// class.
        /// </summary>
        private int port = -1;
    }
}
