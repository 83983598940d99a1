/*
 * Holds the inputs for adding another server to an existing bridge: the server that already hosts
 * it, the new server and the bridge name, plus an optional port. Each property passes straight
 * through to its field. All three strings are Mandatory, so a bound command always has them, while
 * Port keeps -1 until one is given.
 */
using Alachisoft.NCache.Automation.Util;
using System;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddBridgeNodeParameters : ParameterBase
    {
        private string _server = string.Empty;
        private string _newserver = String.Empty;
        private string _bridgeId = "";
        /// <summary>
        /// Starts at -1; Port has no validation, so any int passed in is stored as given.
        /// </summary>
        private int port = -1;
        
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Bridge Server is the node name or ip address of Bridge node")]
        [CLIArgument("es", "existing-server", "Specifies a server name where the NCache bridge service is running.", false, false)]
        public string ExistingServer
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// Mandatory but not positional, so the new server must always be named explicitly.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the server that has to be added as a bridge node.")]
        [CLIArgument("ns", "new-server", "Specifies a server name where a bridge with the specified bridge-name needs to be registered. The bridge configuration is copied from the source server name to this server.", false, false)]
        public string NewServer
        {
            get { return _newserver; }
            set { _newserver = value; }
        }

        /// <summary>
        /// Position 0, so the first unnamed argument is taken as the bridge name.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the Bridge ID to be used.")]
        [ValidateNotNullOrEmpty()]
        [CLIArgument("n", "name", "Specifies the name of the bridge.", false, true)]
        public string Name
        {
            get { return _bridgeId; }
            set { _bridgeId = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache Bridge service is listening. Default port is 9817.", false, false)]
        public int Port
        {
            get { return port; }
            set { port = value; }
        }
    }
}
