/*
 * Binds a setting name, its value and optional target servers, from PowerShell or from CLI
 * arguments.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters for applying one service setting on the given servers; no server means the local machine.
    /// </summary>
    public class AddNCServiceConfigSettingParameters : ParameterBase
    {
        /// <summary>
        /// Position 0 lets the name come first unnamed, and the value may follow at position 1.
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the name of the service setting.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("k", "key", "Specifies the name of the service setting.", null, true)]
        public string Key { get; set; }

        [Parameter(Mandatory = true, Position = 1, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the value of the service setting.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("v", "value", "Specifies the value of the service setting.", null, false)]
        public string Value { get; set; }

        /// <summary>
        /// Unlike the other properties of this kind, Server has no initializer, so it is null
        /// rather than empty when omitted.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the servers, separated by commas, where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies the servers, separated by commas, where the NCache service is running. The default is the local machine.", null, false)]
        public string Server { get; set; }
    }
}
