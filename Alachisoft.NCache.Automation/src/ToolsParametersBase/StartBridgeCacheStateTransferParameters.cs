/*
 * Holds the values a state-transfer cmdlet binds, from PowerShell by property name or from the
 * command line through the CLIArgument attributes on the same properties. Name, SourceCache and
 * TargetCache are mandatory, and PowerShell rejects them when null or empty. Server and Port are
 * optional and keep their field defaults when not given. Each property reads and writes a private
 * field, so the defaults live on the fields.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters for a state transfer over a bridge: the bridge, its source and target caches,
    /// and a server of its bridge service.
    /// </summary>
    public class StartBridgeCacheStateTransferParameters : ParameterBase
    {
        /// <summary>
        /// When unbound, this reads as an empty string rather than null, because of the field
        /// initializer below.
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
        /// Position 0 lets the bridge name be passed first without its parameter name.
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

        /// <summary>
        /// The source and target are both mandatory and have no position, so each must be given by
        /// name.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the cache whose data is transferred, as the bridge knows it.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("sc", "source-cache", "Specifies the cache whose data is transferred, as the bridge knows it.")]
        public string SourceCache { get => _sourceCache; set => _sourceCache = value; }
        private string _sourceCache = string.Empty;

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the cache the data is transferred to, as the bridge knows it.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("tc", "target-cache", "Specifies the cache the data is transferred to, as the bridge knows it.")]
        public string TargetCache { get => _targetCache; set => _targetCache = value; }
        private string _targetCache = string.Empty;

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
        /// -1 stays in the field until a port is bound, so an omitted port can be told apart from
        /// any real port number.
        /// </summary>
        private int port = -1;
    }
}
