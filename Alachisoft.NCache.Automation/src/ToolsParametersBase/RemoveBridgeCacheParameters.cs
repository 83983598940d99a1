/*
 * Holds the inputs for removing a cache from a bridge: the bridge server, the full cache name, the
 * bridge name, a force switch and the port. Server, CacheFullName and Name are all mandatory. Name
 * is also positional, so the bridge name can come first without naming the parameter. None of
 * these properties accepts a piped value directly; a piped object can fill them only through
 * matching property names.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class RemoveBridgeCacheParameters : ParameterBase
    {
        [Parameter(Mandatory = true,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Bridge Server is the node name or ip address of Bridge node")]
        [CLIArgument("s",
                        "server",
                        "Bridge Server is the node name or ip address of Bridge node",
                        null,
                        false)]
        public string Server { get => _bridgeServer; set => _bridgeServer = value; }
        /// <summary>
        /// Starts empty, but because the parameter is mandatory, PowerShell binds or prompts for a
        /// value before the command runs.
        /// </summary>
        private string _bridgeServer = string.Empty;


        [Parameter(Mandatory = true,
                        ValueFromPipelineByPropertyName = true,
                        ValueFromPipeline = false,
                        HelpMessage = "Specifies the clustered cache name with environment.")]
        [CLIArgument("cfn",
             "cache-full-name",
             "Specifies the clustered cache name with environment.",
             null,
             false)]
        public string CacheFullName { get => _cacheId; set => _cacheId = value; }
        private string _cacheId = string.Empty;

        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies forceful removal of cache from running bridge.")]
        [CLIArgument("f",
             "force",
             "Specifies forceful removal of cache from running bridge.",
             false,
             false)]
        public SwitchParameter Force { get => _force; set => _force = value; }

        /// <summary>
        /// False unless -Force appears; SwitchParameter converts implicitly into this bool.
        /// </summary>
        private bool _force;

        /// <summary>
        /// A mandatory string, so PowerShell refuses empty input on its own, and
        /// ValidateNotNullOrEmpty adds the same check.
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
        /// <summary>
        /// Declared without an access modifier, which makes it private like the other fields.
        /// </summary>
        string _bridgeId = string.Empty;

        [Parameter(Mandatory = false,
                        ValueFromPipelineByPropertyName = true,
                        ValueFromPipeline = false,
                        HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p",
                    "port",
                     "Specifies the port on which NCache server is listening. Default port is 9803.",
                     null,
                     false)]
        public int Port { get => port; set => port = value; }
        /// <summary>
        /// Reads -1 when -Port is omitted, so code using Port has to handle -1 itself.
        /// </summary>
        private int port = -1;
    }
}
