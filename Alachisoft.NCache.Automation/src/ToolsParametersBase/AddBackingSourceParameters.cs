/*
 * Collects the settings for attaching a read-through or write-through backing source to a cache:
 * the assembly and class to load, the provider name, the target server and a batching profile.
 * Every property is a plain pass-through to a private field, and the field initializers give the
 * values seen when an input is not supplied. Four inputs are Mandatory under PowerShell binding,
 * so a bound command cannot start without AssemblyPath, CacheName, Class and ProviderName; the
 * rest are optional. Nothing here checks ranges or combinations, such as batching values set while
 * batching is off, so those rules belong to the code that reads the object.
 */
using System;
using Alachisoft.NCache.Common;
using System.Management.Automation;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Automation.Util;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddBackingSourceParameters : ParameterBase
    {
        /// <summary>
        /// Most strings start as String.Empty, so reading an unset path, class or name gives an
        /// empty string rather than null.
        /// </summary>
        private string _AssemblyPath = String.Empty;
        private string _class = String.Empty;
        private string _cacheId = String.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Has no initializer, so unlike the other strings it stays null until set; the provider
        /// parameter list is kept as one raw string and is not split anywhere in this class.
        /// </summary>
        private string _parameters;
        /// <summary>
        /// Starts at -1 rather than a port number, and Port returns -1 until a value is bound.
        /// </summary>
        private int _port = -1;
        /// <summary>
        /// _readthru and _writethru back the ReadThru and WriteThru switches and stay false unless
        /// those switches are given.
        /// </summary>
        private bool _readthru;
        private bool _writethru;
        private bool _async;
        private string _providorName = String.Empty;
        private bool _isdefault;
        private bool _nodeploy;
        /// <summary>
        /// Backs DependentAssemblyPath.
        /// </summary>
        private string _DeployAssemblyPath = string.Empty;
        private bool _isBatching;
        /// <summary>
        /// Left at 0 when not supplied, unlike the other batching numbers below, which all start
        /// above zero.
        /// </summary>
        private int _operationDelay;
        /// <summary>
        /// Batching defaults: a batch interval of 5, 1 operation per second, a queue limit of 5000
        /// and an eviction ratio of 5, which the help text gives as a percentage.
        /// </summary>
        private int _batchInterval = 5;
        private int _operationPerSecond = 1;
        private int _operationQueueLimit = 5000;
        private int _operationEvictionRatio = 5;

        /// <summary>
        /// Mandatory and bound by name only. Because ValueFromPipeline is false, a piped value
        /// never lands here, but a piped object's AssemblyPath property can.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the path of the assembly which will be configured as a startup loader. ")]
        [CLIArgument("ap", "assembly-path", "Specifies the path of the assembly which will be configured as a backing source.", false, false)]
        public string AssemblyPath
        {
            get { return _AssemblyPath; }
            set { _AssemblyPath = value; }
        }

        /// <summary>
        /// The only positional input, so the first unnamed argument binds here;
        /// ValidateNotNullOrEmpty also rejects an empty name before the setter runs.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty()]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the fully qualified class.")]
        [CLIArgument("c", "class", "Specifies the fully qualified class from the backing source assembly which implements ReadThru/WriteThru.", false, false)]
        public string Class
        {
            get { return _class; }
            set { _class = value; }
        }
        

        /// <summary>
        /// Optional, and the value is stored exactly as typed; the separator format in the
        /// description is not enforced by this property.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the list of the parameters passed.")]
        [CLIArgument("", "parameters", "Specifies the list of the parameters passed to the backing source provider ('$'separated) e.g. key1=value1'$'key2=value2'$'....", false, false)]
        public string Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies if Read Thru is enabled. By default it is false.")]
        [CLIArgument("r", "readthru", "Specifies if provided backing source is configured for ReadThru.", false, false)]
        public SwitchParameter ReadThru
        {
            get { return _readthru; }
            set { _readthru = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies if Write thru is enabled. By default it is false.")]
        [CLIArgument("w", "writethru", "Specifies if provided backing source is configured for WriteThru.", false, false)]
        public SwitchParameter WriteThru
        {
           get { return _writethru; }
           set { _writethru = value; }
        }

       
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// No range check, so 0 or a negative port is stored unchanged; when unbound it keeps the
        /// -1 from its field.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the provider name.")]
        [CLIArgument("pn", "provider-name", "Specifies the provider name.", false, false)]
        public string ProviderName
        {
            get { return _providorName; }
            set { _providorName = value; }
        }


        /// <summary>
        /// Set only when the switch is present; otherwise it reads as false.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies default settings.")]
        [CLIArgument("nd", "no-deploy", "Specify if no assembly should be deployed.", false, false)]
        public SwitchParameter NoDeploy
        {
            get { return _nodeploy; }
            set { _nodeploy = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the path of the assembly which will be configured as a startup loader. ")]
        [CLIArgument("dap", "dependent-assembly-path", "Specifies the dependent assembly path.", false, false)]
        public string DependentAssemblyPath
        {
            get { return _DeployAssemblyPath; }
            set { _DeployAssemblyPath = value; }
        }


        /// <summary>
        /// Set only when the switch is present; nothing here prevents several providers from being
        /// marked as the default across separate calls.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies default settings.")]
        [CLIArgument("dp", "default-provider", "Sets the currently added provider as default provider.", false, false)]
        public SwitchParameter DefaultProvider
        {
            get { return _isdefault; }
            set { _isdefault = value; }
        }

        /// <summary>
        /// When this is off, the batching numbers below still hold their defaults or bound values;
        /// this class neither clears nor ignores them.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies default settings.")]
        [CLIArgument("ib", "is-batching", "Specifies that whether you want to enable batching or not.", false, false)]
        public SwitchParameter isBatching
        {
            get { return _isBatching; }
            set { _isBatching = value; }
        }

        /// <summary>
        /// Any int is accepted and stored; the unit and meaning come from the reading code, not
        /// from this property.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the delay between operations.")]
        [CLIArgument("od", "operation-delay", "Specifies the time that cache suspends each operation write on data source.", false, false)]
        public int OperationDelay
        {
            get { return _operationDelay; }
            set { _operationDelay = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the interval for batch operations.")]
        [CLIArgument("bi", "batch-interval", "Specifies periodic interval for operation expiration.", false, false)]
        public int BatchInterval
        {
            get { return _batchInterval; }
            set { _batchInterval = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the number of operations to be performed per second.")]
        [CLIArgument("ops", "operation-per-second", "Specifies the rate at which cache writes the updates to database.", false, false)]
        public int OperationPerSecond
        {
            get { return _operationPerSecond; }
            set { _operationPerSecond = value; }
        }

        /// <summary>
        /// No validation attribute, so a limit of 0 or a negative limit is stored as given.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the maximum number of tasks that can be queued if the server is busy.")]
        [CLIArgument("oql", "operation-queue-limit", "Specifies maximum operation count to be re-queued in case of data source write operation failure.", false, false)]
        public int OperationQueueLimit
        {
            get { return _operationQueueLimit; }
            set { _operationQueueLimit = value; }
        }

        /// <summary>
        /// Not clamped, so a value outside 0 to 100, such as 150, is stored unchanged even though
        /// the help text treats it as a percentage.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the eviction ratio (Percentage) for cache items. Cached items will be cleaned from the cache according to the specified ratio if the cache reaches its limit. Default value is 5 (percent) ")]
        [CLIArgument("oer", "operation-eviction-ratio", "Specifies failed operations eviction ratio.", false, false)]
        public int OperationEvictionRatio
        {
            get { return _operationEvictionRatio; }
            set { _operationEvictionRatio = value; }
        }
    }
}
