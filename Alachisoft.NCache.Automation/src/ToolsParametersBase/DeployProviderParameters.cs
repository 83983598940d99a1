using System.Management.Automation;
using System.Collections;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Class representing parameters required to deploy provider. Class inherits from ToolsParameters Base.
    /// The Automation framework will automatically extract the parameters from the CMDLet and will pass it to its inherited base.
    /// These pararmeters are to be added in the command line for legacy ncache.exe/management tools(dotnet core dlls).
    /// This class will be used by NCache Management Tools and corresponding CMDLets 
    /// to parse, create and execute their corrsponding command line.
    /// </summary>
	public class DeployProviderParameters : ParameterBase
    {
        /// <summary>
        /// The port starts at -1 to mark an omitted value. The 9803 default in the help text is not
        /// applied in this class.
        /// </summary>
        string _AssemblyPath = "";

        string _class = string.Empty;

        string _cacheId = string.Empty;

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
		[CLIArgument("ap", "assembly-path", "Specifies the path of the assembly to be imported.", false, false)]
        public string AssemblyPath
        {
			// Mandatory. Named ap or assembly-path on the command line.
			get { return _AssemblyPath; }

			set { _AssemblyPath = value; }
        }
        [Parameter(
            Position = 0,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the name of the cache.")]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get
            {
                // Mandatory, and the first positional argument. The name keeps its original
                // casing, unlike CreateClientCacheParameters.CacheName, which lowercases it.
                return _cacheId;
            }
            set
            {
                _cacheId = value;
            }
        }


        /// <summary>
        /// Name of server on which cache will be registered.
        /// </summary>
		[Parameter(
            Mandatory = false,
			ValueFromPipelineByPropertyName = true,
			ValueFromPipeline = false,
            HelpMessage ="Specifies a server name where the NCache service is running. The default is the local machine."
        )]
		[CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
		public string Server
        {
            // Empty when omitted. The help text describes the local machine as the default, but
            // that default is not applied in this class.
            get
            {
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
		[CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]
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
        /// Construct an instance of DeployProviderParameters
        /// </summary>
        public DeployProviderParameters()
        {
            //Default constructor
        }

       
    }
}
