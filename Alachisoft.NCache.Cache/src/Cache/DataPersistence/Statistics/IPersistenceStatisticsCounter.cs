/*
 * Declares the counters a persistence store updates. These cover queue count and size, read and
 * write rates, and average read and write times. It also exposes the last read and write times and
 * a lookup of any counter's value by name.
 */
using System;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Cache.DataPersistence.Statistics
{
    /// <summary>
    /// The counters a persistence store keeps of its reads, writes and queue.
    /// </summary>
    public interface IPersistenceStatisticsCounter : IDisposable
    {
        string InstanceName { get; set; }
        bool IsPORReplica { get; set; }
        Category Category { get; set; }
        ILogger NCacheLog { get; set; }
        MetricsPublisher StatsPublisher { get; set; }

        /// <summary>
        /// The flags say whether the cache runs in process, whether a module is configured and
        /// whether to register as monitorable; the last two have defaults.
        /// </summary>
        void InitializePersistencePerfCounters(bool inproc, bool ModuleConfigured = false, bool registerAsMonitorable = true);
        void SetPersistenceQueueCounter(long count);
        void SetPersistenceQueueSizeStats(long count);
        /// <summary>
        /// Each average-time counter has two overloads: one takes only the sample, and the other
        /// also takes its base value.
        /// </summary>
        void IncrementMsecPerPersistenceReadOpSample(long value);
        void IncrementMsecPerPersistenceReadOpSample(long value, long baseValue);
        void IncrementMsecPerPersistenceWriteOpSample(long value);
        void IncrementMsecPerPersistenceWriteOpSample(long value, long baseValue);
        void IncrementPersistenceReadOpPerSec(long value = 1);
        void IncrementPersistenceWriteOpPerSec(long value = 1);
        /// <summary>
        /// These begin and end calls are paired around a timed read, and the write pair below works
        /// the same way.
        /// </summary>
        void MsecPerPersistenceReadOpBeginSample();
        void MsecPerPersistenceReadOptEndSample();
        void MsecPerPersistenceWriteOpBeginSample();
        void MsecPerPersistenceWriteOptEndSample();
        void SetPersistenceLastReadTime();
        void SetPersistenceLastWriteTime();
        /// <summary>
        /// The instance name is built from the given name, the port and the in-process flag.
        /// </summary>
        string GetInstanceName(string instanceName, int port, bool inProc);
        double GetCounterValue(string counterName);
    }
}
