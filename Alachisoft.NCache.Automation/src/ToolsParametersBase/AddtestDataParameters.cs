/*
 * Holds the options for filling a cache with test items: the target cache and servers, plus how
 * many items to add, how big each one is and when each one expires.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters for adding test items to a cache.
    /// </summary>
    public class AddtestDataParameters : ParameterBase
    {
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName { get; set; }

        /// <summary>
        /// Validation attributes run only on values that are actually bound, so an omitted server
        /// keeps string.Empty while an explicitly empty one is rejected.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies one or more comma separated server names where the NCache service is running. The default is the servers of client.ncconf.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("s", "server", "Specifies one or more comma separated server names where the NCache service is running.", null, false)]
        public string Server { get; set; } = string.Empty;

        /// <summary>
        /// A long, so counts beyond the range of int bind without overflow.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the number of items to add. The default is 10.")]
        [CLIArgument("ic", "item-count", "Specifies the number of items to add. The default is 10.", null, false)]
        public long ItemCount { get; set; } = 10;

        /// <summary>
        /// At the defaults the run writes 10 items of 1024 bytes each, about 10 KB of payload.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the size in bytes of each item. The default is 1024.")]
        [CLIArgument("ds", "data-size", "Specifies the size in bytes of each item. The default is 1024.", null, false)]
        public long DataSize { get; set; } = 1024;

        /// <summary>
        /// A double, so fractional seconds such as 0.5 can be given.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the absolute expiration of each item in seconds. The default is 300.")]
        [CLIArgument("ae", "absolute-expiration", "Specifies the absolute expiration of each item in seconds. The default is 300.", null, false)]
        public double AbsoluteExpiration { get; set; } = 300;

        /// <summary>
        /// False unless the switch is named; when it is present, the client is to reach the cache
        /// through the load balancer's address.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies that the client connects to the cache through the load balancer IP address.")]
        [CLIArgument("lbe", "loadBalancer-enable", "Specifies that the client connects to the cache through the load balancer IP address.", false)]
        public SwitchParameter LoadBalancerEnabled { get; set; }
    }
}
