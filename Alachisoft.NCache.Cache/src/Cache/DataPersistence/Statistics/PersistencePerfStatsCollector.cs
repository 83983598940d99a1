/*
 * Keeps the Windows performance counters that describe the persistence layer: the size and count
 * of its queue, database reads and writes per second, average read and write times, and the last
 * read and write times. Callers build the collector with an instance name, then call
 * InitializePersistencePerfCounters. That call opens every counter under one category and
 * instance, files each one by name in _gardariaCounters and, when the collector runs out of
 * process, registers it with the StatsPublisher. The persistence code then updates the counters
 * through the IPersistenceStatisticsCounter methods. The monitoring side reads Metadata first,
 * which builds _counterIDMap, and then reads Data, which samples the counters in
 * _availableCounters. Dispose removes each counter instance and nulls its field, so every update
 * method then does nothing.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Caching.Statistics;
using System.Collections.Generic;
using Alachisoft.NCache.Common;

using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Caching.Statistics;

using Alachisoft.NCache.Common.Logger;
using System.Runtime.InteropServices;

namespace Alachisoft.NCache.Cache.DataPersistence.Statistics
{
    /// <summary>
    /// In process perfromance counters collection.
    /// </summary>
    public class PersistencePerfStatsCollector : IDisposable, IPersistenceStatisticsCounter, ICounterMonitorableEntity
    {
        /// <summary>Cache Perf Mon Category Name</summary>
        const String PC_CATEGORY = "GardaRia Persistence";
        /// <summary>
        /// Instance name shared by every counter this class opens, and reported in Metadata and
        /// Data; it is computed once in the constructor by GetInstanceName.
        /// </summary>
        private string _instanceName;
        /// <summary>
        /// Set true only after all counters open without an exception; RegisterAsMonitorableEntity
        /// checks it, so a failed or Linux start is never published.
        /// </summary>
        private bool _populationSuccessful;
        ILogger _gardariaLog;
        /// <summary>
        /// Maps counter names to the short IDs that Data uses as keys; it is null until Metadata
        /// (through GenerateIDMap) has run.
        /// </summary>
        private CounterIDMap _counterIDMap;

        /// <summary>Perfmon Raw Counters for Database</summary>
        private PerformanceCounter _pcQueueSize;
        /// <summary>
        /// Holds the count set by SetPersistenceQueueCounter, while _pcQueueSize above it is set,
        /// incremented and decremented separately.
        /// </summary>
        private PerformanceCounter _pcQueueCount;
        private PerformanceCounter _pcReadOpPerSec;
        private PerformanceCounter _pcWriteOpPerSec;

        /// <summary>Perfmon Computed Counters for Database</summary>
        private PerformanceCounter _pcAvgReadOpTime;
        /// <summary>
        /// Denominator of the read-time average: each sample adds to _pcAvgReadOpTime and adds one,
        /// or a given base value, to this counter.
        /// </summary>
        private PerformanceCounter _pcAvgReadOpTimeBase;
        /// <summary>
        /// Timer for the BeginSample/EndSample pair of read methods; its Current value is added to
        /// the average when a sample ends.
        /// </summary>
        private UsageStats _usMsecPerReaderOp;

        private PerformanceCounter _pcAvgWriteOpTime;
        private PerformanceCounter _pcAvgWriteOpTimeBase;
        private UsageStats _usMsecPerWriterOp;

        private PerformanceCounter _pcLastReadTime;
        private PerformanceCounter _pcLastWriteTime;
        /// <summary>
        /// Every opened counter, keyed by its CounterName, filled once by StoreCounters and
        /// searched by PopulateCounters.
        /// </summary>
        private readonly Dictionary<string, PerformanceCounter> _gardariaCounters = new Dictionary<string, PerformanceCounter>();
        /// <summary>
        /// Subset of _gardariaCounters chosen for publishing; it is also the lock object that keeps
        /// Data from sampling while the list changes.
        /// </summary>
        private readonly List<PerformanceCounter> _availableCounters = new List<PerformanceCounter>();


        public PersistencePerfStatsCollector(string instanceName, bool inProc)
        {
            // The port argument is default (0), so an in-process name ends in ":0".
            _instanceName = GetInstanceName(instanceName, default, inProc);
        }

        public PersistencePerfStatsCollector(string instanceName, int port, bool inProc)
        {
            _instanceName = GetInstanceName(instanceName, port, inProc);
        }

        public void Dispose()
        {
            // Each block below follows the same steps: remove the instance from the shared counter
            // data, dispose the object, then null the field. Nulling the field makes a second
            // Dispose skip it and turns later update calls into no-ops through their null checks.
            lock (this)
            {
                if (_pcQueueSize != null)
                {
                    _pcQueueSize.RemoveInstance();
                    _pcQueueSize.Dispose();
                    _pcQueueSize = null;
                }

                if (_pcQueueCount != null)
                {
                    _pcQueueCount.RemoveInstance();
                    _pcQueueCount.Dispose();
                    _pcQueueCount = null;
                }

                if (_pcReadOpPerSec != null)
                {
                    _pcReadOpPerSec.RemoveInstance();
                    _pcReadOpPerSec.Dispose();
                    _pcReadOpPerSec = null;
                }

                if (_pcWriteOpPerSec != null)
                {
                    _pcWriteOpPerSec.RemoveInstance();
                    _pcWriteOpPerSec.Dispose();
                    _pcWriteOpPerSec = null;
                }

                if (_pcAvgReadOpTime != null)
                {
                    _pcAvgReadOpTime.RemoveInstance();
                    _pcAvgReadOpTime.Dispose();
                    _pcAvgReadOpTime = null;
                }

                if (_pcAvgReadOpTimeBase != null)
                {
                    _pcAvgReadOpTimeBase.RemoveInstance();
                    _pcAvgReadOpTimeBase.Dispose();
                    _pcAvgReadOpTimeBase = null;
                }

                if (_pcAvgWriteOpTime != null)
                {
                    _pcAvgWriteOpTime.RemoveInstance();
                    _pcAvgWriteOpTime.Dispose();
                    _pcAvgWriteOpTime = null;
                }

                if (_pcAvgWriteOpTimeBase != null)
                {
                    _pcAvgWriteOpTimeBase.RemoveInstance();
                    _pcAvgWriteOpTimeBase.Dispose();
                    _pcAvgWriteOpTimeBase = null;
                }

                if (_pcLastReadTime != null)
                {
                    _pcLastReadTime.RemoveInstance();
                    _pcLastReadTime.Dispose();
                    _pcLastReadTime = null;
                }

                if (_pcLastWriteTime != null)
                {
                    _pcLastWriteTime.RemoveInstance();
                    _pcLastWriteTime.Dispose();
                    _pcLastWriteTime = null;
                }
            }
        }
 #region IMonitorableEntity Members

        public CounterMetadataCollection Metadata
        {
            get
            {
                // Builds the metadata from the installer's counter definitions, filtered by
                // Category, and then rebuilds _counterIDMap from it. Each read of this property
                // replaces the map that Data depends on.
                CounterMetadataCollection collection = StatsMetricsUtil.Metadata(new PerfInstaller().CounterData, Publisher.Cache, Category);
                GenerateIDMap(collection);
                collection.FromReplica = IsPORReplica;
                collection.Category = Publisher.Cache;
                collection.Version = StatsPublisher.NCacheVersion;
                collection.InstanceName = InstanceName;
                return collection;
            }
        }

        public IntervalCounterDataCollection Data
        {
            get
            {
                // Reads one sample from each published counter, keyed by its ID. This needs
                // _counterIDMap, so Metadata must have been read before Data.
                Dictionary<short, double> data = new Dictionary<short, double>();
                lock (_availableCounters)
                {
                    try
                    {
                        foreach (PerformanceCounter counter in _availableCounters)
                        {
                            // Two counters that map to the same ID throw an exception carrying the
                            // counter name, instead of letting one value overwrite the other
                            // silently.
                            if (!data.ContainsKey(_counterIDMap.GetCounerID(counter.CounterName)))
                                data.Add(_counterIDMap.GetCounerID(counter.CounterName), counter.NextValue());
                            else
                            {
                                throw new Exception(counter.CounterName);
                            }
                        }

                        return new IntervalCounterDataCollection
                        {
                            Values = data,
                            Timestamp = DateTime.UtcNow,
                            FromReplica = IsPORReplica,
                            PublisherType = Publisher.Cache,
                            InstanceName = InstanceName
                        };
                    }
                    catch (Exception)
                    {

                        throw;
                    }
                }
            }
        }


        public Publisher PublisherType
        {
            get { return Publisher.Cache; }
        }

        public bool MergeCounters
        {
            get { return true; }
        }

        public MonitoringEntityType GetEntityType
        {
            get { return MonitoringEntityType.Publisher; }
        }

        public bool IsPrimary
        {
            get { return true; }
        }

        #endregion


        internal void GenerateIDMap(CounterMetadataCollection counterMetadataCollection)
        {
            // A new map replaces the old one, so IDs always reflect the latest metadata collection
            // passed in.
            _counterIDMap = new CounterIDMap();
            _counterIDMap.AssignAndAddCounters(counterMetadataCollection.Counters);
        }

        public string InstanceName
        {
            get { return _instanceName; }
            set{ _instanceName = value; }
        }

        public bool IsPORReplica { get; set; }

        public bool UserHasAccessRights
        {
            get
            {
                try
                {
                    return true;
                }
                catch (Exception ex)
                {
                    if (NCacheLog.IsInfoEnabled)
                        NCacheLog.Info("PerfStatsCollector.UserHasAccessRights", ex.Message);

                    return false;
                }
            }
        }

        public ILogger NCacheLog
        {
            get { return _gardariaLog; }
            set { _gardariaLog = value; }
        }

        public Alachisoft.NCache.Common.Monitoring.Category Category{get; set;}

        public MetricsPublisher StatsPublisher { get; set; }

        public string GetInstanceName(string instanceName, int port, bool inProc)
        {

            // An optional InstanceNameText app setting becomes a prefix. With the setting "node",
            // the name "cache1", in-process, process id 1234 and port 9800, the result is
            // "node_cache1 - 1234:9800". Out of process the result is "node_cache1".
            if (System.Configuration.ConfigurationManager.AppSettings["InstanceNameText"] != null)
                instanceName = System.Configuration.ConfigurationManager.AppSettings["InstanceNameText"] + "_" + instanceName;

            if (inProc)
                return instanceName + " - " + Process.GetCurrentProcess().Id + ":" + port;
            return instanceName;
        }

        public void InitializePersistencePerfCounters(bool inproc, bool ModuleConfigured = false, bool registerAsMonitorable=true)
        {
            // System.Diagnostics.PerformanceCounter is a Windows facility. On Linux nothing is
            // opened and nothing is registered, and every update method then finds null fields and
            // does nothing.
            if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                _populationSuccessful = false;
                return;
            }

            try
            {
                if (!UserHasAccessRights)
                    return;

                lock (this)
                {
                    // The final false opens each counter writable, which the RawValue assignments
                    // and Increment calls below require. A missing category or counter throws, and
                    // the catch turns that into a logged failure.
                    _pcQueueSize = new PerformanceCounter(PC_CATEGORY, "PersistQ Size",
                        _instanceName, false);

                    _pcQueueCount = new PerformanceCounter(PC_CATEGORY, "PersistQ Count",
                        _instanceName, false);

                    _pcReadOpPerSec = new PerformanceCounter(PC_CATEGORY, "Db Reads/sec",
                        _instanceName, false);
                    _pcWriteOpPerSec = new PerformanceCounter(PC_CATEGORY, "Db Writes/sec",
                         _instanceName, false);

                    _usMsecPerReaderOp = new UsageStats();
                    _pcAvgReadOpTime = new PerformanceCounter(PC_CATEGORY, "Average ms/Db read",
                        _instanceName, false);
                    _pcAvgReadOpTimeBase = new PerformanceCounter(PC_CATEGORY, "Average ms/Db read Base",
                        _instanceName, false);
                    
                    _usMsecPerWriterOp = new UsageStats();
                    _pcAvgWriteOpTime = new PerformanceCounter(PC_CATEGORY, "Average ms/Db write",
                        _instanceName, false);
                    _pcAvgWriteOpTimeBase = new PerformanceCounter(PC_CATEGORY, "Average ms/Db write Base",
                        _instanceName, false);

                    _pcLastReadTime = new PerformanceCounter(PC_CATEGORY, "Last Db Read Time", _instanceName, false);
                    _pcLastWriteTime = new PerformanceCounter(PC_CATEGORY, "Last Db Write Time", _instanceName, false);

                    // counters are loaded successfully
                    _populationSuccessful = true;

                    // StoreCounters runs inside the same try. If it throws, for example through
                    // Dictionary.Add on a name that is already stored, _populationSuccessful is
                    // reset to false.
                    StoreCounters(ModuleConfigured);
                }
            }
            catch (Exception e)
            {
                _populationSuccessful = false;
                AppUtil.LogEvent(e.ToString(), EventLogEntryType.Error);
            }

            // This runs even when initialization failed. PopulateCounters then selects only the
            // counters that were stored, and RegisterAsMonitorableEntity declines to register
            // because _populationSuccessful is false.
            if (registerAsMonitorable && !inproc)
            {
                PopulateCounters();

                RegisterAsMonitorableEntity();
            }
        }

        private void StoreCounters(bool ModuleConfigured)
        {
            // Keys come from each counter's CounterName, which are the same strings
            // PopulateCounters matches against Category counter names.
            _gardariaCounters.Add(_pcQueueSize.CounterName, _pcQueueSize);
            _gardariaCounters.Add(_pcQueueCount.CounterName, _pcQueueCount);


            _gardariaCounters.Add(_pcReadOpPerSec.CounterName, _pcReadOpPerSec);
            _gardariaCounters.Add(_pcWriteOpPerSec.CounterName, _pcWriteOpPerSec);

            _gardariaCounters.Add(_pcAvgReadOpTime.CounterName, _pcAvgReadOpTime);
            _gardariaCounters.Add(_pcAvgReadOpTimeBase.CounterName, _pcAvgReadOpTimeBase);
            _usMsecPerReaderOp = new UsageStats();


            _gardariaCounters.Add(_pcAvgWriteOpTime.CounterName, _pcAvgWriteOpTime);
            _gardariaCounters.Add(_pcAvgWriteOpTimeBase.CounterName, _pcAvgWriteOpTimeBase);
            _usMsecPerWriterOp = new UsageStats();

            _gardariaCounters.Add(_pcLastReadTime.CounterName, _pcLastReadTime);
            _gardariaCounters.Add(_pcLastWriteTime.CounterName, _pcLastWriteTime);
        }

        internal void PopulateCounters()
        {
            // Nothing is selected when Category is null or not marked for publishing. For each
            // published counter whose name has a stored PerformanceCounter, it is added once; the
            // Contains check stops repeated calls from adding duplicates, which Data would reject.
            if (Category != null)
                if (Category.Publish)
                    foreach (Counter counter in Category.Counters)
                    {
                        PerformanceCounter pCounter;
                        if (counter.Publish && _gardariaCounters.TryGetValue(counter.Name, out pCounter) && !_availableCounters.Contains(pCounter))
                            _availableCounters.Add(pCounter);
                    }
        }
        internal void RegisterAsMonitorableEntity()
        {
            // Requires StatsPublisher to be set whenever Category publishes and population
            // succeeded, because it is called without a null check.
            if (Category != null && Category.Publish && _populationSuccessful)
                StatsPublisher.RegisterMonitorableEntity(this);
        }

        #region IPersistenceStatisticsCounter Members

        /// <summary>
        /// Set the perfmon Persistence Queue count.
        /// </summary>
        /// <remarks>
        /// This is the cumulative count of write-thru operations which have been batched
        /// for processing but have not been started yet.
        /// </remarks>
        /// <param name="count">count</param>
        public void SetPersistenceQueueCounter(long count)
        {
            // sanity check
            if (_pcQueueCount != null)
            {
                lock (_pcQueueCount)
                {
                    // Negative counts are clamped: a count of -5 is stored as 0.
                    _pcQueueCount.RawValue = count > 0 ? count : 0;
                }
            }
        }

        public void SetPersistenceQueueSizeStats(long count)
        {
            // sanity check
            if (_pcQueueSize != null)
            {
                lock (_pcQueueSize)
                {
                    // The same clamping as SetPersistenceQueueCounter.
                    // IncrementPersistenceQueueSizeStats below does not clamp, so a negative
                    // argument there lowers the value.
                    _pcQueueSize.RawValue = count > 0 ? count : 0;
                }
            }
        }

        public void IncrementPersistenceQueueSizeStats(long count)
        {
            // sanity check
            if (_pcQueueSize != null)
            {
                lock (_pcQueueSize)
                {
                    _pcQueueSize.IncrementBy(count);
                }
            }
        }

        public void DecrementPersistenceQueueSizeStats()
        {
            // sanity check
            if (_pcQueueSize != null)
            {
                lock (_pcQueueSize)
                {
                    // The check and the decrement happen under the same lock, so the size never
                    // drops below zero through this method: at 0 it stays 0.
                    if (_pcQueueSize.RawValue > 0)
                    {
                        _pcQueueSize.Decrement();
                    }
                }
            }
        }

        public void IncrementPersistenceReadOpPerSec(long value = 1)
        {
            // sanity check
            if (_pcReadOpPerSec != null)
            {
                // Only the raw count is raised here; the per-second rate is derived when the
                // counter is sampled with NextValue.
                _pcReadOpPerSec.IncrementBy(value);
            }
        }

        public void IncrementPersistenceWriteOpPerSec(long value = 1)
        {
            // sanity check
            if (_pcWriteOpPerSec != null)
            {
                _pcWriteOpPerSec.IncrementBy(value);
            }
        }

        public void SetPersistenceLastReadTime()
        {
            // sanity check
            if (_pcLastReadTime != null)
            {
                lock (_pcLastReadTime)
                {
                    // Stores whole seconds between now and the fixed epoch built inside the
                    // expression. Convert.ToInt64 rounds the fractional seconds to the nearest
                    // value, so 12.6 seconds past the epoch is stored as 13.
                    _pcLastReadTime.RawValue = Convert.ToInt64((((TimeSpan.FromTicks(System.DateTime.UtcNow.Ticks).TotalSeconds) - (TimeSpan.FromTicks((new DateTime(2000, 1, 1)).Ticks).TotalSeconds))));
                }
            }
        }

        public void SetPersistenceLastWriteTime()
        {
            // sanity check
            if (_pcLastWriteTime != null)
            {
                lock (_pcLastWriteTime)
                {
                    // The same seconds-since-epoch computation as SetPersistenceLastReadTime,
                    // applied to the write counter.
                    _pcLastWriteTime.RawValue = Convert.ToInt64((((TimeSpan.FromTicks(System.DateTime.UtcNow.Ticks).TotalSeconds) - (TimeSpan.FromTicks((new DateTime(2000, 1, 1)).Ticks).TotalSeconds))));
                }
            }
        }

        public void MsecPerPersistenceReadOpBeginSample()
        {
            // sanity check
            if (_pcAvgReadOpTime != null)
            {
                // The guard tests the counter, not the timer. Both are created together in
                // InitializePersistencePerfCounters, so a non-null counter means the timer exists.
                lock (_usMsecPerReaderOp)
                {
                    _usMsecPerReaderOp.BeginSample();
                }
            }
        }

        public void IncrementMsecPerPersistenceReadOpSample(long value)
        {
            // sanity check
            if (_pcAvgReadOpTime != null)
            {
                lock (_pcAvgReadOpTime)
                {
                    // The numerator grows by value × 1000 and the base by one. After reads
                    // reported as 3 and 5, the counter has grown by 8000 and the base by 2.
                    _pcAvgReadOpTime.IncrementBy(value * 1000);
                    _pcAvgReadOpTimeBase.Increment();
                }
            }
        }

        public void IncrementMsecPerPersistenceReadOpSample(long value, long baseValue)
        {
            // sanity check
            if (_pcAvgReadOpTime != null)
            {
                lock (_pcAvgReadOpTime)
                {
                    // For batched operations the base grows by baseValue instead of one. A batch
                    // of 4 reads reported as 20 adds 20000 to the counter and 4 to the base.
                    _pcAvgReadOpTime.IncrementBy(value * 1000);
                    _pcAvgReadOpTimeBase.IncrementBy(baseValue);
                }
            }
        }

        public void MsecPerPersistenceReadOptEndSample()
        {
            // sanity check
            if (_pcAvgReadOpTime != null)
            {
                lock (_pcAvgReadOpTime)
                {
                    // Ends the timer started by MsecPerPersistenceReadOpBeginSample and adds its
                    // Current value, scaled by 1000 as in the other overloads, together with one
                    // base step.
                    _usMsecPerReaderOp.EndSample();
                    _pcAvgReadOpTime.IncrementBy(_usMsecPerReaderOp.Current * 1000);
                    _pcAvgReadOpTimeBase.Increment();
                }
            }
        }

        public void MsecPerPersistenceWriteOpBeginSample()
        {
            // sanity check
            if (_pcAvgWriteOpTime != null)
            {
                lock (_usMsecPerWriterOp)
                {
                    // Starts the write timer. MsecPerPersistenceWriteOptEndSample later reads its
                    // Current value into the write average.
                    _usMsecPerWriterOp.BeginSample();
                }
            }
        }

        public void IncrementMsecPerPersistenceWriteOpSample(long value)
        {
            // sanity check
            if (_pcAvgWriteOpTime != null)
            {
                lock (_pcAvgWriteOpTime)
                {
                    // Mirrors the read version: the numerator grows by value × 1000 and the base
                    // by one.
                    _pcAvgWriteOpTime.IncrementBy(value * 1000);
                    _pcAvgWriteOpTimeBase.Increment();
                }
            }
        }

        public void IncrementMsecPerPersistenceWriteOpSample(long value, long baseValue)
        {
            // sanity check
            if (_pcAvgWriteOpTime != null)
            {
                lock (_pcAvgWriteOpTime)
                {
                    // Batched form: a batch of 3 writes reported as 9 adds 9000 to the counter and
                    // 3 to the base.
                    _pcAvgWriteOpTime.IncrementBy(value * 1000);
                    _pcAvgWriteOpTimeBase.IncrementBy(baseValue);
                }
            }
        }

        public void MsecPerPersistenceWriteOptEndSample()
        {
            if (_pcAvgWriteOpTime != null)
            {
                lock (_pcAvgWriteOpTime)
                {
                    // Closes the write timer and records its Current value, times 1000, as one
                    // more sample.
                    _usMsecPerWriterOp.EndSample();
                    _pcAvgWriteOpTime.IncrementBy(_usMsecPerWriterOp.Current * 1000);
                    _pcAvgWriteOpTimeBase.Increment();
                }
            }
        }

        public double GetCounterValue(string counterName)
        {
            double value = 0;
            PerformanceCounter counter = null;

            // Only the eight display names below are recognised. Base counters and any other name
            // leave counter null, and so do counters never initialised or already disposed.
            switch (counterName)
            {
                case "PersistQ Size":
                    counter = _pcQueueSize;
                    break;
                case "PersistQ Count":
                    counter = _pcQueueCount;
                    break;
                case "Db Reads/sec":
                    counter = _pcReadOpPerSec;
                    break;
                case "Db Writes/sec":
                    counter = _pcWriteOpPerSec;
                    break;
                case "Average ms/Db read":
                    counter = _pcAvgReadOpTime;
                    break;
                case "Average ms/Db write":
                    counter = _pcAvgWriteOpTime;
                    break;
                case "Last Db Read Time":
                    counter = _pcLastReadTime;
                    break;
                case "Last Db Write Time":
                    counter = _pcLastWriteTime;
                    break;
            }

            // An unknown or unavailable counter yields 0 rather than an exception.
            if (counter == null)
                return value;

            lock (counter)
            {
                // Locks on the same counter object the setters use, so a sample is not taken
                // halfway through an update guarded by that lock.
                value = counter.NextValue();
            }

            return value;
        }

        #endregion
    }

}
