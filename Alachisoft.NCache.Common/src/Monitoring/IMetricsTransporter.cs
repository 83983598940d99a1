using Alachisoft.NCache.Common.Monitoring.MetricsServer.PublishingData;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>What a publisher of counters hands its metadata and data to (the metric server).</summary>
    public interface IMetricsTransporter
    {
        void PublishMetadata(string sessionId, string version, BridgeMetaData bridgeMetaData);

        void PublishMetadata(string sessionId, string version, BridgeCacheMetaData bridgeMetaData);

        void PublishMetadata(string sessionId, CounterMetadataCollection counterMeta);

        PublishCountersDataResult PublishData(string session, CounterDataCollection data);
    }

    /// <summary>Gives the transporter a publisher sends through, or null when there is none.</summary>
    public interface IMetricsTransporterFactory
    {
        IMetricsTransporter CreateTransporter();
    }

    /// <summary>A component that publishes its own metadata (a bridge, a bridged cache).</summary>
    public interface IPublisherContextMetaPublisher
    {
        void PublishMetadata(IMetricsTransporter transporter);
    }

    /// <summary>Kind of component whose counters are published.</summary>
    public enum MonitoringEntityType
    {
        Cache,
        Counter,
        Publisher
    }

    public interface IMonitorableEntity
    {
        MonitoringEntityType GetEntityType { get; }
    }

    /// <summary>A counter set a publisher reads each interval.</summary>
    public interface ICounterMonitorableEntity : IMonitorableEntity
    {
        CounterMetadataCollection Metadata { get; }

        IntervalCounterDataCollection Data { get; }
    }
}
