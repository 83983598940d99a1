/*
 * Holds the inputs for removing a registered cache: its name, the server and port to contact, and
 * a force switch. GracefulStop is a plain bool property with no Parameter or CLIArgument
 * attribute. Command-line binding therefore never sets it, and it stays false unless code assigns
 * it.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class RemoveCacheParameters : ParameterBase
    {
        /// <summary>
        /// Mandatory, positional, and accepting the pipeline value itself, so a piped cache name
        /// binds directly to it.
        /// </summary>
        [Parameter(Position = 0,
                Mandatory = true,
                ValueFromPipelineByPropertyName = true,
                ValueFromPipeline = true,
                HelpMessage = " Specifies name of Clustered Cache to be removed.Cache must exist on source server.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("n",
                    "name",
                    "Specifies the name of the cache.",
                    false,
                    true)]
        public string Name { get => _cacheId; set => _cacheId = value; }
        private string _cacheId = string.Empty;


        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s",
                     "server",
                     "Specifies a server name where the NCache service is running. The default is the local machine.",
                     null,
                     false)]
        public string Server { get => _server; set => _server = value; }
        private string _server = string.Empty;


        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p",
                    "port",
                    "Specifies the port on which NCache server is listening. Default port is 9803.",
                    null,
                    false)]
        public int Port { get => _port; set => _port = value; }
        /// <summary>
        /// Reads -1 when -Port is omitted, so code using Port must handle -1 itself.
        /// </summary>
        private int _port = -1;

        /// <summary>
        /// Has no Parameter attribute, so PowerShell never binds it from the command line. Only
        /// code can change it from false.
        /// </summary>
        public bool GracefulStop { get => isGracefulStop; set => isGracefulStop = value; }
        bool isGracefulStop = false;


        /// <summary>
        /// The presence of -Force sets the bool field to true through SwitchParameter's implicit
        /// conversion.
        /// </summary>
        [Parameter(Mandatory = false,
                        ValueFromPipelineByPropertyName = true,
                        ValueFromPipeline = false,
                        HelpMessage = "Specifies forceful removal of a registered cache.")]
        [CLIArgument("f",
                     "force",
                     "Specifies forceful removal of a registered cache.",
                     null,
                     false)]
        public SwitchParameter Force { get => _force; set => _force = value; }

        private bool _force;
    }
}
