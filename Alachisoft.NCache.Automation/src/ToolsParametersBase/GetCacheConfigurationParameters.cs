/*
 * Collects the inputs for fetching one cache's configuration and writing it under a given path.
 * Each public property only reads and writes one private field. PowerShell binds the properties
 * through their Parameter attributes: Name is the first positional argument, and Name and Path are
 * both mandatory and rejected when empty. The same properties also carry flag names for a
 * command-line form. Optional inputs that are not supplied keep their starting values of empty
 * string, -1 or false.
 */
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters for fetching one cache's configuration. Unlike the export class, Name is
    /// mandatory here and there is no Type.
    /// </summary>
    public class GetCacheConfigurationParameters : ParameterBase
    {
        /// <summary>
        /// Path is mandatory and carries ValidateNotNullOrEmpty, so PowerShell binding rejects a
        /// null or empty value before this field is set.
        /// </summary>
        private string _path = string.Empty;
        /// <summary>
        /// This field is not exposed by any property shown.
        /// </summary>
        private string _file = string.Empty;
        /// <summary>
        /// The cache name is kept in this field, and the Name property is its only reader and
        /// writer.
        /// </summary>
        private string _cacheId = string.Empty;
        /// <summary>
        /// An empty string means no server was given, and consumers must then fall back to the
        /// local machine named in the help text.
        /// </summary>
        private string _server = string.Empty;
        /// <summary>
        /// A value of -1 means "no port given". The default is applied downstream.
        /// </summary>
        private int _port = -1;
        private bool _doNotExportModules;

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
        /// Position 0 lets the cache name be passed without -Name, for example as the first bare
        /// word on the command line.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the name of the cache for which cache configuration will be generated. ")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("n", "name", "Specifies the name of the cache.", false, true)]
        public string Name
        {
            get { return _cacheId; }
            set { _cacheId = value; }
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

        /// <summary>
        /// No range check is made here, so any int, including the -1 starting value, reaches the
        /// consumer.
        /// </summary>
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
        /// The flag names and help text here refer to show-all-types. Consumers read the
        /// DoNotExportModules property.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies whether to show all user data types in cache.")]
        [Argument("/sat", "/showalltypes", "-sat", "--showalltypes", false)]
        public SwitchParameter DoNotExportModules
        {
            // SwitchParameter converts implicitly to and from bool, so the getter wraps the field
            // and the setter stores the switch's state.
            get { return _doNotExportModules; }
            set { _doNotExportModules = value; }
        }
    }
}
