/*
 * Declares the statistics contract for bridging: operations sent and received, queue and
 * virtual-queue counts and sizes, state-transfer rate, bridge size and cache count, and
 * per-operation timing, with values readable by name through GetCounterValue.
 */
namespace Alachisoft.NCache.Bridging.Statistics
{
    public interface StatsCounter
    {
        string InstanceName { get; set; }

        bool UserHasAccessRights { get; }


        Alachisoft.NCache.Common.Monitoring.MetricsPublisher StatsPublisher { get; set; }

        void InitializePerfCounters();

        void IncrementOpeationsSentPerSecStats();

        void IncrementOperationsRecievedPerSecStats();

        void IncrementTotalOperationsSent(long sendOperation);
        void IncrementTotalOperationsSent();
        void IncrementOpeationsSentPerSecStats(long sentOperations);
        void IncrementTotalOperationsRecieved();
        void UpdateQueueCountStats(long count);

        void UpdateReplicatorVirtualQueueCountStats(long count);


        void IncrementStateTxfrPerSecStats();

        void StateTxfrCounterClear();
        /// <summary>
        /// Timing is taken as a begin and end pair; the end call gives how many bridge operations
        /// the sample covered, or 1 when omitted.
        /// </summary>
        void MsecPerBridgeOpBeginSample();
        void MsecPerBridgeOpEndSample(int bridgeOperationsCount = 1);
        void UpdateBridgeSize(long size);
        void UpdateBridgeCacheCount(long count);

        void Dispose();
        double GetCounterValue(string counterName);

        Common.Monitoring.Publisher PublishingCategory { get; set; }
        Common.Monitoring.Category Category { get; set; }
        void UpdateReplicatorVirtualQueueSize(long size);
    }
}
