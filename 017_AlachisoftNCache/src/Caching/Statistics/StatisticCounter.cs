namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>The counters a cache's collectors keep; here, those of its replication to a bridge and of what a bridge applies on it.</summary>
    public interface StatisticCounter : IStatisticsCounter
    {
        void IncrementBridgeOperationsReceived(int count);

        void IncrementBridgeOperationsReceivedPerSec(int count);

        void MsecPerBridgeOpBeginSample();

        void MsecPerBridgeOpEndSample(int bridgeOperationsCount = 1);

        void IncrementBridgeOperationsSent(int count);

        void IncrementBridgeOperationsSentPerSec(int count);

        void SetBridgeQueueCount(long count);

        void SetBridgeQueueSize(long size);

        void ResetBridgeCounters();
    }
}
