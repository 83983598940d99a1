/*
 * Holds the options of a command that lists bridges: the server to ask, its port and whether to
 * print JSON. No option is mandatory. An omitted server stays empty, an omitted port reads back as
 * -1, and the JSON switch maps onto a bool field through the implicit SwitchParameter conversions.
 */
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class GetBridgesParameters : ParameterBase
    {
        private string _server = string.Empty;
        /// <summary>
        /// -1 is returned when no port is given, and neither port number quoted in the help texts
        /// is assigned here.
        /// </summary>
        private int port = -1;
        private bool _json;
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies a server name where the NCache bridge service is running.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache bridge service is running.", null, false)]
        public string Server
        {
            get
            {
                return _server;
            }
            set
            {
                _server = value;
            }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache Bridge service is listening. Default port is 9817.", null, false)]
        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        /// <summary>
        /// ValueFromPipeline is false, so the switch binds only by name or from a same-named
        /// property of piped objects.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, ValueFromPipeline = false , HelpMessage = "Json formatted output")]
        [CLIArgument("j", "json", "Json formatted output", false)]
        public SwitchParameter JSON
        {
            get 
            { 
                return _json; 
            }
            set 
            { 
                _json = value; 
            }
        }
    }
}
