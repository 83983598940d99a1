namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>The counters a cache's collectors keep; here, those of its replication to a bridge.</summary>
    public interface StatisticCounter
    {
        void MsecPerBridgeOpBeginSample();

        void MsecPerBridgeOpEndSample(int bridgeOperationsCount = 1);

        void IncrementBridgeOperationsSent(int count);

        void IncrementBridgeOperationsSentPerSec(int count);

        void SetBridgeQueueCount(long count);

        void SetBridgeQueueSize(long size);

        void ResetBridgeCounters();
    }
}
