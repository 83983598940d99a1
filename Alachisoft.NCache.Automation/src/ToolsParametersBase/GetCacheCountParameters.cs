/*
 * Carries the options of a cache count command: the cache name, the servers to ask, and a load
 * balancer switch. The name is mandatory and positional, and the servers default to an empty
 * string. The switch is stored in a bool field that reads false when the switch is absent.
 */
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class GetCacheCountParameters : ParameterBase
    {
        private string _userId = string.Empty;
        private string _password = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Backs Name and stays empty until bound.
        /// </summary>
        private string s_cacheId = "";
        private bool _loadBalancerEnabled;

        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the name of the cache.")]
        [CLIArgument("n", "name", "Specifies the name of the cache.", false, true)]
        public string Name
        {
            get { return s_cacheId; }
            set { s_cacheId = value; }
        }

        /// <summary>
        /// Only this property takes piped input by value, since Name has ValueFromPipeline set to
        /// false. A single piped string therefore fills the server, not the cache name.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies one or more server name(s) where the NCache service is running. The default is the local machine. Note: , separated server names are to be specified in case of multiple servers.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false)]
        [ValidateNotNullOrEmpty]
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
        /// The help text ties this switch to the bridge connecting through a load balancer address,
        /// and here it is only stored.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true , ValueFromPipeline = false, HelpMessage = "Specifies that the bridge connects to the cache through the load balancer IP address.")]
        [CLIArgument("lbe", "loadBalancer-enable", "Specifies that the bridge connects to the cache through the load balancer IP address.", false)]
        public SwitchParameter LoadBalancerEnabled
        {
            get 
            {
                return _loadBalancerEnabled;
            }
            set
            {
                _loadBalancerEnabled = value;
            }
        }
    }
}
