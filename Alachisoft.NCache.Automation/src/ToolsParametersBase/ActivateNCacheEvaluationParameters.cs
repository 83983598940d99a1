/*
 * Holds the arguments for activating an evaluation. Each public property wraps one private field
 * and is exposed both as a PowerShell cmdlet parameter (through Parameter attributes) and as a
 * command-line option (through CLIArgument attributes), so one class serves both entry points. The
 * fields start out empty, unset or at a default, and any code that reads them must treat those
 * starting values as "not supplied".
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ActivateNCacheEvaluationParameters : ParameterBase
    {
        /// <summary>
        /// Strings start as string.Empty rather than null. ValidateNotNullOrEmpty stops PowerShell
        /// from binding an empty value, so an empty field here can only mean the option was never
        /// given.
        /// </summary>
        private string _key = string.Empty;
        private string _offlineAuthCode = string.Empty;
        private string _server = string.Empty;
        private string _extKey = string.Empty;
        /// <summary>
        /// The default of 9803 matches the port named in the Port help text, and it applies
        /// whenever no port is passed.
        /// </summary>
        private int _managementPort = 9803;
        /// <summary>
        /// This is nullable, so "not specified" stays distinct from every RegisterationType value.
        /// Reading code must check HasValue before it uses the value.
        /// </summary>
        private RegisterationType? _registerAs;
        private string _installType = string.Empty;
        /// <summary>
        /// This plain bool backs the Force switch. It stays false unless the switch is present.
        /// </summary>
        private bool _force;
        /// <summary>
        /// This is nullable like _registerAs, so an unset choice differs from either BinaryChoice
        /// value.
        /// </summary>
        private BinaryChoice? _reRegisterMachine;


        /// <summary>
        /// Set the Key
        /// </summary>
        [Parameter(
            Position = 0,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the installation key received from Alachisoft.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("k", "key", "Specifies the installation key received from Alachisoft.", false, false)]
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// This parameter shares the "k"/"key" CLI names and help text with Key, so the two can
        /// collide when bound by short name.
        /// </summary>
        [Parameter(
            Position = 1,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the installation key received from Alachisoft.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("k", "key", "Specifies the installation key received from Alachisoft.", false, false)]
        public string OfflineAuthCode
        {
            get { return _offlineAuthCode; }
            set { _offlineAuthCode = value; }
        }


        /// <summary>
        /// Set Server Name
        /// </summary>
        [Parameter(
            Position = 2,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [ValidateNotNullOrEmpty]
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
        /// Set the Port
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.")]
        public int Port
        {
            get { return _managementPort; }
            // No range check is made here, so any int, including zero or a negative number, is
            // stored as given.
            set { _managementPort = value; }
        }

        /// <summary>
        /// Set the RegisterAs
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the type of edition to be installed. It can be server, client or developer.")]
        [CLIArgument("r", "registerAs", "Specifies the type of edition to be installed. It can be server, client or developer.")]
        [ValidateNotNullOrEmpty]
        public RegisterationType? RegisterAs
        {
            get { return _registerAs; }
            set { _registerAs = value; }
        }

        /// <summary>
        /// Get/Set the InstallType
        /// </summary>
        [Parameter(
            Mandatory = false,
            HelpMessage = "Optional install type to be reported at the time of activation/re-activation, in addition to the install type determined from the registry.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("", "install-type", "Optional install type to be reported at the time of activation/re-activation, in addition to the install type determined from the registry.")]
        public string InstallType
        {
            // Unlike the other string options, this one takes no pipeline input and has only a
            // long CLI name, "install-type"; its short name is empty.
            get { return _installType; }
            set { _installType = value; }
        }

        /// <summary>
        /// This property has no Parameter or CLIArgument attribute, so neither PowerShell binding
        /// nor these attributes expose it as an option. It gets a value only when code assigns one.
        /// </summary>
        public BinaryChoice? ReRegisterMachine
        {
            get { return _reRegisterMachine; }
            set { _reRegisterMachine = value; }
        }

        /// <summary>
        /// Switch
        /// Force registration avoids confirmation for storage type change
        /// </summary>
        [Parameter(
           Mandatory = false,
           ValueFromPipelineByPropertyName = true,
           ValueFromPipeline = false,
           HelpMessage = "Forced registration dont require user confirmation for edition change.")]
        public SwitchParameter Force
        {
            // PowerShell's SwitchParameter converts implicitly to and from bool, which lets the
            // getter and setter work directly against the bool field.
            get { return _force; }
            set { _force = value; }
        }
    }
}
