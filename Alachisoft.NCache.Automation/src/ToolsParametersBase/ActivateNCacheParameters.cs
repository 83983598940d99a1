/*
 * Holds the inputs for activating or reactivating a license on a server as a set of bindable
 * properties that a command fills before its logic reads them. Each property is a thin wrapper
 * over a private field. The field's initializer is the value seen when the input is never
 * supplied, so defaults live in the field list rather than in the accessors. The PowerShell
 * Parameter attributes drive binding by position, by name or from the pipeline, and the validation
 * attributes reject bad input before a setter runs. No member checks or combines values, so any
 * rule tying fields together is left to whoever reads the object.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System;
using System.Management.Automation;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{

    public class ActivateNCacheParameters : ParameterBase
    {
        /// <summary>
        /// Starts empty rather than null, so reading Key before anything is bound returns an empty
        /// string; a value bound through PowerShell also passes ValidateNotNullOrEmpty, so it is
        /// never null or empty either.
        /// </summary>
        private string _key = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Defaults to 9803, the port named in Port's help text, and Port returns it until another
        /// value is bound.
        /// </summary>
        private int _managementPort = 9803;
        private string _authCode = string.Empty;
        private string _environment = String.Empty;
        private string _installType = String.Empty;
        /// <summary>
        /// Starts at -1 instead of 0, so an explicit count of 0 can be told apart from a count that
        /// was never given.
        /// </summary>
        private int _clients = -1;
        /// <summary>
        /// _reactivation and _offlineActivate back SwitchParameter properties; SwitchParameter
        /// converts implicitly to and from bool, so the accessors pass the flag straight through
        /// and an absent switch leaves false.
        /// </summary>
        private bool _reactivation;
        private bool _offlineActivate;
        private bool _extension;
        /// <summary>
        /// Nullable so that null means no edition was given and any enum value counts as an
        /// explicit choice; ValidateNotNullOrEmpty on RegisterAs stops binding from setting it back
        /// to null.
        /// </summary>
        private ActivationRegisterationType? _registerAs = null;
        /// <summary>
        /// Null is its not-given state as well.
        /// </summary>
        private BinaryChoice? _reRegisterMachine = null;
        /// <summary>
        /// _local and _force back the Local and Force switches and stay false unless the switch is
        /// present.
        /// </summary>
        private bool _local;
        private bool _force;

        /// <summary>
        /// Position 0 with pipeline input allowed: a bare first argument lands here, and a piped
        /// object with a Key property fills it by name.
        /// </summary>
        [Parameter(Position = 0, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the license key received from Alachisoft.")]
        [ValidateNotNullOrEmpty()]
        [CLIArgument("k", "key", "Specifies the license key received from Alachisoft.", null, false)]
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        [Parameter(Position = 1, Mandatory = false, HelpMessage = "Environment name for which the machine is being activated should be specified here. Only required at the time of activation/re-activation.")]
        [ValidateNotNullOrEmpty()]
        [CLIArgument("", "environment", "Environment name for which the machine is being activated should be specified here. Only required at the time of activation/re-activation.", null, false)]
        public string Environment
        {
            get { return _environment; }
            set { _environment = value; }
        }

        /// <summary>
        /// Has no Position, so it can only be supplied by name.
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "Optional install type to be reported at the time of activation/re-activation, in addition to the install type determined from the registry.")]
        [ValidateNotNullOrEmpty()]
        [CLIArgument("", "install-type", "Optional install type to be reported at the time of activation/re-activation, in addition to the install type determined from the registry.", null, false)]
        public string InstallType
        {
            get { return _installType; }
            set { _installType = value; }
        }

        /// <summary>
        /// Position 2. Given the unnamed arguments A, B, 3 and S, binding sets Key to A,
        /// Environment to B, Clients to 3 and Server to S, and a fifth unnamed argument would go to
        /// AuthCode.
        /// </summary>
        [Parameter(Position = 2, Mandatory = false, HelpMessage = "Number of client licenses that need to be activated with the specified environment. Only required at the time of activation/re-activation for Client-Server (Containerized) licensing.")]
        [ValidateNotNullOrEmpty()]
        [CLIArgument("", "clients", "Number of client licenses that need to be activated with the specified environment. Only required at the time of activation/re-activation for Client-Server (Containerized) licensing.", null, false)]
        public int Clients
        {
            get { return _clients; }
            set { _clients = value; }
        }

        [Parameter(Position = 3, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [ValidateNotNullOrEmpty()]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", null, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// Carries no validation attribute, so any int, including 0 or a negative number, is stored
        /// as given.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", null, false)]
        public int Port
        {
            get { return _managementPort; }
            set { _managementPort = value; }
        }

        [Parameter(Position = 4, Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Auth Code provided by Alachisoft support department for offline activation.")]
        [CLIArgument("ac", "auth-code", "Auth Code provided by Alachisoft support department for offline activation.", false, false)]
        public string AuthCode
        {
            get { return _authCode; }
            set { _authCode = value; }
        }

        /// <summary>
        /// Takes pipeline input by property name only, not by value, so a piped object can turn it
        /// on through a property named Reactivate.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        [CLIArgument("r", "reactivate", "To reactivate an existing activation.", false, false)]
        public SwitchParameter Reactivate
        {
            get { return _reactivation; }
            set { _reactivation = value; }
        }

        /// <summary>
        /// Auto-property with no initializer, so unless it is bound it holds the enum's zero value;
        /// ValidateSet limits bound input to the two listed names.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the license duration. Allowed values: Standard, Hourly.")]
        [ValidateSet("Standard", "Hourly")]
        [CLIArgument("ld", "license-duration", "Specifies the license duration. Allowed values: Standard, Hourly.", null, false)]
        public LicenseDuration LicenseDuration { get; set; }


        /// <summary>
        /// The interpolated string has no placeholders, so the description is a constant
        /// concatenation that ends in a newline, a tab and a sample command line.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        [CLIArgument("oa", "offline-activate", "This allows you to activate license or extend evaluation of a server that has no internet connection. When this switch is used, the command generates an \"Activation Request Code URL\" or \"Evaluation Extension Request Code URL\". Copy this URL to another computer with Internet access, open that URL to obtain \"Activation Authorization Code\" or \"Evaluation Extension Authorization Code\". Copy that Authorization Code to this computer and complete your activation or evaluation extension by running the following command;\n" + "\t" + $"register-ncache /ac paste-copied-authorization-code-here /O", false, false)]
        public SwitchParameter OfflineActivate
        {
            get { return _offlineActivate; }
            set { _offlineActivate = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the type of edition to be installed. It can be server, client or developer.")]
        [CLIArgument("r", "registerAs", "Specifies the type of edition to be installed. It can be server, client or developer.", null, false)]
        [ValidateNotNullOrEmpty()]
        public ActivationRegisterationType? RegisterAs
        {
            get { return _registerAs; }
            set { _registerAs = value; }
        }

        /// <summary>
        /// Has no Parameter or CLIArgument attribute, so parameter binding never sets it; only code
        /// that holds the object can assign it.
        /// </summary>
        public BinaryChoice? ReRegisterMachine
        {
            get { return _reRegisterMachine; }
            set { _reRegisterMachine = value; }
        }
        
        /// <summary>
        /// ValueFromPipeline is false, so the switch is set by name or by a matching property on a
        /// piped object, never by a piped value itself.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Json formatted output")]
        [CLIArgument("j", "json", "Json formatted output", false, false)]
        public SwitchParameter Local
        {
            get { return _local; }
            set { _local = value; }
        }

        /// <summary>
        /// Of the Parameter-marked properties, this is the only one with no CLIArgument attribute.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Forced registration dont require user confirmation for edition change.")]
        public SwitchParameter Force
        {
            get { return _force; }
            set { _force = value; }
        }
    }
}
