/*
 * Publishes and reads Windows performance counters for the "NCache Lucene" category, one counter
 * instance per cache instance name. InitializePerfCounters must run first: it creates the writable
 * counters and five UsageStats timers, stores the counters by name in the shared _ncacheCounters
 * map, and can register the category for monitoring. Until it runs, every update method finds a
 * null field and does nothing. Callers then overwrite a counter's raw value, add to it, or time an
 * operation between a Begin/End sample pair. GetCounterValue reads a counter back by name, and
 * Dispose removes and releases every instance under the same lock on this object that
 * initialization takes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Caching.Statistics;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime;

namespace Alachisoft.NCache.Extensibility.Statistics
{
    ///<summary>
    /// Class to Get, Update Performance Counters
    ///</summary>
    public class CachingModulePerfStatsCollector : PerfStatsCollectorBase, ICachingModuleStatisticCounter, IDisposable
    {

        /// <summary>
        /// Used both when each counter is created and when the monitoring category is looked up, so
        /// the two always refer to the same category name.
        /// </summary>
        private const string PC_CATEGORY = "NCache Lucene";

      
        /// <summary>
        /// Each field stays null until InitializePerfCounters runs with ModuleConfigured true, and
        /// becomes null again after Dispose; every update method checks for null first, so calls
        /// made before setup or after teardown are ignored.
        /// </summary>
        private PerformanceCounter _pcWriterQueueCount;
        private PerformanceCounter _pcWriterReplicaQueueCount;
        private PerformanceCounter _pcTotalIndexes;
        private PerformanceCounter _pcLiveInstances;
        private PerformanceCounter _pcTotalDocuments;
        private PerformanceCounter _pcTotalIndexSize;
        private PerformanceCounter _pcUpdatesPerSec;
        private PerformanceCounter _pcSearchesPerSec;
        private PerformanceCounter _pcAdditionsPerSec;
        private PerformanceCounter _pcFetchesPerSec;
        private PerformanceCounter _pcDeletesPerSec;
        /// <summary>
        /// Each "Avg" counter is paired with a "Base" counter: the sample methods add the scaled
        /// elapsed value to the first and add one to the second, so the pair holds a running total
        /// and a sample count.
        /// </summary>
        private PerformanceCounter _pcMsecPerSearchAvg;
        private PerformanceCounter _pcMsecPerSearchAvgBase;
        private PerformanceCounter _pcMsecPerFetchAvg;
        private PerformanceCounter _pcMsecPerFetchAvgBase;
        private PerformanceCounter _pcMsecPerWriteAvg;
        private PerformanceCounter _pcMsecPerWriteAvgBase;
        private PerformanceCounter _pcMsecPerUpdateAvg;
        private PerformanceCounter _pcMsecPerUpdateAvgBase;
        private PerformanceCounter _pcMsecPerDeleteAvg;
        private PerformanceCounter _pcMsecPerDeleteAvgBase;
        private PerformanceCounter _pcRequestsPerSec;
        private PerformanceCounter _pcTotalCommits;
        private PerformanceCounter _pcStateTransferPerSec;

        //Stats collectors
        private PerformanceCounter _pcBucketsToSend;
        private PerformanceCounter _pcBucketsToReceive;

        /// <summary>
        /// Timers used by the Begin/End sample methods, one per operation kind; a timer's Current
        /// value after EndSample is what gets scaled and added to the matching average counter.
        /// </summary>
        private UsageStats _usageMsecPerFetchStats;
        private UsageStats _usageMsecPerSearchStats;
        private UsageStats _usageMsecPerAddStats;
        private UsageStats _usageMsecPerUpdateStats;
        private UsageStats _usageMsecPerDeleteStats;
        /// <summary>
        /// Only hands the instance name and in-process flag to the base class; no counter exists
        /// until InitializePerfCounters is called.
        /// </summary>
        public CachingModulePerfStatsCollector(string instanceName, bool inProc) : base(instanceName, inProc)
        {
        }

        /// <summary>
        /// Same as the other constructor, but also passes a port to the base class.
        /// </summary>
        public CachingModulePerfStatsCollector(string instanceName, int port, bool inProc) : base(instanceName, port, inProc)
        {
        }

        #region	/                     --- IDisposable ---           /

        /// <summary> 
        /// Performs application-defined tasks associated with freeing, releasing, or 
        /// resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Takes the same lock as InitializePerfCounters, so teardown cannot interleave with
            // counter creation.
            lock (this)
            {
                // Each block follows the same three steps: RemoveInstance deletes this instance
                // name from the shared category so monitors stop seeing it, Dispose releases the
                // handle, and nulling the field makes later update calls and a second Dispose skip
                // it.
                if (_pcWriterQueueCount != null)
                {
                    _pcWriterQueueCount.RemoveInstance();
                    _pcWriterQueueCount.Dispose();
                    _pcWriterQueueCount = null;
                }
                if(_pcWriterReplicaQueueCount!=null)
                {
                    _pcWriterReplicaQueueCount.RemoveInstance();
                    _pcWriterReplicaQueueCount.Dispose();
                    _pcWriterReplicaQueueCount = null;
                }
                if(_pcTotalIndexes!=null)
                {
                    _pcTotalIndexes.RemoveInstance();
                    _pcTotalIndexes.Dispose();
                    _pcTotalIndexes = null;
                }
                if(_pcLiveInstances!=null)
                {
                    _pcLiveInstances.RemoveInstance();
                    _pcLiveInstances.Dispose();
                    _pcLiveInstances = null;
                }
                if(_pcTotalDocuments!=null)
                {
                    _pcTotalDocuments.RemoveInstance();
                    _pcTotalDocuments.Dispose();
                    _pcTotalDocuments = null;
                }
                if(_pcTotalIndexSize!=null)
                {
                    _pcTotalIndexSize.RemoveInstance();
                    _pcTotalIndexSize.Dispose();
                    _pcTotalIndexSize = null;
                }
                if(_pcUpdatesPerSec!=null)
                {
                    _pcUpdatesPerSec.RemoveInstance();
                    _pcUpdatesPerSec.Dispose();
                    _pcUpdatesPerSec = null;
                }
                if(_pcSearchesPerSec!=null)
                {
                    _pcSearchesPerSec.RemoveInstance();
                    _pcSearchesPerSec.Dispose();
                    _pcSearchesPerSec = null;
                }
                if(_pcAdditionsPerSec!=null)
                {
                    _pcAdditionsPerSec.RemoveInstance();
                    _pcAdditionsPerSec.Dispose();
                    _pcAdditionsPerSec = null;
                }
                if(_pcFetchesPerSec!=null)
                {
                    _pcFetchesPerSec.RemoveInstance();
                    _pcFetchesPerSec.Dispose();
                    _pcFetchesPerSec = null;
                }
                if(_pcDeletesPerSec!=null)
                {
                    _pcDeletesPerSec.RemoveInstance();
                    _pcDeletesPerSec.Dispose();
                    _pcDeletesPerSec = null;
                }
                if(_pcMsecPerSearchAvg!=null)
                {
                    _pcMsecPerSearchAvg.RemoveInstance();
                    _pcMsecPerSearchAvg.Dispose();
                    _pcMsecPerSearchAvg = null;
                }
                // Base counters are removed along with their average counters; a base left behind
                // would keep its old sample count.
                if(_pcMsecPerSearchAvgBase!=null)
                {
                    _pcMsecPerSearchAvgBase.RemoveInstance();
                    _pcMsecPerSearchAvgBase.Dispose();
                    _pcMsecPerSearchAvgBase = null;
                }
                if(_pcMsecPerFetchAvg!=null)
                {
                    _pcMsecPerFetchAvg.RemoveInstance();
                    _pcMsecPerFetchAvg.Dispose();
                    _pcMsecPerFetchAvg = null;
                }
                if(_pcMsecPerFetchAvgBase!=null)
                {
                    _pcMsecPerFetchAvgBase.RemoveInstance();
                    _pcMsecPerFetchAvgBase.Dispose();
                    _pcMsecPerFetchAvgBase = null;
                }
                if(_pcMsecPerWriteAvg!=null)
                {
                    _pcMsecPerWriteAvg.RemoveInstance();
                    _pcMsecPerWriteAvg.Dispose();
                    _pcMsecPerWriteAvg = null;
                }
                if(_pcMsecPerWriteAvgBase!=null)
                {
                    _pcMsecPerWriteAvgBase.RemoveInstance();
                    _pcMsecPerWriteAvgBase.Dispose();
                    _pcMsecPerWriteAvgBase = null;
                }
                if(_pcMsecPerUpdateAvg!=null)
                {
                    _pcMsecPerUpdateAvg.RemoveInstance();
                    _pcMsecPerUpdateAvg.Dispose();
                    _pcMsecPerUpdateAvg = null;
                }
                if(_pcMsecPerUpdateAvgBase!=null)
                {
                    _pcMsecPerUpdateAvgBase.RemoveInstance();
                    _pcMsecPerUpdateAvgBase.Dispose();
                    _pcMsecPerUpdateAvgBase = null;
                }
                if(_pcMsecPerDeleteAvg!=null)
                {
                    _pcMsecPerDeleteAvg.RemoveInstance();
                    _pcMsecPerDeleteAvg.Dispose();
                    _pcMsecPerDeleteAvg = null;
                }
                if(_pcMsecPerDeleteAvgBase!=null)
                {
                    _pcMsecPerDeleteAvgBase.RemoveInstance();
                    _pcMsecPerDeleteAvgBase.Dispose();
                    _pcMsecPerDeleteAvgBase = null;
                }
                if (_pcRequestsPerSec != null)
                {
                    _pcRequestsPerSec.RemoveInstance();
                    _pcRequestsPerSec.Dispose();
                    _pcRequestsPerSec = null;
                }
                if(_pcTotalCommits!=null)
                {
                    _pcTotalCommits.RemoveInstance();
                    _pcTotalCommits.Dispose();
                    _pcTotalCommits = null;
                }
                if(_pcStateTransferPerSec!=null)
                {
                    _pcStateTransferPerSec.RemoveInstance();
                    _pcStateTransferPerSec.Dispose();
                    _pcStateTransferPerSec = null;
                }
                // The bucket counters are removed like the others, even though they sit in a
                // separate group in the field list.
                if(_pcBucketsToSend!=null)
                {
                    _pcBucketsToSend.RemoveInstance();
                    _pcBucketsToSend.Dispose();
                    _pcBucketsToSend = null;
                }
                if(_pcBucketsToReceive!=null)
                {
                    _pcBucketsToReceive.RemoveInstance();
                    _pcBucketsToReceive.Dispose();
                    _pcBucketsToReceive = null;
                }

            }
        }

        #endregion

        #region	/                 --- NCache Module Specific counters ---           /

        /// <summary>
        /// With ModuleConfigured false, no counters are created, but _populationSuccessful is still
        /// set to true and StoreCounters adds nothing. Monitoring registration runs only when
        /// registerAsMonitorable is true and inproc is false.
        /// </summary>
        public void InitializePerfCounters(bool inproc,bool ModuleConfigured=true, bool registerAsMonitorable=true)
        {

            // Windows performance counters are not used on Linux, so the collector marks
            // population as failed and returns before any counter, timer or monitoring
            // registration is set up.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                _populationSuccessful = false;
                return;
            }

            // An exception from creating any counter (for example, a category that was never
            // installed) is caught below and logged. The fields created before the failure keep
            // their values.
            try
            {
                // Without access rights, the method returns from inside the try, so the monitoring
                // registration at the end is skipped as well.
                if (!UserHasAccessRights) return;

                lock (this)
                {
                    // The base class's instance name becomes the counter instance name for every
                    // counter below, which is what GetCounterValue and Dispose later act on.
                    string instanceName = InstanceName;
                    int processId;
                    if (inproc)
                    {
                        Process currentProcess = Process.GetCurrentProcess();
                        processId = currentProcess.Id;
                    }

                    // The counter name strings must match the names installed for the category and
                    // the case labels in GetCounterValue; a mismatch either throws here or makes
                    // that counter unreadable by name.
                    if (ModuleConfigured)
                    {
                        // The final false opens each counter writable, which the RawValue,
                        // Increment and IncrementBy calls in the update methods require.
                        _pcWriterQueueCount = new PerformanceCounter(PC_CATEGORY, $"Writer Operations Queue Count", instanceName, false);
                        _pcWriterReplicaQueueCount = new PerformanceCounter(PC_CATEGORY, $"Replication Queue Count", instanceName, false);
                        _pcTotalIndexes = new PerformanceCounter(PC_CATEGORY, $"Indexes", instanceName, false);
                        _pcLiveInstances = new PerformanceCounter(PC_CATEGORY, $"Live Instances", instanceName, false);
                        _pcTotalDocuments = new PerformanceCounter(PC_CATEGORY, $"Documents", instanceName, false);
                        _pcTotalIndexSize = new PerformanceCounter(PC_CATEGORY, $"Index Size", instanceName, false);
                        _pcUpdatesPerSec = new PerformanceCounter(PC_CATEGORY, $"Updates/sec", instanceName, false);
                        _pcSearchesPerSec = new PerformanceCounter(PC_CATEGORY, $"Searches/sec", instanceName, false);
                        _pcAdditionsPerSec = new PerformanceCounter(PC_CATEGORY, $"Additions/sec", instanceName, false);
                        _pcFetchesPerSec = new PerformanceCounter(PC_CATEGORY, $"Fetches/sec", instanceName, false);
                        _pcDeletesPerSec = new PerformanceCounter(PC_CATEGORY, $"Deletes/sec", instanceName, false);
                        _pcMsecPerSearchAvg = new PerformanceCounter(PC_CATEGORY, $"Avg ms/search", instanceName, false);
                        _pcMsecPerSearchAvgBase = new PerformanceCounter(PC_CATEGORY, $"Avg ms/search Base", instanceName, false);
                        _pcMsecPerFetchAvg = new PerformanceCounter(PC_CATEGORY, $"Avg ms/fetch", instanceName, false);
                        _pcMsecPerFetchAvgBase = new PerformanceCounter(PC_CATEGORY, $"Avg ms/fetch Base", instanceName, false);
                        _pcMsecPerWriteAvg = new PerformanceCounter(PC_CATEGORY, $"Avg ms/add", instanceName, false);
                        _pcMsecPerWriteAvgBase = new PerformanceCounter(PC_CATEGORY, $"Avg ms/add Base", instanceName, false);
                        _pcMsecPerUpdateAvg = new PerformanceCounter(PC_CATEGORY, $"Avg ms/update", instanceName, false);
                        _pcMsecPerUpdateAvgBase = new PerformanceCounter(PC_CATEGORY, $"Avg ms/update Base", instanceName, false);
                        _pcMsecPerDeleteAvg = new PerformanceCounter(PC_CATEGORY, $"Avg ms/delete", instanceName, false);
                        _pcMsecPerDeleteAvgBase = new PerformanceCounter(PC_CATEGORY, $"Avg ms/delete Base", instanceName, false);
                        _pcRequestsPerSec = new PerformanceCounter(PC_CATEGORY, $"Requests/sec", instanceName, false);
                        _pcTotalCommits = new PerformanceCounter(PC_CATEGORY, $"Commits", instanceName, false);
                        _pcStateTransferPerSec = new PerformanceCounter(PC_CATEGORY, $"State Transfer/sec", instanceName, false);

                        //Stats collectors
                        _pcBucketsToSend = new PerformanceCounter(PC_CATEGORY, $"Buckets To Send", instanceName, false);
                        _pcBucketsToReceive = new PerformanceCounter(PC_CATEGORY, $"Buckets To Receive", instanceName, false);
                        // The timers are created in the same branch as the counters, so the null
                        // check on a timer in the sample methods normally means its two counters
                        // exist too.
                        _usageMsecPerFetchStats = new UsageStats();
                        _usageMsecPerSearchStats = new UsageStats();
                        _usageMsecPerAddStats = new UsageStats();
                        _usageMsecPerUpdateStats = new UsageStats();
                        _usageMsecPerDeleteStats = new UsageStats();
                    }
                    // Set before StoreCounters, so a failure while storing still lands in the
                    // catch, which sets it back to false.
                    _populationSuccessful = true;
                    StoreCounters(ModuleConfigured);
                }
            }
            catch (Exception e)
            {
                _populationSuccessful = false;
                AppUtil.LogEvent(e.ToString(), EventLogEntryType.Error);
                
            }
            // This sits outside the try, so it also runs after a caught exception, but not after
            // either early return above.
            if (registerAsMonitorable && !inproc)
            {
                // Looks up the monitoring category under the same category name the counters were
                // created with, then registers the counters with PopulateCounters.
                MonitoringConfigManager monitoringConfigManager = new MonitoringConfigManager();
                Category = monitoringConfigManager.GetCategory(PC_CATEGORY);
                //Register counters for monitoring.
                PopulateCounters();
            }

        }

        /// <summary>
        /// Adds every created counter to _ncacheCounters, keyed by its own CounterName, then
        /// assigns fresh timers to the five UsageStats fields. It does nothing when the module is
        /// not configured.
        /// </summary>
        private void StoreCounters(bool ModuleConfigured)
        {
            if (ModuleConfigured)
            {
                // Keys come from each counter's CounterName, so they are the same strings used
                // when the counters were created.
                _ncacheCounters.Add(_pcWriterQueueCount.CounterName, _pcWriterQueueCount);
                _ncacheCounters.Add(_pcWriterReplicaQueueCount.CounterName, _pcWriterReplicaQueueCount);
                _ncacheCounters.Add(_pcTotalIndexes.CounterName, _pcTotalIndexes);
                _ncacheCounters.Add(_pcLiveInstances.CounterName, _pcLiveInstances);
                _ncacheCounters.Add(_pcTotalDocuments.CounterName, _pcTotalDocuments);
                _ncacheCounters.Add(_pcTotalIndexSize.CounterName, _pcTotalIndexSize);
                _ncacheCounters.Add(_pcUpdatesPerSec.CounterName, _pcUpdatesPerSec);
                _ncacheCounters.Add(_pcSearchesPerSec.CounterName, _pcSearchesPerSec);
                _ncacheCounters.Add(_pcAdditionsPerSec.CounterName, _pcAdditionsPerSec);
                _ncacheCounters.Add(_pcFetchesPerSec.CounterName, _pcFetchesPerSec);
                _ncacheCounters.Add(_pcDeletesPerSec.CounterName, _pcDeletesPerSec);
                _ncacheCounters.Add(_pcMsecPerSearchAvg.CounterName, _pcMsecPerSearchAvg);
                _ncacheCounters.Add(_pcMsecPerSearchAvgBase.CounterName, _pcMsecPerSearchAvgBase);
                _ncacheCounters.Add(_pcMsecPerFetchAvg.CounterName, _pcMsecPerFetchAvg);
                _ncacheCounters.Add(_pcMsecPerFetchAvgBase.CounterName, _pcMsecPerFetchAvgBase);
                _ncacheCounters.Add(_pcMsecPerWriteAvg.CounterName, _pcMsecPerWriteAvg);
                _ncacheCounters.Add(_pcMsecPerWriteAvgBase.CounterName, _pcMsecPerWriteAvgBase);
                _ncacheCounters.Add(_pcMsecPerUpdateAvg.CounterName, _pcMsecPerUpdateAvg);
                _ncacheCounters.Add(_pcMsecPerUpdateAvgBase.CounterName, _pcMsecPerUpdateAvgBase);
                _ncacheCounters.Add(_pcMsecPerDeleteAvg.CounterName, _pcMsecPerDeleteAvg);
                _ncacheCounters.Add(_pcMsecPerDeleteAvgBase.CounterName, _pcMsecPerDeleteAvgBase);
                _ncacheCounters.Add(_pcRequestsPerSec.CounterName, _pcRequestsPerSec);
                _ncacheCounters.Add(_pcTotalCommits.CounterName, _pcTotalCommits);
                _ncacheCounters.Add(_pcStateTransferPerSec.CounterName, _pcStateTransferPerSec);
                _ncacheCounters.Add(_pcBucketsToSend.CounterName, _pcBucketsToSend);
                _ncacheCounters.Add(_pcBucketsToReceive.CounterName, _pcBucketsToReceive);
                _usageMsecPerFetchStats = new UsageStats();
                _usageMsecPerSearchStats = new UsageStats();
                _usageMsecPerAddStats = new UsageStats();
                _usageMsecPerUpdateStats = new UsageStats();
                _usageMsecPerDeleteStats = new UsageStats();
            }
        }

        /// <summary>
        /// Looks up the counter whose name matches and returns its NextValue. It returns 0 for an
        /// unknown name, for a counter not yet created, or for one already disposed. The "Base"
        /// counters, "Avg ms/add" aside, are not listed: for example, "Avg ms/search Base" falls
        /// through the switch and yields 0.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            double value = 0;
            PerformanceCounter counter = null;

            switch (counterName)
            {
                case "Writer Operations Queue Count":
                    counter = _pcWriterQueueCount;
                    break;

                case "Replication Queue Count":
                    counter = _pcWriterReplicaQueueCount;
                    break;

                case "Indexes":
                    counter = _pcTotalIndexes;
                    break;

                case "Live Instances":
                    counter = _pcLiveInstances;
                    break;

                case "Documents":
                    counter = _pcTotalDocuments;
                    break;

                case "Commits":
                    counter = _pcTotalCommits;
                    break;

                case "Index Size":
                    counter = _pcTotalIndexSize;
                    break;

                // "Avg ms/add" reads the counter kept in _pcMsecPerWriteAvg, whose sample methods
                // are named Write rather than Add.
                case "Avg ms/add":
                    counter = _pcMsecPerWriteAvg;
                    break;

                case "Updates/sec":
                    counter = _pcUpdatesPerSec;
                    break;

                case "Fetches/sec":
                    counter = _pcFetchesPerSec;
                    break;

                case "Deletes/sec":
                    counter = _pcDeletesPerSec;
                    break;

                case "Searches/sec":
                    counter = _pcSearchesPerSec;
                    break;

                case "Avg ms/fetch":
                    counter = _pcMsecPerFetchAvg;
                    break;

                case "Requests/sec":
                    counter = _pcRequestsPerSec;
                    break;

                case "Additions/sec":
                    counter = _pcAdditionsPerSec;
                    break;

                case "Avg ms/search":
                    counter = _pcMsecPerSearchAvg;
                    break;

                case "Avg ms/delete":
                    counter = _pcMsecPerDeleteAvg;
                    break;

                case "Avg ms/update":
                    counter = _pcMsecPerUpdateAvg;
                    break;

                case "State Transfer/sec":
                    counter = _pcStateTransferPerSec;
                    break;

                case "Buckets To Send":
                    counter = _pcBucketsToSend;
                    break;

                case "Buckets To Receive":
                    counter = _pcBucketsToReceive;
                    break;
            }

            if (counter != null)
            {
                // The read is locked on the counter object itself, the same lock the raw-value
                // setters take, so a read and a RawValue write on one counter do not overlap.
                lock (counter)
                {
                    value = counter.NextValue();
                }
            }

            return value;
        }

        /// <summary>
        /// Returns a new installer for this category's custom counters on each call.
        /// </summary>
        internal override ICustomCountersInstaller GetCustomCountersInstaller()
        {
            return new CachingModuleCustomCountersInstaller();
        }

        /// <summary>
        /// Returns a new PerfInstaller on each call.
        /// </summary>
        internal override IPerfInstaller GetPerfInstaller()
        {
            return new PerfInstaller();
        }

        #region  UNUSED 
        public void SetModuleSize(long value)
        {
        }

        #endregion

        #region  Stats Update


        /// <summary>
        /// Despite the name, this overwrites the counter with count rather than adding to it:
        /// calling it with 5 and then 3 leaves 3. The same holds for every Increment method below
        /// that takes a count and assigns RawValue.
        /// </summary>
        public void IncrementBucketsToSendCount(long count)
        {
            if (_pcBucketsToSend != null)
            {
                lock (_pcBucketsToSend)
                {
                    _pcBucketsToSend.RawValue=count;
                }
            }
        }
        public void IncrementBucketsToReceiveCount(long count)
        {
            if (_pcBucketsToReceive != null)
            {
                lock(_pcBucketsToReceive)
                {
                   _pcBucketsToReceive.RawValue=count;
                }
            }
        }
        /// <summary>
        /// The caller passes the current queue length; the counter then mirrors that figure until
        /// the next call.
        /// </summary>
        public void IncrementWriterQueueCount(long count)
        {
            if (_pcWriterQueueCount != null)
            {
                lock (_pcWriterQueueCount)
                {
                    _pcWriterQueueCount.RawValue=count;
                    
                }
            }
        }
        public void IncrementWriterReplicaQueueCount(long count)
        {
            if (_pcWriterReplicaQueueCount != null)
            {
                lock (_pcWriterReplicaQueueCount)
                {
                    _pcWriterReplicaQueueCount.RawValue = count;
                }
            }
        }

        /// <summary>
        /// Sets the index total outright; DecrementIndexesCount below then subtracts one from
        /// whatever value was last set here.
        /// </summary>
        public void IncrementIndexesCount(long count)
        {
            if (_pcTotalIndexes != null)
            {
                lock (_pcTotalIndexes)
                {
                    _pcTotalIndexes.RawValue= count;
                    
                }

            }
        }

        /// <summary>
        /// Unlike the setters, this takes no lock; it relies on the counter's own Decrement. A
        /// decrement right after a RawValue set of 4 leaves 3.
        /// </summary>
        public void DecrementIndexesCount()
        {
            if (_pcTotalIndexes != null)
            {
                _pcTotalIndexes.Decrement();
            }
        }

        /// <summary>
        /// Overwrites the live instance figure with the caller's count.
        /// </summary>
        public void IncrementLiveInstancesCount(long count)
        {
            if (_pcLiveInstances != null)
            {
                lock (_pcLiveInstances)
                {
                    _pcLiveInstances.RawValue = count;
                }
            }
        }
        /// <summary>
        /// Adds one to the document total; the overload taking a count instead replaces the total.
        /// </summary>
        public void IncrementDocumentsCount()
        {
            if (_pcTotalDocuments != null)
            {
                _pcTotalDocuments.Increment();
            }
        }


        /// <summary>
        /// Each call adds one, so the counter holds the number of commits since the instance was
        /// created or last set.
        /// </summary>
        public void IncrementCommitsOpCount()
        {
            if (_pcTotalCommits != null)
            {
                _pcTotalCommits.Increment();
            }
        }


        /// <summary>
        /// Replaces the stored index size with the caller's figure; nothing here adds sizes
        /// together.
        /// </summary>
        public void IncrementTotalIndexSize(long count)
        {
            if (_pcTotalIndexSize != null)
            {
                lock (_pcTotalIndexSize)
                {
                    _pcTotalIndexSize.RawValue = count; 
                }
            }
        }

        /// <summary>
        /// Each call adds one to the updates counter. The matching IncrementBy method adds a whole
        /// batch in one call.
        /// </summary>
        public void IncrementUpdatesPerSec()
        {
            if (_pcUpdatesPerSec != null)
            {
                _pcUpdatesPerSec.Increment();
            }
        }

        /// <summary>
        /// Adds one per search.
        /// </summary>
        public void IncrementSearchesPerSec()
        {
            if (_pcSearchesPerSec != null)
            {
                _pcSearchesPerSec.Increment();
            }
        }

        /// <summary>
        /// Adds one per addition.
        /// </summary>
        public void IncrementAdditionsPerSec()
        {
            if (_pcAdditionsPerSec != null)
            {
                _pcAdditionsPerSec.Increment();
            }
        }

        /// <summary>
        /// Adds one per fetch.
        /// </summary>
        public void IncrementFetchesPerSec()
        {
            if (_pcFetchesPerSec != null)
            {
                _pcFetchesPerSec.Increment();
            }
        }

        /// <summary>
        /// Adds one per delete.
        /// </summary>
        public void IncrementDeletesPerSec()
        {
            if (_pcDeletesPerSec != null)
            {
                _pcDeletesPerSec.Increment();
            }
        }

        /// <summary>
        /// Adds one per request.
        /// </summary>
        public void IncrementRequestsPerSec()
        {
            if (_pcRequestsPerSec != null)
            {
                _pcRequestsPerSec.Increment();
            }
        }

        /// <summary>
        /// Adds one per state transfer operation.
        /// </summary>
        public void IncrementStateTransferPerSec()
        {
            if (_pcStateTransferPerSec != null)
            {
                _pcStateTransferPerSec.Increment();
            }
        }

        /// <summary>
        /// This overload sets the document total to count, while the parameterless
        /// IncrementDocumentsCount adds one: with a total of 10, calling this with 7 gives 7, and
        /// the other gives 11.
        /// </summary>
        public void IncrementDocumentsCount(long count)
        {
            if (_pcTotalDocuments != null)
            {
                lock (_pcTotalDocuments)
                {
                    _pcTotalDocuments.RawValue = count;
                }
            }
        }

        /// <summary>
        /// Adds count in one call. IncrementBy(5) has the same effect on the total as five calls to
        /// IncrementUpdatesPerSec.
        /// </summary>
        public void IncrementByUpdatesPerSec(long count)
        {
            if (_pcUpdatesPerSec != null)
            {
                _pcUpdatesPerSec.IncrementBy(count);
            }
        }

        /// <summary>
        /// Adds count searches at once.
        /// </summary>
        public void IncrementBySearchesPerSec(long count)
        {
            if (_pcSearchesPerSec != null)
            {
                _pcSearchesPerSec.IncrementBy(count);
            }
        }

        /// <summary>
        /// Adds count additions at once.
        /// </summary>
        public void IncrementByAdditionsPerSec(long count)
        {
            if (_pcAdditionsPerSec != null)
            {
                _pcAdditionsPerSec.IncrementBy(count);
            }
        }

        /// <summary>
        /// Adds count fetches at once.
        /// </summary>
        public void IncrementByFetchesPerSec(long count)
        {
            if (_pcFetchesPerSec != null)
            {
                _pcFetchesPerSec.IncrementBy(count);
            }
        }

        /// <summary>
        /// Adds count deletes at once.
        /// </summary>
        public void IncrementByDeletesPerSec(long count)
        {
            if (_pcDeletesPerSec != null)
            {
                _pcDeletesPerSec.IncrementBy(count);
            }
        }

        /// <summary>
        /// Adds count requests at once.
        /// </summary>
        public void IncrementByRequestsPerSec(long count)
        {
            if (_pcRequestsPerSec != null)
            {
                _pcRequestsPerSec.IncrementBy(count);
            }
        }

        /// <summary>
        /// Adds count state transfer operations at once.
        /// </summary>
        public void IncrementByStateTransferPerSec(long count)
        {
            if (_pcStateTransferPerSec != null)
            {
                _pcStateTransferPerSec.IncrementBy(count);
            }
        }

        /// <summary>
        /// Starts timing one search; MsecPerSearchEndSample must follow on the same collector to
        /// record it.
        /// </summary>
        public void MsecPerSearchBeginSample()
        {
            if (_usageMsecPerSearchStats != null)
            {
                _usageMsecPerSearchStats.BeginSample();
            }
        }

        /// <summary>
        /// Stops the search timer and adds Current times 1000 to the average counter and one to its
        /// base. Example: two searches whose scaled values are 40 and 60 leave the pair at 100 and
        /// 2, an average of 50.
        /// </summary>
        public void MsecPerSearchEndSample()
        {
            if (_usageMsecPerSearchStats != null)
            {
                _usageMsecPerSearchStats.EndSample();
                // Only the timer is null-checked, so this relies on the average counter existing
                // whenever the timer does, as InitializePerfCounters creates them together.
                _pcMsecPerSearchAvg.IncrementBy(_usageMsecPerSearchStats.Current * 1000);
                // The base is bumped after the total, so each recorded sample adds exactly one to
                // the count that the total is divided by.
                _pcMsecPerSearchAvgBase.Increment();
            }
        }

        /// <summary>
        /// Starts timing one fetch; pair it with MsecPerFetchEndSample.
        /// </summary>
        public void MsecPerFetchBeginSample()
        {
            if (_usageMsecPerFetchStats != null)
            {
                _usageMsecPerFetchStats.BeginSample();
            }
        }

        /// <summary>
        /// Stops the fetch timer and records one sample: it adds Current times 1000 to the fetch
        /// average and one to its base.
        /// </summary>
        public void MsecPerFetchEndSample()
        {
            if (_usageMsecPerFetchStats != null)
            {
                _usageMsecPerFetchStats.EndSample();
                _pcMsecPerFetchAvg.IncrementBy(_usageMsecPerFetchStats.Current * 1000);
                _pcMsecPerFetchAvgBase.Increment();
            }
        }

        /// <summary>
        /// Starts timing one add. The add average is kept in the counter named "Avg ms/add".
        /// </summary>
        public void MsecPerWriteBeginSample()
        {
            if (_usageMsecPerAddStats != null)
            {
                _usageMsecPerAddStats.BeginSample();
            }
        }

        /// <summary>
        /// Stops the add timer, adds Current times 1000 to "Avg ms/add" and one to its base. A
        /// single sample with a scaled value of 25 leaves the pair at 25 and 1.
        /// </summary>
        public void MsecPerWriteEndSample()
        {
            if (_usageMsecPerAddStats != null)
            {
                _usageMsecPerAddStats.EndSample();
                _pcMsecPerWriteAvg.IncrementBy(_usageMsecPerAddStats.Current * 1000);
                _pcMsecPerWriteAvgBase.Increment();
            }
        }

        /// <summary>
        /// Starts timing one update; pair it with MsecPerUpdateEndSample.
        /// </summary>
        public void MsecPerUpdateBeginSample()
        {
            if (_usageMsecPerUpdateStats != null)
            {
                _usageMsecPerUpdateStats.BeginSample();
            }
        }

        /// <summary>
        /// Stops the update timer and records one sample in the update average and base pair.
        /// </summary>
        public void MsecPerUpdateEndSample()
        {
            if (_usageMsecPerUpdateStats != null)
            {
                _usageMsecPerUpdateStats.EndSample();
                _pcMsecPerUpdateAvg.IncrementBy(_usageMsecPerUpdateStats.Current * 1000);
                _pcMsecPerUpdateAvgBase.Increment();
            }
        }

        /// <summary>
        /// Starts timing one delete; pair it with MsecPerDeleteEndSample.
        /// </summary>
        public void MsecPerDeleteBeginSample()
        {
            if (_usageMsecPerDeleteStats != null)
            {
                _usageMsecPerDeleteStats.BeginSample();
            }
        }

        /// <summary>
        /// Stops the delete timer and records one sample in the delete average and base pair, in
        /// the same way as the other End methods.
        /// </summary>
        public void MsecPerDeleteEndSample()
        {
            if (_usageMsecPerDeleteStats != null)
            {
                _usageMsecPerDeleteStats.EndSample();
                _pcMsecPerDeleteAvg.IncrementBy(_usageMsecPerDeleteStats.Current * 1000);
                _pcMsecPerDeleteAvgBase.Increment();
            }
        }

        #endregion

        #endregion 
    }
}
