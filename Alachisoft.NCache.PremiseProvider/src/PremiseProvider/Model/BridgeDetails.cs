/*
 * Plain data holders for a bridge: its identity, its caches keyed by name with a status string
 * each, and an untyped list of servers.
 */
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    public class BridgeDetails
    {
        public string ConfigId { get; set; }
        public string Name { get; set; }
        public IDictionary<string, BridgeCacheDetails> BridgeCaches { get; set; }
        public ArrayList ServerInfos { get; set; }
    }

    public class BridgeCacheDetails
    {
        public string Name { get; set; }
        public string Status { get; set; }
    }
}
