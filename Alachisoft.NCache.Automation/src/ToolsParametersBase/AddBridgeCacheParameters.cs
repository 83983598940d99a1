/*
 * Carries the inputs for adding a cache to a bridge: the bridge name, the bridge server, the
 * cache's server, cache name and environment, its Active or Passive mode, and optional
 * load-balancer addresses. Each property forwards directly to a private field, so field
 * initializers are the values read when an input is not supplied. Name, Environment and CacheName
 * are Mandatory, and Name is the only positional input. No accessor links the load-balancer switch
 * to the two load-balancer addresses, so pairing them is left to the consumer.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddBridgeCacheParameters : ParameterBase
    {
        private string _userId = String.Empty;
        private string _password = String.Empty;
        private string _bridgeServer = string.Empty;
        private string _cacheServer = string.Empty;
        private string _environment = String.Empty;
        private string _cacheId = String.Empty;
        /// <summary>
        /// Starts as an empty literal; bound values pass ValidateNotNullOrEmpty on Name, so only
        /// the unbound state is empty.
        /// </summary>
        private string _bridgeId = "";
        /// <summary>
        /// Starts at -1, and Port returns it until a value is bound.
        /// </summary>
        private int port = -1;
        /// <summary>
        /// Has no initializer, so Mode reads as the enum's zero value when it is not given.
        /// </summary>
        private BridgeCacheStateParam _state;
        private string _loadBalancerBridgeServer = string.Empty;
        private string _loadBalancerCacheServer = string.Empty;
        /// <summary>
        /// Backs LoadBalancerEnabled and stays false unless the switch is present.
        /// </summary>
        private bool _isloadbalancer;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Bridge Server is the node name or ip address of Bridge node")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache bridge service is running.", false, false)]
        public string Server
        {
            get { return _bridgeServer; }
            set { _bridgeServer = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Cache Server is the node name or ip address of Cache Server")]
        [CLIArgument("cs", "cache-server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string CacheServer
        {
            get { return _cacheServer; }
            set { _cacheServer = value; }
        }

        /// <summary>
        /// Bound by name only; a string argument is converted to BridgeCacheStateParam during
        /// binding before the setter runs.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Cache State that can be either Active or Passive,Default is Active")]
        [CLIArgument("m", "mode", "Possible values: Active, Passive", false, false)]
        [ExactEnumName(typeof(BridgeCacheStateParam))]
        public BridgeCacheStateParam Mode
        {
            get { return _state; }
            set { _state = value; }
        }

        /// <summary>
        /// Mandatory, and it carries no ValidateNotNullOrEmpty of its own, unlike Name.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the environment name in which cache exists.")]
        [CLIArgument("e", "environment", "Specifies the clustered cache environment. Cache name and environment act as a unique identifier of bridge cache.", false, false)]
        public string Environment
        {
            get { return _environment; }
            set { _environment = value; }
        }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the name of the cache.")]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, false)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }

        /// <summary>
        /// Optional and independent of LoadBalancerEnabled; it stays empty unless given, even when
        /// the switch is on.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the load balancer IP address that the cache uses to connect to the bridge.")] 
        [CLIArgument("lbBs", "lbBs", "Specifies the load balancer IP address that the cache uses to connect to the bridge.", false, false)]
        public string LoadBalancedBridgeServer 
        {
            get { return _loadBalancerBridgeServer; }
            set { _loadBalancerBridgeServer = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the load balancer IP that bridge uses to connect to the cache.")]
        [CLIArgument("lbcs", "loadBalancer-cacherServer", "Specifies the load balancer IP that bridge uses to connect to the cache.", false, false)]
        public string LoadBalancedCacheServer
        {
            get { return _loadBalancerCacheServer; }
            set { _loadBalancerCacheServer = value; }
        }

        /// <summary>
        /// Setting this switch does not fill either load-balancer address; both keep whatever was
        /// bound to them separately.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies that the bridge connects to the cache through the load balancer IP address.")]
        [CLIArgument("lbe", "loadBalancer-enable", "Specifies that the bridge connects to the cache through the load balancer IP address.", false, false)]
        public SwitchParameter LoadBalancerEnabled
        {
            get { return _isloadbalancer; }
            set { _isloadbalancer = value; }
        }

        /// <summary>
        /// Position 0, so a first unnamed argument such as b1 sets Name to b1 without naming the
        /// parameter.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the Bridge ID to be used.")]
        [ValidateNotNullOrEmpty()]
        [CLIArgument("n", "name", "Specifies the name of the bridge.", false, true)]
        public string Name
        {
            get { return _bridgeId; }
            set { _bridgeId = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache Bridge service is listening. Default port is 9817.", false, false)]
        public int Port
        {
            // No range check, so any int bound here replaces the -1 default unchanged.
            get { return port; }
            set { port = value; }
        }
    }
}
