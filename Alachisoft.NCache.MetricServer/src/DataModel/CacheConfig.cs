/*
 * Data-model record for cache metadata with its own key, metric sessions, and cache and config ids
 * stored flat. FromCacheMetaData builds one from a CacheMetaData. It lifts CacheId and ConfigId
 * out of the source's Identifier object and copies ten other fields directly, so Id and Metrics
 * stay unset.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.MetricServer.DataModel
{
    public class CacheConfig : CacheMetaData
    {
        public int Id { set; get; }

        public string ConfigId { set; get; }

        public string CacheId { set; get; }

        public virtual List<MetricsDBSession> Metrics { set; get; }

        public static CacheConfig FromCacheMetaData(CacheMetaData metaData)
        {
            // The source's Identifier must be non-null, or this initializer throws before any
            // object is returned.
            return new CacheConfig
            {
                CacheId = metaData.Identifier.CacheId,
                ClusterIP = metaData.ClusterIP,
                ClientServerIP = metaData.ClientServerIP,
                ClientServerPort = metaData.ClientServerPort,
                ConfigId = metaData.Identifier.ConfigId,
                SessionID = metaData.SessionID,
                Topology = metaData.Topology,
                ConfiguredServers = metaData.ConfiguredServers,
                CacheSize = metaData.CacheSize,
                ConfiguredServersCount = metaData.ConfiguredServersCount,
                FromReplica = metaData.FromReplica,
                InstallationType = metaData.InstallationType
            };
        }
    }
}
