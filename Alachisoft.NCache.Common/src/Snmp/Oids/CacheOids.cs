using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Snmp.Oids
{
    /// <summary>
    /// SNMP table of the caches of this node: one row per instance. Column 1 of the entry is the row index; the
    /// next columns carry the instance's labels (MetaInfo, in the order its labels are
    /// published), then one column per counter, keyed by the counter's metric name.
    /// </summary>
    public static class CacheOids
    {
        public const string Entry = "1.3.6.1.4.1.12.1.1.1";

        public const string Index = Entry + ".1";

        public static readonly string[] MetaInfo = { "cache_id", "config_id", "server", "is_mirror" };

        private static readonly string[] Counters =
        {
            "ncache_count",
            "ncache_cache_size",
            "ncache_requests_per_sec",
            "ncache_additions_per_sec",
            "ncache_fetches_per_sec",
            "ncache_updates_per_sec",
            "ncache_deletes_per_sec",
            "ncache_hits_per_sec",
            "ncache_misses_per_sec",
            "ncache_expirations_per_sec",
            "ncache_evictions_per_sec",
            "ncache_cluster_ops_per_sec",
            "ncache_cpu_usage",
            "ncache_memory_usage",
            "ncache_network_usage",
            "ncache_total_cache_size",
            "ncache_configured_servers_count",
        };

        /// <summary>Column OIDs by name, labels first, in column order.</summary>
        public static IDictionary<string, string> GetCacheOidMappings()
        {
            return OidColumns.Map(Entry, MetaInfo, Counters);
        }
    }
}
