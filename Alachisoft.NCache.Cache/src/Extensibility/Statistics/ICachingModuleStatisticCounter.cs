/*
 * Declares the counters a caching module keeps. Its size is set directly. Counts of buckets,
 * queues, indexes, instances, documents and index size rise through Increment calls. Per-second
 * counters rise by one or, through the IncrementBy forms, by a given count. Latencies are taken as
 * Begin/End sample pairs, and GetCounterValue reads any counter back by name.
 */
using System;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Extensibility.Statistics
{
    /// <summary>The counters of a cache's caching module, as the module and its collectors use them.</summary>
    public interface ICachingModuleStatisticCounter : IDisposable
    {
        bool IsPORReplica { get; set; }

        MetricsPublisher StatsPublisher { get; set; }

        Category Category { get; set; }

        ILogger NCacheLog { get; set; }

        string GetInstanceName(string instanceName, int port, bool inProc);

        double GetCounterValue(string counterName);

        /// <summary>
        /// ModuleConfigured defaults to true here, while StoreStatisticsCounter's
        /// InitializePersistencePerfCounters defaults it to false.
        /// </summary>
        void InitializePerfCounters(bool inproc, bool ModuleConfigured = true, bool registerAsMonitorable = true);

        void SetModuleSize(long value);

        void IncrementBucketsToSendCount(long count);

        void IncrementBucketsToReceiveCount(long count);

        void IncrementWriterQueueCount(long count);

        void IncrementWriterReplicaQueueCount(long count);

        void IncrementIndexesCount(long count);

        void IncrementLiveInstancesCount(long count);

        void IncrementDocumentsCount();

        void IncrementDocumentsCount(long count);

        void IncrementCommitsOpCount();

        void IncrementTotalIndexSize(long count);

        void IncrementUpdatesPerSec();

        void IncrementSearchesPerSec();

        void IncrementFetchesPerSec();

        void IncrementDeletesPerSec();

        void IncrementRequestsPerSec();

        void IncrementStateTransferPerSec();

        void IncrementByUpdatesPerSec(long count);

        void IncrementBySearchesPerSec(long count);

        void IncrementByAdditionsPerSec(long count);

        void IncrementByFetchesPerSec(long count);

        void IncrementByDeletesPerSec(long count);

        void IncrementByRequestsPerSec(long count);

        void IncrementByStateTransferPerSec(long count);

        /// <summary>
        /// The timings come in Begin/End pairs for searches, fetches, writes, updates and deletes.
        /// </summary>
        void MsecPerSearchBeginSample();

        void MsecPerSearchEndSample();

        void MsecPerFetchBeginSample();

        void MsecPerFetchEndSample();

        void MsecPerWriteBeginSample();

        void MsecPerWriteEndSample();

        void MsecPerUpdateBeginSample();

        void MsecPerUpdateEndSample();

        void MsecPerDeleteBeginSample();

        void MsecPerDeleteEndSample();

        void IncrementAdditionsPerSec();
    }
}
