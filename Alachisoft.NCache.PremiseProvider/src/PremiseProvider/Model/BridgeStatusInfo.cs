using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Management;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    /// <summary>
    /// represents multiple server nodes as dictionary
    /// holds status info of all nodes of a bridge
    /// </summary>
    public class BridgeStatusInfo
    {
        /// <summary>
        /// Status of each bridge node, keyed by node, plus the health of each cache in the bridge.
        /// </summary>
        public IDictionary<string, BridgeStatus> BridgeNodesStatus { get; set; }

        public List<CacheHealthStatus> bridgeCacheHealthStatuses { get; set; }
    }
}
