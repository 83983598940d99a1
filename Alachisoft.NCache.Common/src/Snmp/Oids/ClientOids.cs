using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Snmp.Oids
{
    /// <summary>
    /// SNMP table of the client processes: one row per instance. Column 1 of the entry is the row index; the
    /// next columns carry the instance's labels (MetaInfo, in the order its labels are
    /// published), then one column per counter, keyed by the counter's metric name.
    /// </summary>
    public static class ClientOids
    {
        public const string Entry = "1.3.6.1.4.1.12.1.2.1";

        public const string Index = Entry + ".1";

        public static readonly string[] MetaInfo = { "cache_id", "config_id", "client_ip" };

        private static readonly string[] Counters =
        {
            "ncache_client_requests_per_sec",
            "ncache_client_additions_per_sec",
            "ncache_client_fetches_per_sec",
            "ncache_client_updates_per_sec",
            "ncache_client_deletes_per_sec",
            "ncache_client_read_operations_per_sec",
            "ncache_client_write_operations_per_sec",
            "ncache_client_average_item_size",
        };

        /// <summary>Column OIDs by name, labels first, in column order.</summary>
        public static IDictionary<string, string> GetCacheOidMappings()
        {
            return OidColumns.Map(Entry, MetaInfo, Counters);
        }
    }
}
