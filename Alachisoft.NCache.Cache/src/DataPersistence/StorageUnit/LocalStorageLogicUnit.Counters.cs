/*
 * Keeps a local store's persistence counters in memory. InitializeCounters builds a
 * StoreStatisticsCounter, callers feed it through its setters, increments and begin/end samples,
 * and GetCounterValue reads the values back by name. Plain counts are written with Interlocked.
 * The timing sums, the stopwatches and the last read and write times share one lock, so an average
 * is never read halfway through an update. No operating-system counters are created, and
 * initialization and Dispose do nothing.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Alachisoft.NCache.Cache.DataPersistence.Statistics;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    internal partial class LocalStorageLogicUnit
    {
        /// <summary>
        /// The instance name comes from the counter's own GetInstanceName with port 0, so an
        /// in-process cache named "demo" in process 4100 becomes "demo - 4100:0".
        /// </summary>
        private IPersistenceStatisticsCounter InitializeCounters(CacheInfo cacheInfo, bool inProc, bool isStartingAsMirror)
        {
            IPersistenceStatisticsCounter counter = new StoreStatisticsCounter();
            counter.NCacheLog = _logger;
            counter.IsPORReplica = isStartingAsMirror;
            counter.InstanceName = counter.GetInstanceName(cacheInfo.Name, 0, inProc);
            counter.InitializePersistencePerfCounters(inProc);
            return counter;
        }
    }

    /// <summary>
    /// The persistence counters of one store, kept in memory and read by name.
    /// </summary>
    internal class StoreStatisticsCounter : IPersistenceStatisticsCounter
    {
        /// <summary>
        /// Guards the stopwatches, the millisecond and sample sums and the last times; the
        /// Interlocked fields are not written under it.
        /// </summary>
        private readonly object _mutex = new object();
        /// <summary>
        /// There is one stopwatch for each direction, so a second begin before an end restarts it
        /// and only the later begin is measured.
        /// </summary>
        private readonly Stopwatch _readWatch = new Stopwatch();
        private readonly Stopwatch _writeWatch = new Stopwatch();
        /// <summary>
        /// The per-second counters are running totals here, not rates.
        /// </summary>
        private long _queueCount, _queueSize, _reads, _writes;
        /// <summary>
        /// The average is the millisecond sum over the sample count, for example 30 ms over 3
        /// samples reads 10.
        /// </summary>
        private double _readMsecs, _readSamples, _writeMsecs, _writeSamples;
        private DateTime _lastRead, _lastWrite;

        public string InstanceName { get; set; }
        public bool IsPORReplica { get; set; }
        public Category Category { get; set; }
        public ILogger NCacheLog { get; set; }
        public MetricsPublisher StatsPublisher { get; set; }

        public void InitializePersistencePerfCounters(bool inproc, bool ModuleConfigured = false, bool registerAsMonitorable = true)
        {
        }

        public void SetPersistenceQueueCounter(long count) { Interlocked.Exchange(ref _queueCount, count); }
        public void SetPersistenceQueueSizeStats(long count) { Interlocked.Exchange(ref _queueSize, count); }
        /// <summary>
        /// The one-argument form counts one sample. The two-argument form adds baseValue samples,
        /// so a batch of 5 reads taking 40 ms adds 40 and 5 and averages 8.
        /// </summary>
        public void IncrementMsecPerPersistenceReadOpSample(long value) { IncrementMsecPerPersistenceReadOpSample(value, 1); }
        public void IncrementMsecPerPersistenceReadOpSample(long value, long baseValue) { lock (_mutex) { _readMsecs += value; _readSamples += baseValue; } }
        public void IncrementMsecPerPersistenceWriteOpSample(long value) { IncrementMsecPerPersistenceWriteOpSample(value, 1); }
        public void IncrementMsecPerPersistenceWriteOpSample(long value, long baseValue) { lock (_mutex) { _writeMsecs += value; _writeSamples += baseValue; } }
        public void IncrementPersistenceReadOpPerSec(long value = 1) { Interlocked.Add(ref _reads, value); }
        public void IncrementPersistenceWriteOpPerSec(long value = 1) { Interlocked.Add(ref _writes, value); }
        public void MsecPerPersistenceReadOpBeginSample() { lock (_mutex) _readWatch.Restart(); }
        /// <summary>
        /// Adds the fractional milliseconds since the matching begin and counts one sample.
        /// </summary>
        public void MsecPerPersistenceReadOptEndSample() { lock (_mutex) { _readWatch.Stop(); _readMsecs += _readWatch.Elapsed.TotalMilliseconds; _readSamples++; } }
        public void MsecPerPersistenceWriteOpBeginSample() { lock (_mutex) _writeWatch.Restart(); }
        public void MsecPerPersistenceWriteOptEndSample() { lock (_mutex) { _writeWatch.Stop(); _writeMsecs += _writeWatch.Elapsed.TotalMilliseconds; _writeSamples++; } }
        /// <summary>
        /// Kept as local time and turned into an OLE Automation date only when read.
        /// </summary>
        public void SetPersistenceLastReadTime() { lock (_mutex) _lastRead = DateTime.Now; }
        public void SetPersistenceLastWriteTime() { lock (_mutex) _lastWrite = DateTime.Now; }

        public string GetInstanceName(string instanceName, int port, bool inProc)
        {
            // Out of process the name is returned unchanged; in process it gains the process id
            // and the port.
            return inProc ? instanceName + " - " + Process.GetCurrentProcess().Id + ":" + port : instanceName;
        }

        /// <summary>The counter of the given name; totals for the per-second counters, 0 for a name it does not keep.</summary>
        public double GetCounterValue(string counterName)
        {
            lock (_mutex)
            {
                switch (counterName)
                {
                    case "Db Reads/sec": return _reads;
                    case "Db Writes/sec": return _writes;
                    // With no samples this reads 0 instead of dividing by zero; an unset last time
                    // likewise reads 0.
                    case "Average ms/Db read": return _readSamples == 0 ? 0 : _readMsecs / _readSamples;
                    case "Average ms/Db write": return _writeSamples == 0 ? 0 : _writeMsecs / _writeSamples;
                    case "Last Db Read Time": return _lastRead == default(DateTime) ? 0 : _lastRead.ToOADate();
                    case "Last Db Write Time": return _lastWrite == default(DateTime) ? 0 : _lastWrite.ToOADate();
                    case "PersistQ Count": return _queueCount;
                    case "PersistQ Size": return _queueSize;
                    default: return 0;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
