/*
 * Carries the inputs for importing configuration from a file: the path, an optional item name, the
 * server and port to contact, a switch to skip modules, and the configuration type. Type is
 * mandatory for the cmdlet, yet its field starts at ConfigurationType.All, so that default only
 * shows when the object is filled some other way. Every member uses CLIArgument except
 * DoNotImportModules, which carries an ArgumentAttribute with its slash and dash forms.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{

    public class ImportConfigurationParameters : ParameterBase
    {
        private string _path = string.Empty;
        private string name = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// -1 marks an omitted port, distinct from the 9803 named in the help text.
        /// </summary>
        private int _port = -1;

        /// <summary>
        /// Stored as a bool; the property converts to and from SwitchParameter through its implicit
        /// conversions.
        /// </summary>
        private bool _doNotImportModules;
        private ConfigurationType _type = ConfigurationType.All;

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
           HelpMessage = "Specifies the path where config will be generated.")]
        [CLIArgument("", "path", "Specifies the path where config will be generated.", false, false)]
        [ValidateNotNullOrEmpty]
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// Position 0 lets the name be given as the first unnamed argument. It is optional, but
        /// ValidateNotNullOrEmpty still rejects an explicit null or empty value.
        /// </summary>
        [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
           HelpMessage = "Specifies the name of the cache for which cache configuration will be generated. ")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("n", "name", "Specifies the name of the specific item within the specified type.", false, true)]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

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
        /// This is the only parameter here with ValueFromPipeline set, so a piped object is offered
        /// to this switch by value.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
        ValueFromPipeline = true,
        HelpMessage = "Specifies whether to show all user data types in cache.")]
        [ArgumentAttribute("/nm", "/no-modules", "-nm", "--no-modules", false)]
        public SwitchParameter DoNotImportModules
        {
            get { return _doNotImportModules; }
            set { _doNotImportModules = value; }
        }

        /// <summary>
        /// Mandatory with no HelpMessage; its CLIArgument gives an empty short name and empty help
        /// text.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false)]
        [CLIArgument("", "type", "", false, false)]
        public ConfigurationType Type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
