using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Snmp.Oids
{
    /// <summary>
    /// SNMP table of the bridges: one row per instance. Column 1 of the entry is the row index; the
    /// next columns carry the instance's labels (MetaInfo, in the order its labels are
    /// published), then one column per counter, keyed by the counter's metric name.
    /// </summary>
    public static class BridgeOids
    {
        public const string Entry = "1.3.6.1.4.1.12.1.3.1";

        public const string Index = Entry + ".1";

        public static readonly string[] MetaInfo = { "bridge_id", "config_id", "server", "is_mirror" };

        private static readonly string[] Counters =
        {
            "ncache_bridge_queue_count",
            "ncache_bridge_operations_received",
            "ncache_bridge_operations_received_per_sec",
            "ncache_bridge_operations_sent",
            "ncache_bridge_operations_sent_per_sec",
            "ncache_bridge_replicator_queue_count",
            "ncache_bridge_replicator_queue_size",
            "ncache_bridge_state_transfer_per_sec",
            "ncache_bridge_cache_size",
            "ncache_bridge_cache_count",
        };

        /// <summary>Column OIDs by name, labels first, in column order.</summary>
        public static IDictionary<string, string> GetCacheOidMappings()
        {
            return OidColumns.Map(Entry, MetaInfo, Counters);
        }
    }
}
