using Alachisoft.NCache.Common.Monitoring.MetricsServer.PublishingData;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// What publishers (cache servers, clients, bridges) call on the metric server. Every call
    /// names the publisher's session; metadata comes before counter data.
    /// </summary>
    public interface IMetricServer : IMetricsTransporter
    {
        void PublishMetadata(string sessionId, string version, CacheMetaData cacheMeta);

        void PublishMetadata(string sessionId, string version, BridgeMetaData bridgeMetaData);

        void PublishMetadata(string sessionId, string version, BridgeCacheMetaData bridgeMetaData);

        void PublishMetadata(string sessionId, string version, ClientMetaData clientMeta);

        void PublishMetadata(string sessionId, CounterMetadataCollection counterMeta);

        PublishCountersDataResult PublishData(string session, CounterDataCollection data);

        void PublishData(string session, APILogDataCollection data);

        void PublishData(string session, ClusterHealthData data);
    }
}
