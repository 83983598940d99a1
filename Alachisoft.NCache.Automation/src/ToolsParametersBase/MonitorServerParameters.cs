/*
 * Carries the action, server and port for starting or stopping monitoring on an NCache server.
 * Action is mandatory and validated as non-empty, but any string is accepted; the start and stop
 * values named in the help text are not enforced here. Command-line names come from
 * ArgumentAttribute.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class MonitorServerParameters : ParameterBase
    {
        private string _action = "";
        private string _server = "";

        /// <summary>
        /// -1 marks an omitted port, distinct from the 9803 in the help text.
        /// </summary>
        private int _port = -1;

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
            HelpMessage = " Specifies whether to start or stop monitoring. 'start' should be specified to start monitoring. 'stop' should be specified to stop monitoring")]
        [ValidateNotNullOrEmpty]
        [ArgumentAttribute("", "")]
        public string Action
        {
            get { return _action; }
            set { _action = value; }
        }

        /// <summary>
        /// Server starts empty; the local machine default named in the help text is not applied in
        /// this class.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [ArgumentAttribute("/s", "/server", "-s", "--server")]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        [Parameter(ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [ArgumentAttribute("/p", "/port", "-p", "--port")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
    }
}
