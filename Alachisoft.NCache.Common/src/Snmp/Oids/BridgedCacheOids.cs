using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Snmp.Oids
{
    /// <summary>
    /// SNMP table of the caches a bridge replicates to: one row per instance. Column 1 of the entry is the row index; the
    /// next columns carry the instance's labels (MetaInfo, in the order its labels are
    /// published), then one column per counter, keyed by the counter's metric name.
    /// </summary>
    public static class BridgedCacheOids
    {
        public const string Entry = "1.3.6.1.4.1.12.1.4.1";

        public const string Index = Entry + ".1";

        public static readonly string[] MetaInfo = { "bridge_id", "config_id", "cache_id", "server" };

        private static readonly string[] Counters =
        {
            "ncache_bridgedcache_queue_count",
            "ncache_bridgedcache_operations_received_per_sec",
            "ncache_bridgedcache_operations_sent_per_sec",
            "ncache_bridgedcache_replicator_queue_count",
            "ncache_bridgedcache_replicator_queue_size",
        };

        /// <summary>Column OIDs by name, labels first, in column order.</summary>
        public static IDictionary<string, string> GetCacheOidMappings()
        {
            return OidColumns.Map(Entry, MetaInfo, Counters);
        }
    }
}
