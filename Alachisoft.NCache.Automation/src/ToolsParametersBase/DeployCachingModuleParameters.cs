using System.Management.Automation;
using System.Collections;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Class representing parameters required to deploy caching module. Class inherits from ToolsParameters Base.
    /// The Automation framework will automatically extract the parameters from the CMDLet and will pass it to its inherited base.
    /// These pararmeters are to be added in the command line for legacy ncache.exe/management tools(dotnet core dlls).
    /// This class will be used by NCache Management Tools and corresponding CMDLets 
    /// to parse, create and execute their corrsponding command line.
    /// </summary>
    public class DeployCachingModuleParameters : ParameterBase
    {
        /// <summary>
        /// Strings start empty and the port starts at -1. The 9803 default in the help text is not
        /// applied here, so -1 stands for an omitted port.
        /// </summary>
        string _AssemblyPath = "";

        string _moduleName = string.Empty;

		string _server = string.Empty;

        int _port = -1;

        ArrayList _attributes;

        /// <summary>
        /// Gets or sets the path of the folder which contains all the module files.
        /// </summary>
        [Parameter(
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
			ValueFromPipeline = false,
            HelpMessage = "Specifies the path of the assembly which will be configured as a startup loader. ")]
		[ArgumentAttribute("/T", "/path", "-T", "--path")]
        public string AssemblyPath
        {
			// Mandatory. Accepted on the command line as /T, /path, -T or --path. Per the summary
			// above, it names the folder that holds the module files.
			get { return _AssemblyPath; }

			set { _AssemblyPath = value; }
        }

        [Parameter(
            Position = 0,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the name of the module to deploy module.")]
        [ArgumentAttribute("", "")]
        public string ModuleName
        {
            // Mandatory, and the first positional argument for PowerShell. No parameter of this
            // class takes whole pipeline objects; all bind by property name only.
            get
            {
                return _moduleName;
            }
            set
            {
                _moduleName = value;
            }
        }

        /// <summary>
        /// Name of server on which cache will be registered.
        /// </summary>
		[Parameter(
            Mandatory = false,
			ValueFromPipelineByPropertyName = true,
			ValueFromPipeline = false,
            HelpMessage ="Specifies one or more server name(s) where the NCache service is running. The default is the local machine. Note: , separated server names are to be specified in case of multiple servers.")]
		[ArgumentAttribute("/s", "/server", "-s", "--server")]
		public string Server
        {
            get
            {
                // Raw text. Several servers are given as one comma-separated list and are not
                // split here.
                return this._server;
            }
            set
            {
                this._server = value;
            }
        }

        /// <summary>
        /// Port on which Ncache server is listening.
        /// </summary>
		[Parameter(
			Mandatory = false,
			ValueFromPipelineByPropertyName = true,
			ValueFromPipeline = false,
            HelpMessage ="Specifies the port on which NCache server is listening. Default port is 9803."
			)]
		[ArgumentAttribute("/p", "/port", "-p", "--port")]
        public int Port
        {
            get
            {
                return this._port;
            }
            set
            {
                this._port = value;
            }
        }

        /// <summary>
        /// Construct an instance of DeployCachingModuleParameters
        /// </summary>
        public DeployCachingModuleParameters()
        {
            //Default constructor
        }
    }
}
