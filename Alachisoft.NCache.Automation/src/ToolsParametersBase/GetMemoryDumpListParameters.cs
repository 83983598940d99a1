/*
 * Carries the server and management port for listing memory dumps on an NCache service. Server is
 * mandatory and positional, so it can be given as the first unnamed argument, while Port gets its
 * default directly in the field.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class GetMemoryDumpListParameters : ParameterBase
    {
        private string _server = "";
        /// <summary>
        /// Unlike the sibling classes that start at -1, 9803 is stored up front, so an omitted port
        /// and an explicit 9803 look the same to a reader.
        /// </summary>
        private int _managementPort = 9803;

        /// <summary>
        /// Mandatory and validated, so the cmdlet prompts for a missing server and rejects an empty
        /// one before the setter runs.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        [ValidateNotNullOrEmpty]

        public string Server
        {
            set { _server = value; }
            get { return _server; }
        }

        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]

        public int Port
        {
            set { _managementPort = value; }
            get { return _managementPort; }
        }
    }
}
