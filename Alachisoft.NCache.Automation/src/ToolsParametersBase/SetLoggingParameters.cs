/*
 * Apart from the cache name, every property here is a reference type or a nullable type, so null
 * marks each value the caller left out.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters for switching the logging of a cache, or of its clients, on or off and choosing
    /// its level. Unset values leave the configuration as it is.
    /// </summary>
    public class SetLoggingParameters : ParameterBase
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("", "cache-name", "Specifies the name of the cache.", null, true)]
        public string CacheName { get; set; }

        /// <summary>
        /// A string rather than a bool, so the text true or false is passed on as written and null
        /// stays distinct from both.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies true to enable logging or false to disable it.")]
        [CLIArgument("e", "enable", "Specifies true to enable logging or false to disable it.", null, false)]
        public string Enable { get; set; }

        /// <summary>
        /// Nullable, so an omitted level is null instead of the enum's first member.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the logging level: Error or Detail.")]
        [CLIArgument("l", "level", "Specifies the logging level: Error or Detail.", null, false)]
        public LogLevelParam? Level { get; set; }

        /// <summary>
        /// Null when omitted; the help text names Cache as the default in that case.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies whose logging is set: Cache (the default) or Client.")]
        [CLIArgument("t", "type", "Specifies whose logging is set: Cache (the default) or Client.", null, false)]
        public LoggingType? Type { get; set; }

        /// <summary>
        /// Null rather than empty when omitted, since the auto-property has no initialiser.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies a server where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server where the NCache service is running. The default is the local machine.", null, false)]
        public string Server { get; set; }

        /// <summary>
        /// An int? rather than the -1 marker used elsewhere, so null means no port was given and
        /// the port from the service settings applies, as the help text says.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the management port of the NCache service. The default is the port of this machine's service settings.")]
        [CLIArgument("p", "port", "Specifies the management port of the NCache service. The default is the port of this machine's service settings.", null, false)]
        public int? Port { get; set; }
    }
}
