/*
 * Collects persistence statistics for a cache instance (persistence queue length and size,
 * database read and write rates, average read and write milliseconds, last read and write times)
 * and exposes them to a metrics publisher. InitializePersistencePerfCounters must run first: it
 * creates the counters, stores them by name, and for out-of-process caches filters them against
 * the Category and registers this object with StatsPublisher. The publisher reads Metadata, which
 * rebuilds the name-to-ID map, and then Data, which reports the filtered counters by ID.
 * Persistence code feeds the counters through the Set, Increment and sample methods, each of which
 * skips its work while its counter is still null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;
using Alachisoft.NCache.Common.Caching.Statistics;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Logger;
using System.Runtime.InteropServices;

namespace Alachisoft.NCache.Cache.DataPersistence.Statistics
{
    public class PersistenceCustomStatsCollector : IDisposable, IPersistenceStatisticsCounter, ICounterMonitorableEntity, IMonitorableEntity
    {
        #region[Private Members]
        /// <summary>
        /// Marker returned by the ID map for a counter name that has no ID; Data leaves such
        /// counters out.
        /// </summary>
        private const short InvalidCounterID = -10;

        /// <summary>
        /// Rebuilt on every read of Metadata. Data uses it directly, so Metadata must have been
        /// read at least once before Data.
        /// </summary>
        private CounterIDMap _counterIDMap;
        private string _instanceName = null;
        private ILogger _ncacheLog = null;

        /// <summary>
        /// Every created counter keyed by its display name, filled once by StoreCounters;
        /// PopulateCounters picks from it by name.
        /// </summary>
        private Dictionary<string, PerformanceCounterBase> _ncacheCounters = new Dictionary<string, PerformanceCounterBase>();
        /// <summary>
        /// The subset of stored counters that the Category marks as published. It is also the lock
        /// object for Data.
        /// </summary>
        private List<PerformanceCounterBase> _availableCounters = new List<PerformanceCounterBase>();
        /// <summary>
        /// Set only after all counters are constructed; RegisterAsMonitorableEntity refuses to
        /// register while it is false.
        /// </summary>
        private bool _populationSuccessful = false;

        private string _cacheID;
        private string _port;

        private PerformanceCounterBase _pcQueueSize = null;
        private PerformanceCounterBase _pcQueueCount = null;
        private PerformanceCounterBase _pcReadOpPerSec = null;
        private PerformanceCounterBase _pcWriteOpPerSec = null;
        private PerformanceCounterBase _pcAvgReadOpTime = null;
        private PerformanceCounterBase _pcAvgReadOpTimeBase = null;
        /// <summary>
        /// Timer for one read sample, created in StoreCounters. Its Current value is converted to
        /// milliseconds in MsecPerPersistenceReadOptEndSample.
        /// </summary>
        private UsageStats _usMsecPerReaderOp = null;
        private PerformanceCounterBase _pcAvgWriteOpTime = null;
        private PerformanceCounterBase _pcAvgWriteOpTimeBase = null;
        /// <summary>
        /// Write-side counterpart of _usMsecPerReaderOp, used by the write Begin and End sample
        /// methods.
        /// </summary>
        private UsageStats _usMsecPerWriterOp = null;        
        private PerformanceCounterBase _pcLastReadTime = null;
        private PerformanceCounterBase _pcLastWriteTime = null;
        #endregion

        /// <summary>
        /// Out-of-process constructor. Because GetInstanceName is called with inProc false, the
        /// instance name is instanceName unchanged, and the port is kept separately as ":port".
        /// </summary>
        public PersistenceCustomStatsCollector(string instanceName, int port, string cacheId)
        {
            _port = ":" + port.ToString();
            _instanceName = GetInstanceName(instanceName, port, false);
            _cacheID = cacheId;
        }

        /// <summary>
        /// In-process constructor. The cache ID is the given name, and the instance name gets the
        /// process ID and a port of 0 appended, e.g. "mycache" in process 1234 becomes "mycache -
        /// 1234:0".
        /// </summary>
        public PersistenceCustomStatsCollector(string instanceName, bool inProc)
        {
            _cacheID = instanceName;
            _instanceName = GetInstanceName(instanceName, 0, inProc);
        }

        #region IDisposable Implementation

        /// <summary>
        /// Resets every counter that was created. The two UsageStats timers are not touched, and a
        /// null check guards each counter in case initialization never ran or failed partway.
        /// </summary>
        public void Dispose()
        {
            if (_pcQueueSize != null)
                _pcQueueSize.Reset();

            if (_pcQueueCount != null)
                _pcQueueCount.Reset();

            if (_pcReadOpPerSec != null)
                _pcReadOpPerSec.Reset();

            if (_pcWriteOpPerSec != null)
                _pcWriteOpPerSec.Reset();

            if (_pcAvgReadOpTime != null)
                _pcAvgReadOpTime.Reset();

            if (_pcAvgReadOpTimeBase != null)
                _pcAvgReadOpTimeBase.Reset();

            if (_pcAvgWriteOpTime != null)
                _pcAvgWriteOpTime.Reset();

            if (_pcAvgWriteOpTimeBase != null)
                _pcAvgWriteOpTimeBase.Reset();

            if (_pcLastReadTime != null)
                _pcLastReadTime.Reset();

            if (_pcLastWriteTime != null)
                _pcLastWriteTime.Reset();
        }
        #endregion

        #region[ICounterMonitorableEntity]
        public CounterMetadataCollection Metadata
        {
            get
            {
                CounterMetadataCollection metadata = null;

                // On Linux the counter definitions come from PersistenceCustomCounterInstaller,
                // elsewhere from PerfInstaller. Either way they are filtered through Category.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    metadata = Alachisoft.NCache.Caching.Statistics.StatsMetricsUtil.Metadata(new PersistenceCustomCounterInstaller().CounterData, Publisher.Client, Category);
                }
                else
                {
                   metadata = Alachisoft.NCache.Caching.Statistics.StatsMetricsUtil.Metadata(new PerfInstaller().CounterData, Publisher.Client, Category);
                }
                
                // Regenerates the ID map from this metadata, so the IDs Data sends always match
                // the most recently published metadata.
                GenerateIDMap(metadata);
                metadata.FromReplica = IsPORReplica ? true : false;
                metadata.Category = Publisher.Client;
                metadata.Version = StatsPublisher.NCacheVersion;
                metadata.InstanceName = InstanceName;


                return metadata;
            }
        }

        public IntervalCounterDataCollection Data
        {
            get
            {

                Dictionary<short, double> data = new Dictionary<short, double>();

                // Locks the list so PopulateCounters adding entries through the same list
                // reference cannot change it during enumeration.
                lock (_availableCounters)
                {
                    foreach (PerformanceCounterBase counter in _availableCounters)
                    {
                        // Counter names the map does not know come back as InvalidCounterID and
                        // are skipped, so a published counter absent from the metadata is silently
                        // left out.
                        short counterID = _counterIDMap.GetCounerID(counter.Name);
                        if (counterID != InvalidCounterID)
                        {
                            data.Add(counterID, counter.Value);
                        }
                    }

                    // Each call produces one snapshot stamped with the current UTC time and tagged
                    // with the replica flag and client publisher type.
                    return new IntervalCounterDataCollection() { Values = data, Timestamp = DateTime.UtcNow, FromReplica = IsPORReplica, PublisherType = Publisher.Client };
                }
            }
        }

        public Publisher PublisherType
        {
            get
            {
                return Publisher.Client;
            }
        }

        public bool MergeCounters
        {
            get
            {
                return true;
            }
        }

        public MonitoringEntityType GetEntityType
        {
            get
            {
                return MonitoringEntityType.Cache;
            }
        }

        public bool IsPrimary
        {
            get
            {
                return true;
            }
        }
        #endregion
        #region[IMonitorableEntity Implementation]

        private void GenerateIDMap(CounterMetadataCollection counterMetadataCollection)
        {
            _counterIDMap = new CounterIDMap();
            _counterIDMap.AssignAndAddCounters(counterMetadataCollection.Counters);
        }

        public string InstanceName
        {
            get
            {
                return _instanceName;
            }
            set
            {
                _instanceName = value;
            }
        }

        public bool IsPORReplica
        {
            get;
            set;
        }

        public Category Category { get; set; }

        public bool UserHasAccessRights
        {
            get { return true; }
        }

        public ILogger NCacheLog
        {
            get { return _ncacheLog; }
            set { _ncacheLog = value; }
        }

        public MetricsPublisher StatsPublisher { get; set; }



        #endregion
        #region IPersistenceStatisticsCounter Implementation

        /// <summary>
        /// Returns 0 for a name not in the switch, for a counter not yet created, and for the two
        /// "Base" counters, which have no case here.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            double value = 0;
            PerformanceCounterBase pcBase;


            switch (counterName)
            {

                case "Db Reads/sec": pcBase = _pcReadOpPerSec; break;
                case "Db Writes/sec": pcBase = _pcWriteOpPerSec; break;
                case "Average ms/Db read": pcBase = _pcAvgReadOpTime; break;
                case "Average ms/Db write": pcBase = _pcAvgWriteOpTime; break;
                case "Last Db Read Time": pcBase = _pcLastReadTime; break;
                case "Last Db Write Time": pcBase = _pcLastWriteTime; break;
                case "PersistQ Count": pcBase = _pcQueueCount; break;
                case "PersistQ Size": pcBase = _pcQueueSize; break;
                default: pcBase = null; break;
            }

            if (pcBase != null)
            {
                // Locks the counter itself, the same object the writer methods lock, so the read
                // does not interleave with an update.
                lock (pcBase)
                {
                    value = pcBase.Value;
                }
            }

            return value;
        }

        /// <summary>
        /// Only in-process instances get the "name - pid:port" suffix; otherwise the name passes
        /// through unchanged.
        /// </summary>
        public string GetInstanceName(string instanceName, int port, bool inProc)
        {
            if (inProc)
            {
                return instanceName + " - " + Process.GetCurrentProcess().Id + ":" + port;
            }
            else
            {
                return instanceName;
            }
        }

        /// <summary>
        /// Creates all ten counters under the current instance name and stores them. Any failure
        /// clears _populationSuccessful and rethrows wrapped. Publishing and registration happen
        /// only when registerAsMonitorable is true and the cache is not in-process.
        /// </summary>
        public void InitializePersistencePerfCounters(bool inproc, bool ModuleConfigured = false, bool registerAsMonitorable = true)
        {
            try
            {
                _pcQueueSize = new NumberOfItemCounter("PersistQ Size", _instanceName);
                _pcQueueCount = new NumberOfItemCounter("PersistQ Count", _instanceName);

                _pcReadOpPerSec = new RateOfCounter("Db Reads/sec", _instanceName);
                _pcWriteOpPerSec = new RateOfCounter("Db Writes/sec", _instanceName);

                _pcAvgReadOpTime = new AverageCounter("Average ms/Db read", _instanceName);
                // The "Base" counters hold how many samples the matching average counters have
                // summed, so an average is the total milliseconds divided by this count.
                _pcAvgReadOpTimeBase = new AverageCounter("Average ms/Db read Base", _instanceName);

                _pcAvgWriteOpTime = new AverageCounter("Average ms/Db write", _instanceName);
                _pcAvgWriteOpTimeBase = new AverageCounter("Average ms/Db write Base", _instanceName);

                _pcLastReadTime = new NumberOfItemCounter("Last Db Read Time", _instanceName);

                _pcLastWriteTime = new NumberOfItemCounter("Last Db Write Time", _instanceName);

                // Set before StoreCounters, so an exception thrown there still resets it to false
                // in the catch.
                _populationSuccessful = true;

                StoreCounters(ModuleConfigured);
            }
            catch (Exception e)
            {
                _populationSuccessful = false;
                throw new Exception("PerfStatsCollector.PerfStatsCollector()", e);
            }

            // Runs outside the try, so a failure in PopulateCounters or
            // RegisterAsMonitorableEntity propagates unwrapped.
            if (registerAsMonitorable && !inproc)
            {
                PopulateCounters();
                RegisterAsMonitorableEntity();
            }
        }


        /// <summary>
        /// Adds the counters only while the dictionary is empty, so a second initialization keeps
        /// the entries from the first call. The sample timers are created here, so the Begin and
        /// End sample methods depend on this having run.
        /// </summary>
        private void StoreCounters(bool ModuleConfigured)
        {
            try
            {
                if (_ncacheCounters.Count <= 0)
                {
                    // Keys are the counters' names, which are all distinct; Dictionary.Add would
                    // throw if two names matched.
                    _ncacheCounters.Add(_pcQueueSize.Name, _pcQueueSize);
                    _ncacheCounters.Add(_pcQueueCount.Name, _pcQueueCount);
                    _ncacheCounters.Add(_pcReadOpPerSec.Name, _pcReadOpPerSec);
                    _ncacheCounters.Add(_pcWriteOpPerSec.Name, _pcWriteOpPerSec);
                    _ncacheCounters.Add(_pcAvgReadOpTime.Name, _pcAvgReadOpTime);
                    _ncacheCounters.Add(_pcAvgReadOpTimeBase.Name, _pcAvgReadOpTimeBase);
                    _usMsecPerReaderOp = new UsageStats();

                    _ncacheCounters.Add(_pcAvgWriteOpTime.Name, _pcAvgWriteOpTime);
                    _ncacheCounters.Add(_pcAvgWriteOpTimeBase.Name, _pcAvgWriteOpTimeBase);
                    _usMsecPerWriterOp = new UsageStats();

                    _ncacheCounters.Add(_pcLastReadTime.Name, _pcLastReadTime);
                    _ncacheCounters.Add(_pcLastWriteTime.Name, _pcLastWriteTime);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Keeps only counters whose Category entry has Publish set and whose name matches a stored
        /// counter. The Contains check keeps repeated calls from adding duplicates. With a null or
        /// unpublished Category nothing is added, so Data reports an empty set.
        /// </summary>
        internal void PopulateCounters()
        {
            if (Category != null)
            {
                if (Category.Publish)
                {
                    foreach (Counter counter in Category.Counters)
                    {
                        PerformanceCounterBase perfCounterBase;
                        if (counter.Publish && _ncacheCounters.TryGetValue(counter.Name, out perfCounterBase))
                        {
                            if (!_availableCounters.Contains(perfCounterBase))
                            {
                                _availableCounters.Add(perfCounterBase);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers only when the Category exists and is published and counter creation succeeded.
        /// StatsPublisher must be assigned before this is called.
        /// </summary>
        internal void RegisterAsMonitorableEntity()
        {
            if (Category != null)
            {
                if (Category.Publish)
                {
                    if (_populationSuccessful)
                        StatsPublisher.RegisterMonitorableEntity(this);
                }
            }
        }

        /// <summary>
        /// Overwrites the queue count, clamping negative input to zero, e.g. -3 is stored as 0.
        /// </summary>
        public void SetPersistenceQueueCounter(long count)
        {
            if (_pcQueueCount != null)
            {
                lock (_pcQueueCount)
                {
                    _pcQueueCount.Value = (count > 0) ? count : 0;
                }
            }
        }

        /// <summary>
        /// Sets the size of the objects queued for persistence.
        /// </summary>
        public void SetPersistenceQueueSizeStats(long count)
        {
            if (_pcQueueSize != null)
            {
                lock (_pcQueueSize)
                {
                    // Same clamp as the queue count: any value at or below zero is stored as 0.
                    _pcQueueSize.Value = (count > 0) ? count : 0;
                }
            }
        }

        /// <summary>
        /// Increments the size of the objects queued for persistence.
        /// </summary>
        public void IncrementPersistenceQueueSizeStats(long count)
        {
            if (_pcQueueSize != null)
            {
                lock (_pcQueueSize)
                {
                    // Unlike the Set method, this applies no clamp, so a negative count lowers the
                    // size directly.
                    _pcQueueSize.IncrementBy(count);
                }
            }
        }

        /// <summary>
        /// Lowers the size by exactly one per call and only while it is above zero, so the value
        /// never drops below 0 through this path.
        /// </summary>
        public void DecrementPersistenceQueueSizeStats()
        {
            if (_pcQueueSize != null)
            {
                lock (_pcQueueSize)
                {
                    if (_pcQueueSize.Value > 0)
                        _pcQueueSize.Decrement();
                }
            }
        }

        /// <summary>
        /// IncrementCacheReadOpPerSecStats.
        /// </summary>
        public void IncrementPersistenceReadOpPerSec(long value = 1)
        {
            if (_pcReadOpPerSec != null)
            {
                lock (_pcReadOpPerSec)
                {
                    // Rate counter: the caller supplies the number of operations, default 1, and
                    // the counter turns the accumulated count into a per-second rate.
                    _pcReadOpPerSec.IncrementBy(value);
                }
            }
        }

        /// <summary>
        /// IncrementCacheWriteOpPerSecStats.
        /// </summary>
        public void IncrementPersistenceWriteOpPerSec(long value = 1)
        {
            if (_pcWriteOpPerSec != null)
            {
                lock (_pcWriteOpPerSec)
                {
                    _pcWriteOpPerSec.IncrementBy(value);
                }
            }

        }

        /// <summary>
        /// Last read operation by the persistence manager.
        /// </summary>
        public void SetPersistenceLastReadTime()
        {
            if (_pcLastReadTime != null)
            {
                lock (_pcLastReadTime)
                {
                    // Stores whole seconds elapsed since 1 January 2000, computed as the
                    // difference of the two tick counts in seconds. Convert.ToInt64 rounds the
                    // double to the nearest integer.
                    _pcLastReadTime.Value = Convert.ToInt64(TimeSpan.FromTicks(DateTime.UtcNow.Ticks).TotalSeconds - TimeSpan.FromTicks(new DateTime(2000, 1, 1).Ticks).TotalSeconds);
                }
            }
        }

        /// <summary>
        /// Last write operation of the persistence manager.
        /// </summary>
        public void SetPersistenceLastWriteTime()
        {
            if (_pcLastWriteTime != null)
            {
                lock (_pcLastWriteTime)
                {
                    // Same seconds-since-2000 encoding as the last read time, so the two values
                    // can be compared directly.
                    _pcLastWriteTime.Value = Convert.ToInt64(TimeSpan.FromTicks(DateTime.UtcNow.Ticks).TotalSeconds - TimeSpan.FromTicks(new DateTime(2000, 1, 1).Ticks).TotalSeconds);
                }
            }
        }

        /// <summary>
        /// Performance Counter.
        /// Base.
        /// sets start time for (ReadOpExecution/sec) perf counter.
        /// </summary>        
        public void MsecPerPersistenceReadOpBeginSample()
        {
            // Checks the average counter rather than the timer, which StoreCounters creates in the
            // same initialization pass.
            if (_pcAvgReadOpTime != null)
            {
                lock (_usMsecPerReaderOp)
                {
                    _usMsecPerReaderOp.BeginSample();
                }
            }
        }

        /// <summary>
        /// Performance Counter.
        /// </summary>        
        public void IncrementMsecPerPersistenceReadOpSample(long value)
        {
            if (_pcAvgReadOpTime != null)
            {
                lock (_pcAvgReadOpTime)
                {
                    // The value is in Stopwatch ticks and is converted to whole milliseconds with
                    // integer division. With a frequency of 10,000,000, 25,000,000 ticks add 2500
                    // ms, while 5,000 ticks add 0. The base counter gains one sample.
                    _pcAvgReadOpTime.IncrementBy(((value * 1000) / Stopwatch.Frequency));
                    _pcAvgReadOpTimeBase.Increment();
                }
            }
        }

        /// <summary>
        /// Performance Counter.
        /// </summary>        
        public void IncrementMsecPerPersistenceReadOpSample(long value, long baseValue)
        {
            if (_pcAvgReadOpTime != null)
            {
                lock (_pcAvgReadOpTime)
                {
                    // Batch form: the elapsed ticks cover baseValue operations, so the average is
                    // spread across that many samples instead of one.
                    _pcAvgReadOpTime.IncrementBy(((value * 1000) / Stopwatch.Frequency));
                    _pcAvgReadOpTimeBase.IncrementBy(baseValue);
                }
            }
        }


        /// <summary>
        /// Performance Counter.
        /// Base.
        /// sets end time for (ReadOpExecution/sec) perf counter.
        /// </summary>        
        public void MsecPerPersistenceReadOptEndSample()
        {
            if (_pcAvgReadOpTime != null)
            {
                lock (_pcAvgReadOpTime)
                {
                    // Closes the sample begun in MsecPerPersistenceReadOpBeginSample, then adds
                    // its Current value through the same tick-to-millisecond formula and counts
                    // one sample.
                    _usMsecPerReaderOp.EndSample();
                    _pcAvgReadOpTime.IncrementBy(((_usMsecPerReaderOp.Current * 1000) / Stopwatch.Frequency));
                    _pcAvgReadOpTimeBase.Increment();
                }
            }
        }
        /// <summary>
        ///  Performance count/sec.
        ///  Base.
        ///  sets start time for (WriteOkPerSec) perf counter.
        /// </summary>        
        public void MsecPerPersistenceWriteOpBeginSample()
        {
            // Starts the write timer. It should be paired with MsecPerPersistenceWriteOptEndSample
            // so that Current holds one completed interval.
            if (_pcAvgWriteOpTime != null)
            {
                lock (_usMsecPerWriterOp)
                {
                    _usMsecPerWriterOp.BeginSample();
                }
            }
        }

        /// <summary>
        /// Performance Counter.
        /// </summary>        
        public void IncrementMsecPerPersistenceWriteOpSample(long value)
        {
            if (_pcAvgWriteOpTime != null)
            {
                lock (_pcAvgWriteOpTime)
                {
                    // Write-side twin of the read conversion: ticks times 1000 divided by
                    // Stopwatch.Frequency, truncated, plus one base sample.
                    _pcAvgWriteOpTime.IncrementBy(((value * 1000) / Stopwatch.Frequency));
                    _pcAvgWriteOpTimeBase.Increment();
                }
            }
        }

        /// <summary>
        /// Performance Counter.
        /// </summary>        
        public void IncrementMsecPerPersistenceWriteOpSample(long value, long baseValue)
        {
            if (_pcAvgWriteOpTime != null)
            {
                lock (_pcAvgWriteOpTime)
                {
                    // Adds baseValue samples for a batch of writes, keeping the ratio of total
                    // milliseconds to operations.
                    _pcAvgWriteOpTime.IncrementBy(((value * 1000) / Stopwatch.Frequency));
                    _pcAvgWriteOpTimeBase.IncrementBy(baseValue);
                }
            }
        }

        /// <summary>
        /// Performance Counter.
        /// Base.
        /// sets end time for (WriteOkPerSec) perf counter.
        /// </summary>        
        public void MsecPerPersistenceWriteOptEndSample()
        {
            if (_pcAvgWriteOpTime != null)
            {

                lock (_pcAvgWriteOpTime)
                {
                    // Ends the write sample and folds its converted duration into the average with
                    // a base increment of one.
                    _usMsecPerWriterOp.EndSample();
                    _pcAvgWriteOpTime.IncrementBy(((_usMsecPerWriterOp.Current * 1000) / Stopwatch.Frequency));
                    _pcAvgWriteOpTimeBase.Increment();
                }
            }
        }
        #endregion
    }
}
