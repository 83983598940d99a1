/*
 * Carries the inputs for registering a custom dependency provider on a cache: the assembly path,
 * the implementing class, the provider name, optional '$'-separated parameters, deploy options,
 * and the server and port to reach. PowerShell binds the properties through their Parameter
 * attributes, and CLIArgument supplies the short and long command-line names. Every property reads
 * and writes its own backing field without changing the value. CacheName is the only property
 * validated at bind time, and PowerShell prompts for or fails on any mandatory property that is
 * missing.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddCustomDependencyParameters : ParameterBase
    {
        #region Fields
        private string _assemblyPath = string.Empty;
        private string _class = string.Empty;
        private string _cacheId = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// -1 stands for no port given; the help text's default of 9803 is not filled in here.
        /// </summary>
        private int _port = -1;
        private string _providerName = string.Empty;
        /// <summary>
        /// Has no initializer, so Parameters reads null rather than empty when the option is
        /// omitted, unlike the other string fields.
        /// </summary>
        private string _parameters;
        private string _deployAssemblyPath = string.Empty;
        private bool _async;
        /// <summary>
        /// Backs the NoDeploy switch; SwitchParameter converts to and from bool implicitly, so the
        /// getter and setter need no cast.
        /// </summary>
        private bool _nodeploy;
        #endregion

        #region Properties
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
           HelpMessage = "Specifies the path of the assembly which will be configured as a startup loader. ")]
        [CLIArgument("ap", "assembly-path", "Specifies the path of the assembly which will be configured as a custom dependency provider.", false, false)]
        public String AssemblyPath
        {
            get { return _assemblyPath; }
            set
            {
                _assemblyPath = value;
            }
        }

        /// <summary>
        /// Position 0 together with ValueFromPipeline lets either a piped string or the first
        /// unnamed argument become the cache name, and ValidateNotNullOrEmpty rejects null or empty
        /// input before the setter runs.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
                   HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public String CacheName
        {
            get { return _cacheId; }
            set
            {
                _cacheId = value;
            }
        }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
           HelpMessage = "Specifies the fully qualified class.")]
        [CLIArgument("c", "class", "Specifies the fully qualified class from the custom dependency provider assembly which implements ICustomDependencyProvider.", false, false)]
        public String Class
        {
            get { return _class; }
            set
            {
                _class = value;
            }
        }

        /// <summary>
        /// An input such as key1=value1$key2=value2 is stored verbatim; it is not split into pairs
        /// here.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
          HelpMessage = "Specifies the list of the parameters passed.")]
        [CLIArgument("", "parameters", "Specifies the list of the parameters passed to the custom dependency provider ('$'separated) e.g. key1=value1'$'key2=value2'$'...", false, false)]
        public String Parameters
        {
            get { return _parameters; }
            set
            {
                _parameters = value;
            }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public String Server
        {
            get { return _server; }
            set
            {
                _server = value;
            }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]
        public int Port
        {
            get { return _port; }
            set
            {
                _port = value;
            }
        }

        /// <summary>
        /// Mandatory, and nothing here derives it from Class, so the provider name and the class
        /// are set separately.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the provider name.")]
        [CLIArgument("pn", "provider-name", "Specifies the provider name.", false, false)]
        public String ProviderName
        {
            get { return _providerName; }
            set
            {
                _providerName = value;
            }
        }

        /// <summary>
        /// Passing -NoDeploy sets _nodeploy to true; leaving it out keeps the bool default of
        /// false. DependentAssemblyPath is neither cleared nor checked against this switch.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
            HelpMessage = "Specifies default settings.")]
        [CLIArgument("nd", "no-deploy", "Specify if no assembly should be deployed.", false, false)]
        public SwitchParameter NoDeploy
        {
            get { return _nodeploy; }
            set
            {
                _nodeploy = value;
            }
        }

        /// <summary>
        /// Empty when omitted; its backing field is _deployAssemblyPath, so the property and field
        /// names differ.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the path of the assembly which will be configured as a startup loader. ")]
        [CLIArgument("dap", "dependent-assembly-path", "Specifies the dependent assembly path.", false, false)]
        public String DependentAssemblyPath
        {
            get { return _deployAssemblyPath; }
            set { _deployAssemblyPath = value; }
        }
        #endregion
    }
}
