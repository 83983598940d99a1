/*
 * Carries the inputs for fetching connection pooling statistics of one cache: the cache name, an
 * optional server and port, a no-logo switch and an output sink. Every member is an auto-property,
 * so the class holds values without any checks.
 */
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class GetPoolStatsParameters : ParameterBase
    {
        /// <summary>
        /// Position 0 lets the cache name be given first without its parameter name;
        /// ValueFromPipeline is false, so a piped object does not bind here by value.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the cache name for which the pooling statistics are to be fetched.")]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
             ValueFromPipeline = false,
             HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string Server { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Suppresses display of the logo banner.")]
        [CLIArgument("nl", "no-logo", "Suppresses display of the logo banner.", false, false)]
        public SwitchParameter NoLogo { get; set; }

        /// <summary>
        /// Initialised to -1 instead of 9803, so a missing port stays distinguishable from an
        /// explicit one.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
        ValueFromPipeline = false, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]
        public int Port { get; set; } = -1;

        /// <summary>
        /// OutputProvider has no Parameter or CLIArgument attribute, so neither binding path fills
        /// it; it is set only from code.
        /// </summary>
        public IOutputConsole OutputProvider { get; set; }
    }
}
