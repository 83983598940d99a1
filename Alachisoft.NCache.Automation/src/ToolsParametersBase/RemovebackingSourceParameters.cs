/*
 * Holds the inputs for removing a backing source from a cache: the cache name, the read-through
 * and write-through flags, the provider name, and the server and port. Only CacheName is
 * mandatory; it is positional and also binds from a piped value. The two switches are independent,
 * so both, either or neither may be set. Nothing in this class requires one of them.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class RemovebackingSourceParameters : ParameterBase
    {
        [Parameter(Position = 0,
                   Mandatory = true,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = true,
                   HelpMessage = " Specifies the name of the cache for which backing source will be removed.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn",
                    "cache-name",
                    "Specifies the name of the cache.",
                    false,
                    true)]
        public string CacheName { get => _cacheId; set => _cacheId = value; }
        /// <summary>
        /// The mandatory flag and ValidateNotNullOrEmpty both refuse an empty name, so the empty
        /// initial value is never what a bound command sees.
        /// </summary>
        private string _cacheId = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies if provided backing source is configured for ReadThru.")]
        [CLIArgument("r",
                     "readthru",
                     "Specifies if provided backing source is configured for ReadThru.",
                     false,
                     false)]
        public SwitchParameter ReadThru { get => _readthru; set => _readthru = value; }
        /// <summary>
        /// False unless -ReadThru is present; SwitchParameter converts implicitly into this bool.
        /// </summary>
        private bool _readthru;

        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies if provided backing source is configured for WriteThru.")]
        [CLIArgument("w",
                     "writethru",
                     "Specifies if provided backing source is configured for WriteThru.",
                     false,
                     false)]
        public SwitchParameter WriteThru { get => _writethru; set => _writethru = value; }
        /// <summary>
        /// Set on its own, separately from ReadThru, through the same implicit conversion. False
        /// when absent.
        /// </summary>
        private bool _writethru;

        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s",
                     "server",
                     "Specifies a server name where the NCache service is running. The default is the local machine.",
                     null,
                     false)]
        public string Server { get => _server; set => _server = value; }
        private string _server = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true,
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

        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies the provider name.")]
        [CLIArgument("pn",
                     "provider-name",
                     "Specifies the provider name.",
                     null,
                     false)]
        public string ProviderName { get => _providorName; set => _providorName = value; }
        /// <summary>
        /// Optional. When omitted, the provider name is an empty string, and no non-empty check
        /// applies even when it is supplied.
        /// </summary>
        private string _providorName = string.Empty;
    }
}
