/*
 * Declares every operation a cache counter collector offers, so all collectors can be driven
 * through one type; counters are read by name through IStatisticsCounter and released through
 * IDisposable. Its properties and GetInstanceName have the same names and shapes as members of
 * CustomStatsCollectorBase and PerfStatsCollectorBase. Most members increment, set or time one
 * named counter, and the Begin and End sample members come in pairs by name around the operation
 * they time.
 */
using System;
using Alachisoft.NCache.Common.Collections;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>The counters a cache's collectors keep (the members the combined collector hands to each of them).</summary>
    public interface StatisticCounter : IStatisticsCounter, IDisposable
    {
        string InstanceName { get; set; }

        /// <summary>
        /// Get-only here; PerfStatsCollectorBase answers it by probing the Processor category on
        /// every read, giving false wherever that probe throws.
        /// </summary>
        bool UserHasAccessRights { get; }

        bool IsPORReplica { get; set; }

        MetricsPublisher StatsPublisher { get; set; }

        Category Category { get; set; }

        ILogger NCacheLog { get; set; }

        /// <summary>
        /// A call through this interface takes the defaults declared here, ModuleConfigured false
        /// and registerAsMonitorable true, whatever defaults an implementation declares, because C#
        /// takes optional values from the type the call is made through.
        /// </summary>
        void InitializePerfCounters(bool inproc, bool ModuleConfigured = false, bool registerAsMonitorable = true);

        void CombinedPerSec(long value);

        void DecrementRunningReaders();

        void DecrementRunningTasks();

        void DecrementWaitingTasks();

        void decrementWBFailureRetryCounter();

        /// <summary>
        /// Both collector bases build the name the same way: in process "demo" becomes "demo - "
        /// plus the process id, out of process port 9800 gives "demo:9800", and a port of 0 keeps
        /// "demo".
        /// </summary>
        string GetInstanceName(string instanceName, int port, bool inProc);

        void IncrementAddPerSecStats();

        void IncrementAvgQuerySize(long value);

        void IncrementBridgeOperationsReceived(int count);

        void IncrementBridgeOperationsReceivedPerSec(int count);

        void IncrementBridgeOperationsSent(int count);

        void IncrementBridgeOperationsSentPerSec(int count);

        void IncrementByAddPerSecStats(long value);

        void IncrementByDelPerSecStats(long value);

        void IncrementByGetPerSecStats(long value);

        void IncrementByHitsPerSecStats(long value);

        void IncrementByHitsRatioPerSecBaseStats(long value);

        void IncrementByHitsRatioPerSecStats(long value);

        void IncrementByMissPerSecStats(long value);

        void IncrementByUpdPerSecStats(long value);

        void IncrementCacheLastAccessCountStats(long count);

        void IncrementCacheSize();

        void IncrementCacheSizeBy(long value);

        void IncrementCombinedPerSecRate();

        void IncrementCountStats(long count);

        void IncrementCountStatsBy(long count);

        void IncrementDataBalPerSecStats();

        void IncrementDataBalPerSecStatsBy(long value);

        void IncrementDelPerSecStats();

        void IncrementDelPerSecStats(int value);

        void IncrementDSFailedOpsPerSec();

        void IncrementDSFailedOpsPerSecBy(long value);

        void IncrementDSUpdatePerSec();

        void IncrementDSUpdatePerSecBy(long value);

        void IncrementEvictionIndexSize();

        void IncrementEvictionIndexSizeBy(long value);

        void IncrementEvictPerSecStats();

        void IncrementEvictPerSecStatsBy(long value);

        void IncrementExpiryPerSecStats();

        void IncrementExpiryPerSecStatsBy(long value);

        void IncrementGetPerSecStats();

        void IncrementGroupIndexSize();

        void IncrementGroupIndexSizeBy(long value);

        void IncrementHitsPerSecStats();

        void IncrementHitsRatioPerSecBaseStats();

        void IncrementHitsRatioPerSecStats();

        void IncrementMappedPerSecRate();

        void IncrementMessageDeliverPerSec();

        void IncrementMessageDeliverPerSec(long value);

        void IncrementMessageExpiredPerSec(long value);

        /// <summary>
        /// Called through this interface without an argument, it passes a count of 1.
        /// </summary>
        void IncrementMessagePublishedPerSec(long count = 1);

        void IncrementMirrorQueueSizeStats(long count);

        void IncrementMissPerSecStats();

        void IncrementMsecPerMessagePublish(long count);

        void IncrementQueryIndexSize();

        void IncrementQueryIndexSizeBy(long value);

        void IncrementQueryPerSec();

        void IncrementQueryPerSecBy(long value);

        void IncrementReadThruPerSec();

        void IncrementReadThruPerSecBy(long value);

        void IncrementReducedPerSecRate();

        void IncrementRunningReaders();

        void IncrementRunningTasks();

        void IncrementRunningTasksBy(long value);

        void IncrementSlidingIndexQueueSizeStats(long count);

        void IncrementStateTxfrPerSecStats();

        void IncrementStateTxfrPerSecStatsBy(long value);

        void IncrementUpdPerSecStats();

        void IncrementWaitingTasks();

        void IncrementWaitingTasksBy(long value);

        void IncrementWBEvictionRate();

        void IncrementWriteBehindPerSec();

        void IncrementWriteBehindPerSecBy(long value);

        void IncrementWriteThruPerSec();

        void IncrementWriteThruPerSecBy(long value);

        void MappedPerSec(long value);

        void MsecPerAddBeginSample();

        void MsecPerAddEndSample();

        void MsecPerBridgeOpBeginSample();

        /// <summary>
        /// bridgeOperationsCount is 1 for calls through this interface that leave it out.
        /// </summary>
        void MsecPerBridgeOpEndSample(int bridgeOperationsCount = 1);

        void MsecPerDelBeginSample();

        void MsecPerDelEndSample();

        void MsecPerDSUpdBeginSample();

        void MsecPerDSUpdEndSample();

        void MsecPerDSUpdEndSample(long bulkCount);

        void MsecPerDSWriteBeginSample();

        void MsecPerDSWriteEndSample();

        void MsecPerDSWriteEndSample(long bulkCount);

        void MsecPerGetBeginSample();

        void MsecPerGetEndSample();

        void MsecPerQueryExecutionTimeBeginSample();

        void MsecPerQueryExecutionTimeEndSample();

        void MsecPerReadThruAvgBeginSample();

        void MsecPerReadThruAvgEndSample();

        void MsecPerUpdBeginSample();

        void MsecPerUpdEndSample();

        void MsecPerWriteBehindAvgEndSample();

        void MsecPerWriteBehindvgBeginSample();

        void MsecPerWriteThruAvgBeginSample();

        void MsecPerWriteThruAvgEndSample();

        /// <summary>
        /// The counter is chosen by the counterType string and changed by counterOperation; count
        /// is 1 when a call through this interface leaves it out.
        /// </summary>
        void PubSubCounterSetter(string counterType, PerformanceOperator counterOperation, long count = 1);

        void ReducedPerSec(long value);

        void ResetBridgeCounters();

        void ResetStateTransferPerfmonCounter();

        void RunningTasksCount(long value);

        void SetAllDataTypeCounters(DataTypeCounters counters);

        void SetBridgeQueueCount(long count);

        void SetBridgeQueueSize(long size);

        void SetCacheSize(long value);

        void SetDataTypeCounters(DataTypeCounters counters, Common.Caching.EntryType Type);

        void SetEvictionIndexSize(long value);

        void SetExpirationIndexSize(long value);

        void IncrementPoolRentsPerSecBy(long value);

        void IncrementPoolReleasesPerSecBy(long value);

        void IncrementPoolMissesPerSecBy(long value);

        void SetPooledObjects(long value);

        void SetGroupIndexSize(long value);

        /// <summary>
        /// Like PubSubCounterSetter, this picks its counter by the counterType string.
        /// </summary>
        void SetPubSubCounter(long value, string counterType);

        void SetQueryIndexSize(long value);

        void SetQueryPerSec(long value);

        void SetWBCurrentBatchOpsCounter(long value);

        void SetWBFailureRetryCounter(long value);

        void SetWBQueueCounter(long value);

        void WaitingTasksCount(long value);

        void IncrementEventsPublishedPerSec();

        void IncrementEventsOverwrittenPerSec();
    }
}
