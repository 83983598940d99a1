/*
 * Collects performance counters for a bridge instance and serves them to a metrics publisher. The
 * owner sets Category and StatsPublisher, then calls InitializePerfCounters. That call creates the
 * counters, indexes them by name, keeps the ones the category marks for publishing and registers
 * this object with the publisher. Bridge code then feeds the counters through the Increment and
 * Update methods, each of which does nothing while its counter is null and locks that counter
 * object while writing. The publisher reads Metadata, which also builds the name-to-ID map, and
 * Data, which turns the published counters into ID-keyed values, so Metadata must run before Data.
 */
using Alachisoft.NCache.Common.Monitoring;
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Caching.Statistics;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;
using Alachisoft.NCache.Common.Stats;

namespace Alachisoft.NCache.Bridging.Statistics
{
    /// <summary>
    /// Each counter object also serves as its own lock, so writers to different counters do not
    /// block each other.
    /// </summary>
    public class CustomStatsCollector : StatsCounter, ICounterMonitorableEntity
    {
        string _instanceName;

        private string _port;

        /// <summary>
        /// Set only when InitializePerfCounters creates and stores every counter without throwing;
        /// RegisterAsMonitorableEntity checks it before registering.
        /// </summary>
        bool _populationSuccessful = false;

        PerformanceCounterBase _pcTotalOperationsRecieved;
        PerformanceCounterBase _pcTotalOperationsSent;
        PerformanceCounterBase _pcOperationsSentPerSec;
        PerformanceCounterBase _pcOperationsRecievedPerSec;
        PerformanceCounterBase _pcQueueCount;
        PerformanceCounterBase _pcReplicatorVirtualQueueCount;
        PerformanceCounterBase _pcReplicatorVirtualQueueSize;
        PerformanceCounterBase _pcStateTransfer;
        PerformanceCounterBase _pcBridgeSize;
        PerformanceCounterBase _pcBridgeCacheCount;
        PerformanceCounterBase _pcMsecPerBridgeOpAvg;
        /// <summary>
        /// Times bridge operations between MsecPerBridgeOpBeginSample and MsecPerBridgeOpEndSample;
        /// the result is added to _pcMsecPerBridgeOpAvg.
        /// </summary>
        UsageStats _usMsecPerBridgeOp;
        PerformanceCounterBase _pcMsecPerBridgeOpBase;

        /// <summary>
        /// Running totals that are written into the counters' Value. _operationSendtotarget grows
        /// by batch sizes and _operationsSent grows by one per call, and both feed the same
        /// Operations Sent counter.
        /// </summary>
        long _operationsRecieved = 0;
        long _operationsSent = 0;
        long _operationSendtotarget = 0;

        public NewTrace nTrace;

        private const string PC_CATEGORY = "NCache Bridge";
        private float _stateXfer = 0;
        
        /// <summary>
        /// Only records the name; all counters stay null until InitializePerfCounters runs, so the
        /// update methods do nothing before then.
        /// </summary>
        public CustomStatsCollector(string instanceName)
        {
            this._instanceName = instanceName;
        }

        public Category Category { get; set; }

        /// <summary>
        /// Every created counter keyed by its Name, filled by StoreCounters; _availableCounters
        /// holds just the subset the category publishes, which is what Data reports.
        /// </summary>
        private Dictionary<string, PerformanceCounterBase> _ncacheBridgeCounters = new Dictionary<string, PerformanceCounterBase>();
        List<PerformanceCounterBase> _availableCounters = new List<PerformanceCounterBase>();

        /// <summary>
        ///  Gets and sets the instance name, the perf counters will update against.
        ///  Normally this is the ipaddress:port number.
        /// </summary>
        public string InstanceName
        {
            get { return _instanceName; }
            // Counters are built with the name held when InitializePerfCounters runs, so a later
            // change only affects the name that Metadata and Data stamp on their results.
            set { _instanceName = value; }
        }

        public bool UserHasAccessRights
        {
            // Always true, whoever the caller is.
            get { return true; }
        }

        MonitoringEntityType IMonitorableEntity.GetEntityType
        {
            // Reached only through the IMonitorableEntity interface and returns a newly
            // constructed default value, whereas the public GetEntityType method returns Cache.
            get { return new MonitoringEntityType(); }
        }

        public Publisher PublishingCategory { get; set; }

        /// <summary>
        /// Takes the instance lock, disposes the publisher, then resets every counter that
        /// InitializePerfCounters created and zeroes the state-transfer tally.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                StatsPublisher.Dispose();                
                _pcOperationsRecievedPerSec.Reset();
                _pcQueueCount.Reset();
                _pcOperationsSentPerSec.Reset();
                _pcTotalOperationsRecieved.Reset();
                _pcTotalOperationsSent.Reset();
                _pcReplicatorVirtualQueueCount.Reset();
                _pcReplicatorVirtualQueueSize.Reset();
                _pcStateTransfer.Reset();
                _pcBridgeSize.Reset();
                _pcBridgeCacheCount.Reset();
                _pcMsecPerBridgeOpAvg.Reset();
                _pcMsecPerBridgeOpBase.Reset();

                _stateXfer = 0;
            }
        }

        /// <summary>
        /// This method initializes the bridge performance counters.
        /// </summary>
        public void InitializePerfCounters()
        {
            // Any exception here is logged and leaves _populationSuccessful false. That includes
            // the duplicate-key ArgumentException that StoreCounters raises when this method runs
            // a second time.
            try
            {
                _pcTotalOperationsRecieved = new NumberOfItemCounter("Operations Received", _instanceName);
                _pcOperationsRecievedPerSec = new RateOfCounter("Operations Received/sec", _instanceName);
                
                _pcTotalOperationsSent = new NumberOfItemCounter("Operations Sent", _instanceName);
                _pcOperationsSentPerSec = new RateOfCounter("Operations Sent/sec", _instanceName);
                
                _pcQueueCount = new NumberOfItemCounter("Queue Count", _instanceName);
                _pcReplicatorVirtualQueueCount = new NumberOfItemCounter("Replicator Queue Count", _instanceName);
                _pcReplicatorVirtualQueueSize = new NumberOfItemCounter("Replicator Queue Size", _instanceName);
                _pcStateTransfer = new RateOfCounter("State Transfer/sec", _instanceName);
                // Cache size and count start at zero via initializers, and the total, queue and
                // replicator counters are zeroed just below; the rate counters are left at their
                // initial value.
                _pcBridgeSize = new NumberOfItemCounter("Bridge Cache Size", _instanceName) { Value = 0 };
                _pcBridgeCacheCount = new NumberOfItemCounter("Bridge Cache Count", _instanceName) { Value = 0 };
                _pcMsecPerBridgeOpAvg = new RateOfCounter("Average us/Bridge Operation", _instanceName);
                _pcMsecPerBridgeOpBase = new RateOfCounter("Average us/Bridge Operation Base", _instanceName);
                _usMsecPerBridgeOp = new UsageStats();

                _pcTotalOperationsSent.Value = 0;
                _pcTotalOperationsRecieved.Value = 0;
                _pcQueueCount.Value = 0;
                _pcReplicatorVirtualQueueCount.Value = 0;
                _pcReplicatorVirtualQueueSize.Value = 0;

               
                // Counters must be stored by name before PopulateCounters runs, because it matches
                // category counter names against this dictionary.
                StoreCounters();

                _populationSuccessful = true;
            }
            catch (Exception e)
            {
                _populationSuccessful = false;
                AppUtil.LogEvent("NCache",
                    "An error occurred while initializing counters for NCache Bridge. " + e.ToString(),
                    EventLogEntryType.Error, 1, 1017, true);
            }
            // These run even after a failure. PopulateCounters reads Category.Publish with no null
            // check, so Category must be set beforehand, and registration is skipped when
            // population failed.
            PopulateCounters();
            RegisterAsMonitorableEntity();
        }

      
        /// <summary>
        /// Dictionary.Add throws on a repeated name, so each counter can be stored only once per
        /// instance.
        /// </summary>
        private void StoreCounters()
        {
            _ncacheBridgeCounters.Add(_pcTotalOperationsRecieved.Name, _pcTotalOperationsRecieved);
            _ncacheBridgeCounters.Add(_pcOperationsRecievedPerSec.Name, _pcOperationsRecievedPerSec);
            _ncacheBridgeCounters.Add(_pcTotalOperationsSent.Name, _pcTotalOperationsSent);
            _ncacheBridgeCounters.Add(_pcOperationsSentPerSec.Name, _pcOperationsSentPerSec);
            _ncacheBridgeCounters.Add(_pcQueueCount.Name, _pcQueueCount);
            _ncacheBridgeCounters.Add(_pcReplicatorVirtualQueueCount.Name, _pcReplicatorVirtualQueueCount);
            _ncacheBridgeCounters.Add(_pcReplicatorVirtualQueueSize.Name, _pcReplicatorVirtualQueueSize);
            _ncacheBridgeCounters.Add(_pcStateTransfer.Name, _pcStateTransfer);       
            _ncacheBridgeCounters.Add(_pcBridgeSize.Name, _pcBridgeSize);
            _ncacheBridgeCounters.Add(_pcBridgeCacheCount.Name, _pcBridgeCacheCount);
            _ncacheBridgeCounters.Add(_pcMsecPerBridgeOpAvg.Name, _pcMsecPerBridgeOpAvg);
            _ncacheBridgeCounters.Add(_pcMsecPerBridgeOpBase.Name, _pcMsecPerBridgeOpBase);
        }

        /// <summary>
        /// Increment number of AvgOpeationSentPerSec, total Request     
        /// </summary>
        public void IncrementOpeationsSentPerSecStats()
        {
            // Bumps the per-second rate and, inside its lock, the running total as well, taking
            // the rate lock before the total lock.
            if (_pcOperationsSentPerSec != null)
            {
                lock (_pcOperationsSentPerSec)
                {
                    _pcOperationsSentPerSec.Increment();
                    IncrementTotalOperationsSent();
                }
            }
        }

        /// <summary>
        /// Increment number of current , total Request     
        /// </summary>
        public void IncrementOperationsRecievedPerSecStats()
        {
            // Mirrors the sent path: the rate lock is taken first, then the total lock inside
            // IncrementTotalOperationsRecieved.
            if (_pcOperationsRecievedPerSec != null)
            {
                lock (_pcOperationsRecievedPerSec)
                {
                    _pcOperationsRecievedPerSec.Increment();
                    IncrementTotalOperationsRecieved();
                }
            }
        }

        /// <summary>
        /// Adds a batch size to its own tally and writes that tally as the counter's value.
        /// Example: after three parameterless IncrementTotalOperationsSent calls and then
        /// IncrementTotalOperationsSent(10), Value is 10; the next parameterless call sets it to 4.
        /// </summary>
        public void IncrementTotalOperationsSent(long sendOperation)
        {
            if (_pcTotalOperationsSent != null)
            {
                lock (_pcTotalOperationsSent)
                {
                     _operationSendtotarget += sendOperation;
                     _pcTotalOperationsSent.Value = _operationSendtotarget;
                }
            }
        }

        /// <summary>
        /// Increment number of AvgOpeationSentPerSec
        /// </summary>
        public void IncrementOpeationsSentPerSecStats(long sentOperations)
        {
            // Unlike the parameterless overload, this one touches only the rate counter and leaves
            // the Operations Sent total alone.
            if (_pcOperationsSentPerSec != null)
            {
                lock (_pcOperationsSentPerSec)
                {
                    _pcOperationsSentPerSec.IncrementBy(sentOperations);
                }
            }
        }

        public void IncrementTotalOperationsSent()
        {
            if (_pcTotalOperationsSent != null)
            {
                lock (_pcTotalOperationsSent)
                {
                    _operationsSent++;
                    _pcTotalOperationsSent.Value = _operationsSent;
                }
            }
        }

      
        /// <summary>
        /// Each received operation adds one to _operationsRecieved and writes the new total as the
        /// counter's value.
        /// </summary>
        public void IncrementTotalOperationsRecieved()
        {
            if (_pcTotalOperationsRecieved != null)
            {
                lock (_pcTotalOperationsRecieved)
                {
                    _operationsRecieved++;
                    _pcTotalOperationsRecieved.Value = _operationsRecieved;
                }
            }
        }

        /// <summary>
        /// Updates the size of the operation queue in stats.
        /// </summary>
        public void UpdateQueueCountStats(long count)
        {
            if (_pcQueueCount != null)
            {
                lock (_pcQueueCount)
                {
                    // Overwrites rather than adds, so the counter shows the caller's latest queue
                    // length.
                    _pcQueueCount.Value = count;
                }
            }
        }

      
        /// <summary>
        /// Same overwrite pattern as UpdateQueueCountStats, applied to the replicator queue's item
        /// count; UpdateReplicatorVirtualQueueSize below does the same for its size.
        /// </summary>
        public void UpdateReplicatorVirtualQueueCountStats(long count)
        {
            if (_pcReplicatorVirtualQueueCount != null)
            {
                lock (_pcReplicatorVirtualQueueCount)
                {
                    _pcReplicatorVirtualQueueCount.Value = count;
                }
            }
        }

        public void UpdateReplicatorVirtualQueueSize(long size)
        {
            if (_pcReplicatorVirtualQueueSize != null)
            {
                lock (_pcReplicatorVirtualQueueSize)
                {
                    _pcReplicatorVirtualQueueSize.Value = size;
                }
            }
        }

        /// <summary>
        /// Increments both the float field and the State Transfer/sec counter; only the counter is
        /// reported through Data and GetCounterValue.
        /// </summary>
        public void IncrementStateTxfrPerSecStats()
        {
            Interlocked.Exchange(ref _stateXfer, _stateXfer + 1);
            if (_pcStateTransfer != null)
            {
                lock (_pcStateTransfer)
                {
                    _pcStateTransfer.Increment();
                }
            }
        }

        public void StateTxfrCounterClear()
        {
            // Sets the state-transfer counter's value straight to zero, whereas Dispose calls
            // Reset on it.
            if (_pcStateTransfer != null)
            {
                lock (_pcStateTransfer)
                    _pcStateTransfer.Value = 0;
            }
        }      

        /// <summary>
        /// Returns the Performance Counter value.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            // -10 is returned for any name not in the switch and for a counter that is still null.
            // Example: "Replicator Queue Size" and "Average us/Bridge Operation Base" are stored
            // counters but are absent from the switch, so asking for either gives -10.
            double retVal = -10;
            PerformanceCounterBase toReturn = null;
            switch (counterName)
            {
                case "Operations Received":
                    toReturn = _pcTotalOperationsRecieved;
                    break;
                case "Operations Received/sec":
                    toReturn = _pcOperationsRecievedPerSec;
                    break;
                case "Operations Sent":
                    toReturn = _pcTotalOperationsSent;
                    break;
                case "Operations Sent/sec":
                    toReturn = _pcOperationsSentPerSec;
                    break;                   
                case "Queue Count":
                    toReturn = _pcQueueCount;
                    break;
                case "Replicator Queue Count":
                    toReturn = _pcReplicatorVirtualQueueCount;
                    break;  
                case "State Transfer/sec":
                    toReturn = _pcStateTransfer;
                    break;
                case "Bridge Cache Size":
                    toReturn = _pcBridgeSize;
                    break;
                case "Bridge Cache Count":
                    toReturn = _pcBridgeCacheCount;
                    break;
                case "Average us/Bridge Operation":
                    toReturn = _pcMsecPerBridgeOpAvg;
                    break;
            }

            if (toReturn != null)
            {
                // Reads under the same per-counter lock that the writers take.
                lock (toReturn)
                {
                    retVal = toReturn.Value;
                }
            }

            return retVal;
        }


        /// <summary>
        /// Updates the ncache bridge size in stats
        /// </summary>
        public void UpdateBridgeSize(long size)
        {
             if (_pcBridgeSize != null)
            {
                lock (_pcBridgeSize)
                {
                    // Overwrites the bridge cache size with the caller's figure, as
                    // UpdateBridgeCacheCount below does for the item count.
                    _pcBridgeSize.Value = size;
                }
            }
        }

        /// <summary>
        /// Updates the ncache bridge item count in stats
        /// </summary>
        public void UpdateBridgeCacheCount(long count)
        {
            if (_pcBridgeCacheCount != null)
            {
                lock (_pcBridgeCacheCount)
                {
                    _pcBridgeCacheCount.Value = count;
                }
            }
        }

        /// <summary>
        /// Start sampling the start time
        /// </summary>
        public void  MsecPerBridgeOpBeginSample()
        {
            // Does nothing until InitializePerfCounters has created the UsageStats.
            if (_usMsecPerBridgeOp != null)
            {
                _usMsecPerBridgeOp.BeginSample();
            }                
        }

        /// <summary>
        /// End sampling. This will calculate the time between
        /// Begin and End sample and update counter accordingly.
        /// </summary>
        public void MsecPerBridgeOpEndSample(int bridgeOperationsCount = 1)
        {
            if (_usMsecPerBridgeOp != null)
            {
                _usMsecPerBridgeOp.EndSample();            
                // Treats Current as Stopwatch ticks, converts it to microseconds per operation and
                // adds the result to the average counter. Example: Current 50,000, count 5 and
                // Frequency 10,000,000 give 50,000 × 1,000,000 / 5 / 10,000,000 = 1,000 µs.
                // bridgeOperationsCount is a divisor and must be non-zero.
                _pcMsecPerBridgeOpAvg.IncrementBy((_usMsecPerBridgeOp.Current * 1000000) / bridgeOperationsCount/ Stopwatch.Frequency);
            }
        }

        public MetricsPublisher StatsPublisher { get; set; }

        CounterMetadataCollection ICounterMonitorableEntity.Metadata
        {
            get { return Metadata(); }
        }

        IntervalCounterDataCollection ICounterMonitorableEntity.Data
        {
            get { return Data(); }
        }

        public Publisher PublisherType
        {
            get { return Publisher.NCache; }
        }

        /// <summary>
        /// Fixed values: this instance's counters are not merged, and it always reports itself as
        /// primary.
        /// </summary>
        public bool MergeCounters { get { return false; } }

        public bool IsPrimary { get { return true; } }

        private void PopulateCounters()
        {
            // When the category is not published, _availableCounters stays empty and Data returns
            // no values. Only counters that are flagged Publish and present in
            // _ncacheBridgeCounters are kept, and the Contains check stops a name listed twice
            // from being added twice.
            if (Category.Publish)
            {
                foreach (Counter counter in Category.Counters)
                {
                    PerformanceCounterBase availableCounter;
                    if (counter.Publish && _ncacheBridgeCounters.TryGetValue(counter.Name, out availableCounter))
                    {
                        if (!_availableCounters.Contains(availableCounter))
                            _availableCounters.Add(availableCounter);
                    }
                }
            }
        }

        internal void RegisterAsMonitorableEntity()
        {
            // Registers only when a published category exists and counter creation succeeded;
            // StatsPublisher must be set by then, since it is dereferenced here without a check.
            if (Category != null && Category.Publish && _populationSuccessful)
            {
                StatsPublisher.RegisterMonitorableEntity(this);
            }

        }

        public MonitoringEntityType GetEntityType()
        {
            return Common.Monitoring.MonitoringEntityType.Cache;
        }

        public CounterMetadataCollection Metadata()
        {
            CounterMetadataCollection _counterMetadataCollection=null;
            // Counter definitions come from CustomCountersInstaller on Linux and from
            // PerfInstaller elsewhere; both feed the same StatsMetricsUtil.Metadata call.
            if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                var installer = new CustomCountersInstaller();
                 _counterMetadataCollection = StatsMetricsUtil.Metadata(installer.CounterData,
                Publisher.NCache, Category);
            }
            else
            {

                var installer = new PerfInstaller();
                 _counterMetadataCollection = StatsMetricsUtil.Metadata(installer.CounterData,
                     Publisher.NCache, Category);
            }
         
            // Data looks up IDs in the map built here, so Metadata must be called before Data.
            this.GenerateIDMap(_counterMetadataCollection);
            _counterMetadataCollection.FromReplica = false;
            _counterMetadataCollection.Category = PublishingCategory;
            _counterMetadataCollection.InstanceName = InstanceName;

            return _counterMetadataCollection;
        }

        private CounterIDMap _counterIDMap;

        private void GenerateIDMap(CounterMetadataCollection counterMetadataCollection)
        {
            // A fresh map replaces the old one on each Metadata call, so the IDs match the latest
            // metadata produced.
            _counterIDMap = new CounterIDMap();
            _counterIDMap.AssignAndAddCounters(counterMetadataCollection.Counters);
        }


        public IntervalCounterDataCollection Data()
        {
            Dictionary<short, double> counterValue = new Dictionary<short, double>();
            // Values are gathered under a lock on the published-counter list.
            lock (_availableCounters)
            {
                try
                {
                    foreach (PerformanceCounterBase counter in _availableCounters)
                    {
                        var id = _counterIDMap.GetCounerID(counter.Name);
                        // -10 marks a name the map has no ID for, and such counters are left out
                        // of the values rather than reported.
                        if (id != -10)
                            counterValue.Add(id, counter.Value);
                    }

                    // The timestamp is taken in UTC at collection time, and the payload carries
                    // the same instance name and publishing category that Metadata stamps.
                    return new IntervalCounterDataCollection
                    {
                        Values = counterValue,
                        Timestamp = DateTime.UtcNow,
                        FromReplica = false,
                        PublisherType = PublishingCategory,
                        InstanceName = InstanceName,
                    };

                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
