/*
 * Holds the options for deleting one memory-dump file from a cache server: the server, the file
 * name as Get-MemoryDumpList lists it, the management port, and whether to skip confirmation.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>Parameters for removing one memory dump from a cache server's dump folder.</summary>
    public class RemoveMemoryDumpParameters : ParameterBase
    {
        private string _server = string.Empty;
        /// <summary>
        /// Starts at 9803 itself rather than -1, so an omitted port reaches the cmdlet already set
        /// to the default named in the help text.
        /// </summary>
        private int _managementPort = 9803;
        private string _fileName = string.Empty;
        /// <summary>
        /// Set through the Force setter, which turns the SwitchParameter into a plain bool that is
        /// false unless the switch is named.
        /// </summary>
        private bool _force;

        /// <summary>
        /// Mandatory and positional, so the local-machine default in the help text does not apply
        /// when binding in PowerShell; a piped string binds here.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", null, false)]
        public string Server { get => _server; set => _server = value; }

        /// <summary>
        /// Named only, and a null or empty name is rejected before the setter runs.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the name of the memory-dump file to remove, as Get-MemoryDumpList lists it.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("fn", "file-name", "Specifies the name of the memory-dump file to remove, as Get-MemoryDumpList lists it.", null, true)]
        public string FileName { get => _fileName; set => _fileName = value; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", null, false)]
        public int Port { get => _managementPort; set => _managementPort = value; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Removes the memory dump without asking for confirmation.")]
        [CLIArgument("f", "force", "Removes the memory dump without asking for confirmation.", null, false)]
        public SwitchParameter Force { get => _force; set => _force = value; }
    }
}
