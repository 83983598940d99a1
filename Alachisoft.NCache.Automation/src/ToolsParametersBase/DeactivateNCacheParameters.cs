using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Class representing parameters required to deactivate a node. Class inherits from ToolsParameters Base.
    /// The Automation framework will automatically extract the parameters from the CMDLet and will pass it to its inherited base.
    /// These pararmeters are to be added in the command line for legacy ncache.exe/management tools(dotnet core dlls).
    /// This class will be used by NCache Management Tools and corresponding CMDLets 
    /// to parse, create and execute their corrsponding command line.
    /// </summary>

    public class DeactivateNCacheParameters : ParameterBase
    {
        #region Members



        /// <summary>
        /// Empty until bound. ValidateNotNullOrEmpty acts only during PowerShell binding, not on
        /// direct assignment.
        /// </summary>
        string _key = string.Empty;

        /// <summary>
        /// Key with which deactivation is to be made.
        /// </summary>

        [Parameter(
           Position = 0,
           Mandatory = true,
           ValueFromPipelineByPropertyName = true,
           ValueFromPipeline = true,
           HelpMessage = "Deactivation key on which deactivation is to be made."
           )]
        [ValidateNotNullOrEmpty]
        [CLIArgument("k", "key", "Deactivation key on which deactivation is to be made.", false, false)]
        
        public string Key
        {
            // Mandatory, and bound from the first positional argument or from pipeline input.
            set
            {
                this._key = value;
            }
            get
            {
                return this._key;
            }
        }

        string _server = string.Empty;

        /// <summary>
        /// Name of server on which the NCache service is running.
        /// </summary>

        [Parameter(
           Position = 1,
           Mandatory = false,
           ValueFromPipelineByPropertyName = true,
           ValueFromPipeline = true,
           HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine."
           )]
        [ValidateNotNullOrEmpty]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.")]
        public string Server
        {
            set
            {
                this._server = value;
            }
            get
            {
                return this._server;
            }
        }



        /// <summary>
        /// Unlike the parameter sets that start at -1, the port here already holds 9803, so an
        /// omitted port and an explicit 9803 look the same.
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


        /// <summary>
        /// A default SwitchParameter is not present, so deactivation is online unless the switch is
        /// given. Per its help text, the switch instead produces a Deactivation Request URL to be
        /// opened from a machine with Internet access.
        /// </summary>
        SwitchParameter _offlinedeactivation;

        /// <summary>
        /// Neither mandatory nor positional. It binds by name or from a pipeline property named
        /// OfflineDeactivate.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        [CLIArgument("od", "offline-deactivate", "This allows you to deactivate a server that has no internet connection. When this switch is used, the command generates a \"Deactivation Request URL\". Copy this URL to another computer with Internet access, open that URL from that computer to complete the deactivation of licenses.", false, false)]
        public SwitchParameter OfflineDeactivate
        {
            get { return _offlinedeactivation; }
            set { _offlinedeactivation = value; }
        }

        string _authCode;

        #endregion

        /// <summary>
        /// Constructor of DeactivateNCacheParameters class
        /// </summary>
        public DeactivateNCacheParameters()
        {
            //Default constructor
        }

    }

}
