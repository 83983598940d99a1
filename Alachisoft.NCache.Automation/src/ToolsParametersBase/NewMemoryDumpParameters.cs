/*
 * Holds the inputs for capturing a memory dump of a process on an NCache server. The PowerShell
 * Parameter attributes bind these inputs for cmdlets, and the CLIArgument attributes describe the
 * same values for a command-line front end. Each public property only reads and writes its private
 * field, and nothing is checked or computed when a value is set. When an argument is omitted, the
 * field initializers supply the value that callers see.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class NewMemoryDumpParameters : ParameterBase
    {
        /// <summary>
        /// Mandatory and at position 0, so the server can be given first without naming the
        /// parameter. ValidateNotNullOrEmpty rejects an empty string before the setter runs, even
        /// though the field itself starts empty.
        /// </summary>
        [Parameter(Position = 0,
                   Mandatory = true,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = true,
                   HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("s",
                     "server",
                     "Specifies a server name where the NCache service is running. The default is the local machine.",
                     null,
                     false)]
        public string Server { get => _server; set => _server = value; }
        private string _server = string.Empty;


        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = true,
                   HelpMessage = "Specifies the ProcessId for which the dump is needs to be created on the server specified.")]
        [CLIArgument("pid",
                     "process-id",
                     "Specifies the ProcessId for which the dump is needs to be created on the server specified.",
                     null,
                     false
                    )]
        public int ProcessId { get => _processId; set => _processId = value; }
        /// <summary>
        /// Stays 0 when -ProcessId is omitted. Nothing here checks that a supplied id is positive
        /// or that it names a running process.
        /// </summary>
        private int _processId = 0;

        /// <summary>
        /// Optional, but if a name is given, ValidateNotNullOrEmpty refuses an empty one. An
        /// omitted name leaves the field as an empty string.
        /// </summary>
        [Parameter(Mandatory = false,
                        ValueFromPipelineByPropertyName = true,
                        ValueFromPipeline = true,
                        HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn",
             "cache-name",
             "Specifies the name of the cache.",
             false,
             true)]
        public string CacheName { get => _cacheName; set => _cacheName = value; }
        private string _cacheName = string.Empty;
        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = true,
                   HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p",
                     "port",
                     "Specifies the port on which NCache server is listening. Default port is 9803.",
                     null,
                     false)]
        public int Port { get => _managementPort; set => _managementPort = value; }
        /// <summary>
        /// The initializer gives 9803, so an omitted -Port reads 9803 rather than the int default
        /// of 0.
        /// </summary>
        private int _managementPort = 9803;

        /// <summary>
        /// A switch: its mere presence makes it true. SwitchParameter converts implicitly to and
        /// from the bool field, so the field holds a plain true or false, and false when the switch
        /// is absent.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = false,
                   HelpMessage = "Do not exit until the memory dump is captured")]
        [CLIArgument("wfc",
             "wait-for-completion",
             "Do not exit until the memory dump is captured",
             null,
             false)]
        public SwitchParameter WaitForCompletion { get => _wait; set => _wait = value; }
        private bool _wait;
    }
}
