/*
 * Holds the values bound for starting a bridge, either from PowerShell by property name or from
 * the command line through the CLIArgument attributes. Only Name is mandatory. Server and Port
 * keep their field defaults when omitted.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters for starting a bridge: its name, and the servers of its bridge service (this
    /// machine when none is given).
    /// </summary>
    public class StartBridgeParameters : ParameterBase
    {
        /// <summary>
        /// The value is kept as one string, and nothing in this class splits a comma-separated
        /// list. An unbound value reads as an empty string.
        /// </summary>
        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies a server name, or a comma-separated list of them, where the NCache bridge service is running.")]
        [CLIArgument("s",
                     "server",
                     "Specifies a server name, or a comma-separated list of them, where the NCache bridge service is running.",
                     null,
                     false)]
        public string Server { get => _server; set => _server = value; }
        private string _server = string.Empty;

        /// <summary>
        /// Position 0 lets the name be given first without its parameter name.
        /// ValidateNotNullOrEmpty makes PowerShell reject an empty name before the cmdlet runs.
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
                        HelpMessage = "Specifies the port on which NCache Bridge service is listening. Default port is 9817.")]
        [CLIArgument("p",
                    "port",
                    "Specifies the port on which NCache Bridge service is listening. Default port is 9817.",
                    null,
                    false)]
        public int Port { get => port; set => port = value; }
        /// <summary>
        /// -1 stays here until a port is bound, which keeps an omitted port apart from any real
        /// port number.
        /// </summary>
        private int port = -1;
    }
}
