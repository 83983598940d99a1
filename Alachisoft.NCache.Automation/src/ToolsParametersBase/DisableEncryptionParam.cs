using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Class representing parameters required to disable Encryption. Class inherits from ToolsParameters Base.
    /// The Automation framework will automatically extract the parameters from the CMDLet and will pass it to its inherited base.
    /// These pararmeters are to be added in the command line for legacy ncache.exe/management tools(dotnet core dlls).
    /// This class will be used by NCache Management Tools and corresponding CMDLets 
    /// to parse, create and execute their corrsponding command line.
    /// </summary>
    public class DisableEncryptionParam : ParameterBase
    {
        #region Members
        /// <summary>
        /// Name of server on which the NCache service is running.
        /// </summary>
        [Parameter(Position = 1,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine."
            )]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.")]
        public string Server
        {
            // Backed by an instance field, so each instance holds its own server name.
            set
            {
                this._serverName = value;
            }
            get
            {
                return this._serverName;
            }
        }
        /// <summary>
        /// Starts at 9803, so an omitted port already holds the help text's default.
        /// </summary>
        int _managementPort = 9803;

        /// <summary>
        /// Port on which Ncache server is listening.
        /// </summary>
        [Parameter(

         Mandatory = false,
         ValueFromPipelineByPropertyName = true,
         ValueFromPipeline = true,
         HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803."
         )]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.")]
        public int Port
        {
            set
            {
                this._managementPort = value;
            }
            get
            {
                return this._managementPort;
            }
        }

        string _cacheName = string.Empty;

        /// <summary>
        /// Name of cache with which cache will be registered.
        /// This is a positional parameter.
        /// </summary>
        [Parameter(Position = 0,
            Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the name of the cache.")]
        [ArgumentAttribute("", "")]
        public string CacheName
        {
            // Mandatory, and the first positional argument; Server is second, so positional input
            // binds as name, then server. It is not taken from whole pipeline objects.
            set
            {
                this._cacheName = value;
            }
            get
            {
                return this._cacheName;
            }
        }
        /// <summary>
        /// Initialised to an empty string for every new instance.
        /// </summary>
        private string _serverName = string.Empty;
        #endregion

        /// <summary>
        /// Constructor of DisableEncryptionParam class
        /// </summary>
        public DisableEncryptionParam()
        {
            //Default constructor
        }
    }
}
