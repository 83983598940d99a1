/*
 * Carries the inputs for listing the topics of one cache: the cache name, the server and port to
 * contact, and two switches that widen the result. Both switches are stored as bools and converted
 * to and from SwitchParameter on each access.
 */
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ListTopicsParameters : ParameterBase
    {
        private bool _systemTopics;
        private bool _showAll;
        private IOutputConsole _outputProvider;
        private string _server = string.Empty;
        private string _cacheId = string.Empty;
        /// <summary>
        /// -1 marks an omitted port, distinct from the 9803 named in the help text.
        /// </summary>
        private int _port = -1;
        public bool printLogo = true;
        private bool _noLogo = true;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
             ValueFromPipeline = false,
             HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
        /// <summary>
        /// Position 0 and Mandatory mean the cache name can be given first without its parameter
        /// name, and the cmdlet prompts when it is missing.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the name of the cache.")]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }
        /// <summary>
        /// Detail stores its value in _systemTopics. That field backs only this switch, so reading
        /// Detail returns what was set here.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
        ValueFromPipeline = false,
        HelpMessage = "Specifies the durable subscription details to be included in result.")]
        [CLIArgument("d", "detail", "Specifies the durable subscription details to be included in result.", false, false)]
        public SwitchParameter Detail
        {
            set { _systemTopics = value; }
            get { return _systemTopics; }
        }

        /// <summary>
        /// ShowAll has its own field, independent of Detail, so both switches can be set together.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
      ValueFromPipeline = false,
      HelpMessage = "Specifies the default and user created topics to be included in result.")]
        [CLIArgument("sa", "show-all", "Specifies the default and user created topics to be included in result.", false, false)]
        public SwitchParameter ShowAll
        {
            set { _showAll = value; }
            get { return _showAll; }
        }
    }
}
