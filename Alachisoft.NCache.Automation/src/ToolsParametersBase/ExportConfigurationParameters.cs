/*
 * Describes an export of configuration to a file: the output path, which configuration type to
 * export, an optional item name, the server and port to query, and a module switch. Path and Type
 * are mandatory for PowerShell callers, while Name, Server and Port fall back to their field
 * initializers. Port starts at -1, not the 9803 named in the help text, so an omitted port reads
 * back as -1.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ExportConfigurationParameters : ParameterBase
    {
        private string _path = string.Empty;
        private string name = string.Empty;
        private string _server = string.Empty; 
        private int _port = -1;
        private bool _doNotExportModules;
        /// <summary>
        /// All is the starting value, yet PowerShell callers must still supply Type because it is
        /// mandatory.
        /// </summary>
        private ConfigurationType _type = ConfigurationType.All;

        /// <summary>
        /// Mandatory with non-empty validation, so a PowerShell caller cannot leave the path empty.
        /// Its CLIArgument registers an empty short name and the long name path.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the path where config will be generated.")]
        [CLIArgument("", "path", "Specifies the path where config will be generated.")]
        [ValidateNotNullOrEmpty]
        public string Path
        {
            get
            {
                return _path;
            }
            set
            {
                _path = value;
            }
        }

        /// <summary>
        /// Optional, yet rejected if bound as null or empty, and when it is omitted the name stays
        /// the empty string.
        /// </summary>
        [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the name of the cache for which cache configuration will be generated. ")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("n", "name", "Specifies the name of the specific item within the specified type.", false, true)]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.")]
        public string Server
        {
            get
            {
                return _server;
            }
            set
            {
                _server = value;
            }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.")]
        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }

        /// <summary>
        /// SwitchParameter converts implicitly to and from the bool field, so an absent switch
        /// reads as false.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies whether to show all user data types in cache.")]
        [Argument("/sat", "/showalltypes","-sat","--showalltypes",false )]
        public SwitchParameter DoNotExportModules
        {
            get { return _doNotExportModules; }
            set { _doNotExportModules = value; }
        }


        /// <summary>
        /// The value must be a ConfigurationType member, which PowerShell converts from its name
        /// when the option is given as text.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false)]
        [CLIArgument("", "type", "")]
        public ConfigurationType Type
        {
            get { return _type; }
            set { _type = value; }
        }

    }
}
