/*
 * Data-model record for bridged-cache metadata with an integer key and metric sessions.
 * FromBridgedCacheMetaData copies only four fields into a new instance: config id, bridge id,
 * cache id and session id. Id stays zero and Metrics stays null.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.MetricServer.DataModel
{
    public class BridgeCache : BridgeCacheMetaData
    {
        public int Id { set; get; }

        public virtual List<MetricsDBSession> Metrics { set; get; }

        internal static BridgeCache FromBridgedCacheMetaData(BridgeCacheMetaData bridgeCache)
        {
            return new BridgeCache()
            {
                BridgeConfigId = bridgeCache.BridgeConfigId,
                BridgeId = bridgeCache.BridgeId,
                CacheId = bridgeCache.CacheId,
                SessionId = bridgeCache.SessionId
            };
        }
    }
}
