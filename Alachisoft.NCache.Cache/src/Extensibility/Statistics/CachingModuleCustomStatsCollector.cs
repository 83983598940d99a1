/*
 * Collects statistics for the Lucene module of one cache instance as twenty-one named performance
 * counters: item counts such as queue lengths, documents and index size, per-second rates, and
 * average milliseconds per operation. InitializePerfCounters must run first. It creates the
 * counters, stores them by name in the inherited _ncacheCounters table and, when running out of
 * process, registers the collector for monitoring. Callers then feed values through the Increment,
 * IncrementBy and Begin/EndSample methods, and readers fetch them by display name through
 * GetCounterValue. Dispose resets every counter and timing sample that was created, under a lock
 * on the instance.
 */
using System;

using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;
using Alachisoft.NCache.Common.Stats;

namespace Alachisoft.NCache.Extensibility.Statistics
{
    /// <summary>
    /// Members used here but not declared here come from CustomStatsCollectorBase: InstanceName,
    /// _ncacheCounters, _populationSuccessful, Category, PopulateCounters and
    /// RegisterAsMonitorableEntity.
    /// </summary>
    internal class CachingModuleCustomStatsCollector : CustomStatsCollectorBase, ICachingModuleStatisticCounter, IDisposable
    {
        // Performance counters instances used to feed data

        //Special counters
        private PerformanceCounterBase _pcWriterQueueCount;
        /// <summary>
        /// Each counter field stays null until InitializePerfCounters runs with ModuleConfigured
        /// true, which is why Dispose and GetCounterValue test every one for null before use.
        /// </summary>
        private PerformanceCounterBase _pcWriterReplicaQueueCount;
        private PerformanceCounterBase _pcTotalIndexes;
        private PerformanceCounterBase _pcLiveInstances;
        private PerformanceCounterBase _pcTotalDocuments;
        private PerformanceCounterBase _pcTotalIndexSize;

        //Operational Counters
        private PerformanceCounterBase _pcUpdatesPerSec;
        /// <summary>
        /// The rate counters are bumped once per event or by a batch count, while the five average
        /// counters are fed only through the Begin/EndSample pairs together with their matching
        /// UsageStats.
        /// </summary>
        private PerformanceCounterBase _pcSearchesPerSec;
        private PerformanceCounterBase _pcAdditionsPerSec;
        private PerformanceCounterBase _pcFetchesPerSec;
        private PerformanceCounterBase _pcDeletesPerSec;
        private PerformanceCounterBase _pcMsecPerSearchAvg;
        private PerformanceCounterBase _pcMsecPerFetchAvg;
        private PerformanceCounterBase _pcMsecPerWriteAvg;
        private PerformanceCounterBase _pcMsecPerUpdateAvg;
        private PerformanceCounterBase _pcMsecPerDeleteAvg;
        private PerformanceCounterBase _pcRequestsPerSec;
        private PerformanceCounterBase _pcTotalCommits;
        private PerformanceCounterBase _pcStateTransferPerSec;
        private PerformanceCounterBase _pcBucketsToSend;
        private PerformanceCounterBase _pcBucketsToReceive;

        // Use in case of custom calculation
        private UsageStats _usageMsecPerFetchStats;
        /// <summary>
        /// Each UsageStats holds the timing state for one average counter and is passed together
        /// with it to BeginSample and EndSample; the add/write pair uses _usageMsecPerAddStats with
        /// _pcMsecPerWriteAvg.
        /// </summary>
        private UsageStats _usageMsecPerSearchStats;
        private UsageStats _usageMsecPerAddStats;
        private UsageStats _usageMsecPerUpdateStats;
        private UsageStats _usageMsecPerDeleteStats;

        

        /// <summary>
        /// Tags the collector as Publisher.Lucene and hands the runtime context to the base; no
        /// counter exists until InitializePerfCounters is called.
        /// </summary>
        internal CachingModuleCustomStatsCollector(string instanceName, bool inProc, CacheRuntimeContext cacheRuntimeContext) : base(instanceName, inProc, Publisher.Lucene,cacheRuntimeContext)
        {

        }

        /// <summary>
        /// Overload that gives the base a port instead of a runtime context; like the other
        /// constructor, it creates no counters.
        /// </summary>
        public CachingModuleCustomStatsCollector(string instanceName, int port, bool inProc) : base(instanceName, port, inProc, Publisher.Lucene)
        {
        }


        #region IDisposible

        public void Dispose()
        {
            // Locking the instance serializes the resets with any other code that locks this
            // collector. The fields are reset but not set to null, so GetCounterValue still finds
            // the counters after Dispose and reads their reset values.
            lock (this)
            {
                // Reset all the value to Zero or 0.

                if (_pcWriterQueueCount != null)
                {
                    _pcWriterQueueCount.Reset();
                }
                if (_pcWriterReplicaQueueCount != null)
                {
                    _pcWriterReplicaQueueCount.Reset();
                }
                if (_pcTotalIndexes != null)
                {
                    _pcTotalIndexes.Reset();
                }
                if (_pcLiveInstances != null)
                {
                    _pcLiveInstances.Reset();
                }
                if (_pcTotalDocuments != null)
                {
                    _pcTotalDocuments.Reset();
                }
                if (_pcTotalIndexSize != null)
                {
                    _pcTotalIndexSize.Reset();
                }
                if (_pcUpdatesPerSec != null)
                {
                    _pcUpdatesPerSec.Reset();
                }
                if (_pcSearchesPerSec != null)
                {
                    _pcSearchesPerSec.Reset();
                }
                if (_pcAdditionsPerSec != null)
                {
                    _pcAdditionsPerSec.Reset();
                }
                if (_pcFetchesPerSec != null)
                {
                    _pcFetchesPerSec.Reset();
                }
                if (_pcDeletesPerSec != null)
                {
                    _pcDeletesPerSec.Reset();
                }
                if (_pcMsecPerSearchAvg != null)
                {
                    _pcMsecPerSearchAvg.Reset();
                }
                if (_pcMsecPerFetchAvg != null)
                {
                    _pcMsecPerFetchAvg.Reset();
                }
                if (_pcMsecPerWriteAvg != null)
                {
                    _pcMsecPerWriteAvg.Reset();
                }
                if (_pcMsecPerUpdateAvg != null)
                {
                    _pcMsecPerUpdateAvg.Reset();
                }
                if (_pcMsecPerDeleteAvg != null)
                {
                    _pcMsecPerDeleteAvg.Reset();
                }
                if (_pcRequestsPerSec != null)
                {
                    _pcRequestsPerSec.Reset();
                }
                if (_pcTotalCommits != null)
                {
                    _pcTotalCommits.Reset();
                }
                if (_pcStateTransferPerSec != null)
                {
                    _pcStateTransferPerSec.Reset();
                }
                if (_pcBucketsToSend != null)
                {
                    _pcBucketsToSend.Reset();
                }
                if (_pcBucketsToReceive != null)
                {
                    _pcBucketsToReceive.Reset();
                }

                // The timing samples are reset along with the counters, so the next average does
                // not begin from timing state recorded before the reset.
                if (_usageMsecPerSearchStats != null)
                {
                    _usageMsecPerSearchStats.Reset();
                }
                if (_usageMsecPerFetchStats != null)
                {
                    _usageMsecPerFetchStats.Reset();
                }
                if (_usageMsecPerAddStats != null)
                {
                    _usageMsecPerAddStats.Reset();
                }
                if (_usageMsecPerUpdateStats != null)
                {
                    _usageMsecPerUpdateStats.Reset();
                }
                if (_usageMsecPerDeleteStats != null)
                {
                    _usageMsecPerDeleteStats.Reset();
                }
            }
        }
        #endregion

        #region ICountersReader

        /// <summary>
        /// Maps a display name to its counter and returns that counter's current Value. An unknown
        /// name, or a known name whose counter was never created, falls through with perfCounter
        /// still null and yields 0.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            double counterValue = 0;
            PerformanceCounterBase perfCounter = null;
            switch (counterName)
            {
                //Special Counters
                
                case "Writer Operations Queue Count": perfCounter = _pcWriterQueueCount; break;
                case "Replication Queue Count": perfCounter = _pcWriterReplicaQueueCount; break;
                case "Indexes": perfCounter = _pcTotalIndexes; break;
                case "Live Instances": perfCounter = _pcLiveInstances; break;
                case "Documents": perfCounter = _pcTotalDocuments; break;
                // "Commits" sits among the special counters here even though it is created with
                // the operational ones. Every case string must match the name given to the counter
                // in InitializePerfCounters, or lookups by that name return 0.
                case "Commits": perfCounter = _pcTotalCommits; break;
                case "Index Size": perfCounter = _pcTotalIndexSize; break;

                //Operational Counters
                case "Updates/sec": perfCounter = _pcUpdatesPerSec; break;
                case "Searches/sec": perfCounter = _pcSearchesPerSec; break;
                case "Additions/sec": perfCounter = _pcAdditionsPerSec; break;
                case "Fetches/sec": perfCounter = _pcFetchesPerSec; break;
                case "Deletes/sec": perfCounter = _pcDeletesPerSec; break;
                case "Avg ms/search": perfCounter = _pcMsecPerSearchAvg; break;
                case "Avg ms/fetch": perfCounter = _pcMsecPerFetchAvg; break;
                case "Avg ms/add": perfCounter = _pcMsecPerWriteAvg; break;
                case "Avg ms/update": perfCounter = _pcMsecPerUpdateAvg; break;
                case "Avg ms/delete": perfCounter = _pcMsecPerDeleteAvg; break;
                case "Requests/sec": perfCounter = _pcRequestsPerSec; break;
                case "State Transfer/sec": perfCounter = _pcStateTransferPerSec; break;
                case "Buckets To Send": perfCounter = _pcBucketsToSend; break;
                case "Buckets To Receive": perfCounter = _pcBucketsToReceive; break;
            }

            // perfCounter is null both for a name not in the switch and when the module was not
            // configured, and both cases give the default 0.
            if (perfCounter != null)
            {
                // The lock is taken on the counter object itself, so the read is serialized with
                // other code that locks the same counter instance.
                lock (perfCounter)
                {
                    counterValue = perfCounter.Value;
                }
            }

            return counterValue;
        }
        #endregion

        /// <summary>
        /// Creates the counters when ModuleConfigured is true, stores them through StoreCounters,
        /// and then optionally registers for monitoring. Registration is skipped when the collector
        /// runs in process or when registerAsMonitorable is false.
        /// </summary>
        public void InitializePerfCounters(bool inproc, bool ModuleConfigured = true, bool registerAsMonitorable = true)
        {
            try
            {
                

                // When ModuleConfigured is false, no counter or UsageStats is created,
                // StoreCounters adds nothing, and every read through GetCounterValue returns 0.
                if (ModuleConfigured)
                {
                    _usageMsecPerFetchStats = new UsageStats();
                    _usageMsecPerSearchStats = new UsageStats();
                    _usageMsecPerAddStats = new UsageStats();
                    _usageMsecPerUpdateStats = new UsageStats();
                    _usageMsecPerDeleteStats = new UsageStats();


                    // The display name given to each counter here is the key that GetCounterValue
                    // switches on and the Name under which StoreCounters files the counter.
                    _pcWriterQueueCount = new NumberOfItemCounter("Writer Operations Queue Count", InstanceName);
                    _pcWriterReplicaQueueCount = new NumberOfItemCounter("Replication Queue Count", InstanceName);
                    _pcTotalIndexes = new NumberOfItemCounter("Indexes", InstanceName);
                    _pcLiveInstances = new NumberOfItemCounter("Live Instances", InstanceName);
                    _pcTotalDocuments = new NumberOfItemCounter("Documents", InstanceName);
                    _pcTotalIndexSize = new NumberOfItemCounter("Index Size", InstanceName);

                    _pcUpdatesPerSec = new RateOfCounter("Updates/sec", InstanceName);
                    _pcSearchesPerSec = new RateOfCounter("Searches/sec", InstanceName);

                    _pcAdditionsPerSec = new RateOfCounter("Additions/sec", InstanceName);
                    _pcFetchesPerSec = new RateOfCounter("Fetches/sec", InstanceName);

                    _pcDeletesPerSec = new RateOfCounter("Deletes/sec", InstanceName);
                    _pcMsecPerSearchAvg = new AverageCounter("Avg ms/search", InstanceName);
                    _pcMsecPerFetchAvg = new AverageCounter("Avg ms/fetch", InstanceName);
                    _pcMsecPerWriteAvg = new AverageCounter("Avg ms/add", InstanceName);
                    _pcMsecPerUpdateAvg = new AverageCounter("Avg ms/update", InstanceName);
                    _pcMsecPerDeleteAvg = new AverageCounter("Avg ms/delete", InstanceName);
                    _pcRequestsPerSec = new RateOfCounter("Requests/sec", InstanceName);
                    _pcTotalCommits = new NumberOfItemCounter("Commits", InstanceName);
                    _pcStateTransferPerSec = new RateOfCounter("State Transfer/sec", InstanceName);
                    _pcBucketsToSend = new NumberOfItemCounter("Buckets To Send", InstanceName);
                    _pcBucketsToReceive = new NumberOfItemCounter("Buckets To Receive", InstanceName);

                }

                // The flag is set before StoreCounters runs, so a failure there reaches the catch
                // block and the flag is turned back to false.
                _populationSuccessful = true;
                StoreCounters(ModuleConfigured);
            }
            catch (Exception e)
            {
                _populationSuccessful = false;
                // Any failure during creation or storing is rethrown wrapped, with the original
                // exception kept as the inner exception.
                throw new Exception("PerfStatsCollector.PerfStatsCollector()", e);
            }

            // This step lies outside the try block, so exceptions from category lookup or
            // registration reach the caller unwrapped and leave _populationSuccessful as true.
            if (registerAsMonitorable && !inproc)
            {
                MonitoringConfigManager configManager = new MonitoringConfigManager();
                // The "NCache Lucene" category is assigned first, before PopulateCounters and
                // RegisterAsMonitorableEntity run.
                Category = configManager.GetCategory("NCache Lucene");

                //Also try populating dynamic views
                PopulateCounters();

                RegisterAsMonitorableEntity();
            }
        }

        

        /// <summary>
        /// Files every counter into the inherited _ncacheCounters table under its Name, so the base
        /// class can reach the counters by name.
        /// </summary>
        private void StoreCounters(bool ModuleConfigured)
        {
            try
            {
                
               
                // The table is filled only while it is empty, so a second call to
                // InitializePerfCounters does not add the same twenty-one names again.
                if (_ncacheCounters.Count <= 0)
                {
                    if (ModuleConfigured)
                    {
                        // Each entry is keyed by the counter's own Name and not by the field, so
                        // renaming a counter in InitializePerfCounters also changes its key here.
                        _ncacheCounters.Add(_pcWriterQueueCount.Name, _pcWriterQueueCount);
                        _ncacheCounters.Add(_pcWriterReplicaQueueCount.Name, _pcWriterReplicaQueueCount);
                        _ncacheCounters.Add(_pcTotalIndexes.Name, _pcTotalIndexes);
                        _ncacheCounters.Add(_pcLiveInstances.Name, _pcLiveInstances);
                        _ncacheCounters.Add(_pcTotalDocuments.Name, _pcTotalDocuments);
                        _ncacheCounters.Add(_pcTotalIndexSize.Name, _pcTotalIndexSize);
                        _ncacheCounters.Add(_pcUpdatesPerSec.Name, _pcUpdatesPerSec);
                        _ncacheCounters.Add(_pcSearchesPerSec.Name, _pcSearchesPerSec);
                        _ncacheCounters.Add(_pcAdditionsPerSec.Name, _pcAdditionsPerSec);
                        _ncacheCounters.Add(_pcFetchesPerSec.Name, _pcFetchesPerSec);
                        _ncacheCounters.Add(_pcDeletesPerSec.Name, _pcDeletesPerSec);
                        _ncacheCounters.Add(_pcMsecPerSearchAvg.Name, _pcMsecPerSearchAvg);
                        _ncacheCounters.Add(_pcMsecPerFetchAvg.Name, _pcMsecPerFetchAvg);
                        _ncacheCounters.Add(_pcMsecPerWriteAvg.Name, _pcMsecPerWriteAvg);
                        _ncacheCounters.Add(_pcMsecPerUpdateAvg.Name, _pcMsecPerUpdateAvg);
                        _ncacheCounters.Add(_pcMsecPerDeleteAvg.Name, _pcMsecPerDeleteAvg);
                        _ncacheCounters.Add(_pcRequestsPerSec.Name, _pcRequestsPerSec);
                        _ncacheCounters.Add(_pcTotalCommits.Name, _pcTotalCommits);
                        _ncacheCounters.Add(_pcStateTransferPerSec.Name, _pcStateTransferPerSec);
                        _ncacheCounters.Add(_pcBucketsToSend.Name, _pcBucketsToSend);
                        _ncacheCounters.Add(_pcBucketsToReceive.Name, _pcBucketsToReceive);

                        // New UsageStats objects are assigned after storing and replace those made
                        // in InitializePerfCounters, so the Begin/EndSample calls work with these
                        // instances from now on.
                        _usageMsecPerFetchStats = new UsageStats();
                        _usageMsecPerSearchStats = new UsageStats();
                        _usageMsecPerAddStats = new UsageStats();
                        _usageMsecPerUpdateStats = new UsageStats();
                        _usageMsecPerDeleteStats = new UsageStats();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns a new installer object on each call; nothing is cached on the collector.
        /// </summary>
        internal override ICustomCountersInstaller GetCustomCountersInstaller()
        {
            return new CachingModuleCustomCountersInstaller();
        }

        /// <summary>
        /// Like the override above, this creates a fresh PerfInstaller on every call.
        /// </summary>
        internal override IPerfInstaller GetPerfInstaller()
        {
            return new PerfInstaller();
        }

        /// <summary>
        /// Despite the method name, count goes through Exchange rather than IncrementBy, so the
        /// caller passes the figure to exchange in, not an amount to add. The same applies to every
        /// other long-taking Increment...Count method below.
        /// </summary>
        public void IncrementBucketsToSendCount(long count)
        {
            PerfmonInterLocked.Exchange(ref _pcBucketsToSend, count);
        }

        public void IncrementBucketsToReceiveCount(long count)
        {
            PerfmonInterLocked.Exchange(ref _pcBucketsToReceive, count);
        }
       
        public void IncrementWriterQueueCount(long count)
        {
            PerfmonInterLocked.Exchange(ref _pcWriterQueueCount, count);
        }
        public void IncrementWriterReplicaQueueCount(long count)
        {
            PerfmonInterLocked.Exchange(ref _pcWriterReplicaQueueCount, count);
        }
        public void IncrementIndexesCount(long count)
        {
            PerfmonInterLocked.Exchange(ref _pcTotalIndexes, count);
        }

        public void IncrementLiveInstancesCount(long count)
        {
            PerfmonInterLocked.Exchange(ref _pcLiveInstances, count);

        }
        /// <summary>
        /// The parameterless overload adds one per call through Increment, while the long overload
        /// below routes its count through Exchange.
        /// </summary>
        public void IncrementDocumentsCount()
        {
            PerfmonInterLocked.Increment(ref _pcTotalDocuments);

        }

        public void IncrementDocumentsCount(long count)
        {
            PerfmonInterLocked.Exchange(ref _pcTotalDocuments, count);

        }
        /// <summary>
        /// Adds one per commit; no overload takes a batch size for commits.
        /// </summary>
        public void IncrementCommitsOpCount()
        {
            PerfmonInterLocked.Increment(ref _pcTotalCommits);

        }
        public void IncrementTotalIndexSize(long count)
        {
            PerfmonInterLocked.Exchange(ref _pcTotalIndexSize, count);

        }
        /// <summary>
        /// The per-event rate methods each call Increment once. A caller handling several items at
        /// once should use the matching IncrementBy method rather than looping over this one.
        /// </summary>
        public void IncrementUpdatesPerSec()
        {
            PerfmonInterLocked.Increment(ref _pcUpdatesPerSec);
        }

        public void IncrementSearchesPerSec()
        {
            PerfmonInterLocked.Increment(ref _pcSearchesPerSec);
        }


        public void IncrementAdditionsPerSec()
        {
            PerfmonInterLocked.Increment(ref _pcAdditionsPerSec);
        }

        public void IncrementFetchesPerSec()
        {
            PerfmonInterLocked.Increment(ref _pcFetchesPerSec);
        }

        public void IncrementDeletesPerSec()
        {
            PerfmonInterLocked.Increment(ref _pcDeletesPerSec);
        }

        public void IncrementRequestsPerSec()
        {
            PerfmonInterLocked.Increment(ref _pcRequestsPerSec);
        }

        public void IncrementStateTransferPerSec()
        {
            PerfmonInterLocked.Increment(ref _pcStateTransferPerSec);

        }

        /// <summary>
        /// The batch forms add count in one call, so a batch of 10 updates calls
        /// IncrementByUpdatesPerSec(10) once instead of IncrementUpdatesPerSec ten times.
        /// </summary>
        public void IncrementByUpdatesPerSec(long count)
        {
            PerfmonInterLocked.IncrementBy(ref _pcUpdatesPerSec, count);
        }

        public void IncrementBySearchesPerSec(long count)
        {
            PerfmonInterLocked.IncrementBy(ref _pcSearchesPerSec, count);
        }


        public void IncrementByAdditionsPerSec(long count)
        {
            PerfmonInterLocked.IncrementBy(ref _pcAdditionsPerSec, count);
        }

        public void IncrementByFetchesPerSec(long count)
        {
            PerfmonInterLocked.IncrementBy(ref _pcFetchesPerSec, count);
        }

        public void IncrementByDeletesPerSec(long count)
        {
            PerfmonInterLocked.IncrementBy(ref _pcDeletesPerSec, count);
        }

        public void IncrementByRequestsPerSec(long count)
        {
            PerfmonInterLocked.IncrementBy(ref _pcRequestsPerSec, count);
        }

        public void IncrementByStateTransferPerSec(long count)
        {
            PerfmonInterLocked.IncrementBy(ref _pcStateTransferPerSec, count);
        }

        /// <summary>
        /// Both the average counter and its UsageStats are passed by reference, so the fields
        /// themselves are handed to PerfmonInterLocked. Each BeginSample belongs before the timed
        /// search and must be followed by the matching EndSample after it.
        /// </summary>
        public void MsecPerSearchBeginSample()
        {
            PerfmonInterLocked.BeginSample(ref _pcMsecPerSearchAvg, ref _usageMsecPerSearchStats);
        }

        /// <summary>
        /// Ends the sample opened by MsecPerSearchBeginSample and uses the same pair of fields, so
        /// mixing this call with another operation's begin call would cross two averages.
        /// </summary>
        public void MsecPerSearchEndSample()
        {
            PerfmonInterLocked.EndSample(ref _pcMsecPerSearchAvg, ref _usageMsecPerSearchStats);
        }

        public void MsecPerFetchBeginSample()
        {
            PerfmonInterLocked.BeginSample(ref _pcMsecPerFetchAvg, ref _usageMsecPerFetchStats);
        }

        public void MsecPerFetchEndSample()
        {
            PerfmonInterLocked.EndSample(ref _pcMsecPerFetchAvg, ref _usageMsecPerFetchStats);
        }


        /// <summary>
        /// The write methods feed the "Avg ms/add" counter and use _usageMsecPerAddStats, so
        /// additions are timed with the MsecPerWrite pair.
        /// </summary>
        public void MsecPerWriteBeginSample()
        {
            PerfmonInterLocked.BeginSample(ref _pcMsecPerWriteAvg, ref _usageMsecPerAddStats);
        }

        public void MsecPerWriteEndSample()
        {
            PerfmonInterLocked.EndSample(ref _pcMsecPerWriteAvg, ref _usageMsecPerAddStats);
        }

        /// <summary>
        /// The update and delete pairs follow the same rule: call begin before the operation and
        /// end after it, using the same counter and UsageStats fields.
        /// </summary>
        public void MsecPerUpdateBeginSample()
        {
            PerfmonInterLocked.BeginSample(ref _pcMsecPerUpdateAvg, ref _usageMsecPerUpdateStats);
        }

        public void MsecPerUpdateEndSample()
        {
            PerfmonInterLocked.EndSample(ref _pcMsecPerUpdateAvg, ref _usageMsecPerUpdateStats);
        }

        public void MsecPerDeleteBeginSample()
        {
            PerfmonInterLocked.BeginSample(ref _pcMsecPerDeleteAvg, ref _usageMsecPerDeleteStats);
        }

        public void MsecPerDeleteEndSample()
        {
            PerfmonInterLocked.EndSample(ref _pcMsecPerDeleteAvg, ref _usageMsecPerDeleteStats);
        }

        public void SetModuleSize(long value)
        {
        }
    }
}
