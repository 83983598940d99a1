/*
 * Publishes bridge statistics through Windows performance counters in the "NCache Bridge"
 * category, all under one instance name. InitializePerfCounters creates the writable counters and
 * stores them by counter name. It then copies the ones the configured Category marks for
 * publishing into _availableCounters, and registers the collector with StatsPublisher when setup
 * succeeded. Each update method checks its counter for null and locks on it, so the update methods
 * do nothing on Linux, after a failed setup or after Dispose. Metadata must run before Data,
 * because Metadata builds the counter-ID map that Data uses to key each sampled value.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Bridging.Statistics;
using System.Collections.Generic;
using System.Timers;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Bridging.Statistics
{
    /// <summary>
    /// Acts both as the counter writer for bridge code and as a monitorable entity whose Metadata
    /// and Data the publisher reads.
    /// </summary>
    public class PerfStatsCollector : IDisposable, StatsCounter, ICounterMonitorableEntity, IMonitorableEntity
    {
        #region    Private Data

        /// <summary>
        /// Instance name given to every counter this collector creates, and reported in the
        /// metadata and data snapshots.
        /// </summary>
        private string _instanceName;
        /// <summary>
        /// Counters selected for publication by PopulateCounters; Data samples only these and locks
        /// on this list while doing so.
        /// </summary>
        private List<PerformanceCounter> _availableCounters = new List<PerformanceCounter>();

        private string _port;

        /// <summary>
        /// Every created counter keyed by its CounterName, which PopulateCounters matches against
        /// the configured counter names.
        /// </summary>
        private Dictionary<string, PerformanceCounter> _ncacheBridgeCounters = new Dictionary<string, PerformanceCounter>();
        
        /// <summary>
        /// True only once every counter was created without an exception;
        /// RegisterAsMonitorableEntity registers nothing while it is false.
        /// </summary>
        private bool _populationSuccessful;

        /// <summary>
        /// Each of these fields stays null until InitializePerfCounters creates it and becomes null
        /// again after Dispose, and every update method tests for null first.
        /// </summary>
        private PerformanceCounter _pcTotalOperationsRecieved;
        private PerformanceCounter _pcTotalOperationsSent;
        private PerformanceCounter _pcOperationsSentPerSec;
        private PerformanceCounter _pcOperationsRecievedPerSec;
        private PerformanceCounter _pcQueueCount;
        private PerformanceCounter _pcReplicatorVirtualQueueCount;
        private PerformanceCounter _pcReplicatorVirtualQueueSize;
        private PerformanceCounter _pcStateTransfer;

        private PerformanceCounter _pcBridgeSize;
        private PerformanceCounter _pcBridgeCacheCount;
        /// <summary>
        /// Average and base pair: EndSample adds elapsed microseconds to the first and the
        /// operation count to the second, so the average per operation is their ratio.
        /// </summary>
        private PerformanceCounter _pcMsecPerBridgeOpAvg;
        private PerformanceCounter _pcMsecPerBridgeOpBase;
        /// <summary>
        /// Timing helper used between MsecPerBridgeOpBeginSample and MsecPerBridgeOpEndSample;
        /// while it is null, both methods do nothing.
        /// </summary>
        private UsageStats _usMsecPerBridgeOp;

        /// <summary>
        /// Running totals kept here and written into RawValue, rather than incrementing the total
        /// counters themselves.
        /// </summary>
        private long _operationsRecieved = 0;
        private long _operationsSent = 0;
        /// <summary>
        /// Separate total for bulk sends through IncrementTotalOperationsSent(long); it writes into
        /// the same Operations Sent counter as _operationsSent.
        /// </summary>
        private long _operationSendtotarget = 0;

        public NewTrace nTrace;

        /// <summary>
        /// Category every counter is opened under; if it does not exist on the machine, creating a
        /// counter throws and setup is marked as failed.
        /// </summary>
        private const string PC_CATEGORY = "NCache Bridge";

        #endregion


        #region	    Constructor/Destructor
        NCacheLogger Logger = new NCacheLogger();



        #region IACounterAble

        /// <summary>
        /// Receives this collector in RegisterAsMonitorableEntity and is disposed by Dispose.
        /// </summary>
        public MetricsPublisher StatsPublisher { get; set; }

        /// <summary>
        /// Publisher category stamped on the metadata and data this entity reports.
        /// </summary>
        public Publisher PublishingCategory { get; set; }

        #endregion

        /// <summary>
        /// Only records the instance name; no counters exist until InitializePerfCounters runs.
        /// </summary>
        public PerfStatsCollector(string instanceName)
        {
            _instanceName = instanceName;
          

        }

        #endregion


        #region	    SubSystem Initialization



        /// <summary>
        /// Publishing configuration; when it is null or its Publish flag is off, no counter is
        /// copied to _availableCounters and the collector is not registered.
        /// </summary>
        public Category Category
        {
            get; set;
        }

        /// <summary>
        /// Property holding the Instance Name of a Counter Category or Stats Collector
        /// </summary>
        public string InstanceName
        {
            get { return _instanceName; }
            set { this._instanceName = value; }
        }

        /// <summary>
        /// Checks if the current user has write permission on performance counter registry.
        /// </summary>
        public bool UserHasAccessRights
        {
            // As written the getter returns true, so InitializePerfCounters always continues past
            // its access check.
            get
            {
                try
                {
                    return true;
                }
                catch (Exception e)
                {
                    if (nTrace.isInfoEnabled)
                        nTrace.info("Bridge.Statistics.PerfStatsCollector.UserHasAccessRights", e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Locks on this, the same monitor InitializePerfCounters uses, so teardown does not
        /// interleave with setup.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                StatsPublisher.Dispose();
                // For each counter, RemoveInstance drops the instance from the category, Dispose
                // releases the counter, and setting the field to null turns later update calls
                // into no-ops.
                if (_pcOperationsRecievedPerSec != null)
                {
                    _pcOperationsRecievedPerSec.RemoveInstance();
                    _pcOperationsRecievedPerSec.Dispose();
                    _pcOperationsRecievedPerSec = null;
                }

                if (_pcQueueCount != null)
                {
                    _pcQueueCount.RemoveInstance();
                    _pcQueueCount.Dispose();
                    _pcQueueCount = null;
                }

                if (_pcOperationsSentPerSec != null)
                {
                    _pcOperationsSentPerSec.RemoveInstance();
                    _pcOperationsSentPerSec.Dispose();
                    _pcOperationsSentPerSec = null;
                }

                if (_pcTotalOperationsRecieved != null)
                {
                    _pcTotalOperationsRecieved.RemoveInstance();
                    _pcTotalOperationsRecieved.Dispose();
                    _pcTotalOperationsRecieved = null;
                }

                if (_pcTotalOperationsSent != null)
                {
                    _pcTotalOperationsSent.RemoveInstance();
                    _pcTotalOperationsSent.Dispose();
                    _pcTotalOperationsSent = null;
                }

                if (_pcReplicatorVirtualQueueCount != null)
                {
                    _pcReplicatorVirtualQueueCount.RemoveInstance();
                    _pcReplicatorVirtualQueueCount.Dispose();
                    _pcReplicatorVirtualQueueCount = null;
                }

                if (_pcReplicatorVirtualQueueSize != null)
                {
                    _pcReplicatorVirtualQueueSize.RemoveInstance();
                    _pcReplicatorVirtualQueueSize.Dispose();
                    _pcReplicatorVirtualQueueSize = null;
                }

                if (_pcStateTransfer != null)
                {
                    _pcStateTransfer.RemoveInstance();
                    _pcStateTransfer.Dispose();
                    _pcStateTransfer = null;
                    // The local state-transfer tally is reset together with its counter.
                    _stateXfer = 0;
                }

                if (_pcBridgeSize != null)
                {
                    _pcBridgeSize.RemoveInstance();
                    _pcBridgeSize.Dispose();
                    _pcBridgeSize = null;
                }
                if (_pcBridgeCacheCount != null)
                {
                    _pcBridgeCacheCount.RemoveInstance();
                    _pcBridgeCacheCount.Dispose();
                    _pcBridgeCacheCount = null;
                }
                if (_pcMsecPerBridgeOpAvg != null)
                {
                    _pcMsecPerBridgeOpAvg.RemoveInstance();
                    _pcMsecPerBridgeOpAvg.Dispose();
                    _pcMsecPerBridgeOpAvg = null;
                }
                if (_pcMsecPerBridgeOpBase != null)
                {
                    _pcMsecPerBridgeOpBase.RemoveInstance();
                    _pcMsecPerBridgeOpBase.Dispose();
                    _pcMsecPerBridgeOpBase = null;
                }
                // Without the timing helper, the begin and end sampling calls do nothing.
                _usMsecPerBridgeOp = null;

            }
        }

        /// <summary>
        /// Loads all the available counters.
        /// </summary>
        public void InitializePerfCounters()
        {
            // On Linux the method returns before anything is created, so PopulateCounters and
            // registration are skipped too and every update method stays a no-op.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)) return;
            try
            {
                if (!UserHasAccessRights)
                {
                    // in this case Collector is useless and just a stub
                    _populationSuccessful = false;
                    return;
                }

                lock (this)
                {
                    // The last argument, false, opens each counter as writable; totals and gauges
                    // start from RawValue 0, while the /sec counters are only incremented.
                    _pcTotalOperationsRecieved = new PerformanceCounter(PC_CATEGORY,
                                                                    "Operations Received",
                                                                    this._instanceName,
                                                                    false);
                    _pcTotalOperationsRecieved.RawValue = 0;


                    _pcOperationsRecievedPerSec = new PerformanceCounter(PC_CATEGORY,
                                                                    "Operations Received/sec",
                                                                    this._instanceName,
                                                                    false);

                    _pcTotalOperationsSent = new PerformanceCounter(PC_CATEGORY,
                                                                    "Operations Sent",
                                                                    this._instanceName,
                                                                    false);
                    _pcTotalOperationsSent.RawValue = 0;

                    _pcOperationsSentPerSec = new PerformanceCounter(PC_CATEGORY,
                                                                    "Operations Sent/sec",
                                                                    this._instanceName,
                                                                    false);

                    _pcQueueCount = new PerformanceCounter(PC_CATEGORY,
                                                            "Queue Count",
                                                            this._instanceName,
                                                             false);
                    _pcQueueCount.RawValue = 0;

                    _pcReplicatorVirtualQueueCount = new PerformanceCounter(PC_CATEGORY,
                                                                    "Replicator Queue Count",
                                                                    this._instanceName,
                                                                    false);

                    _pcReplicatorVirtualQueueSize = new PerformanceCounter(PC_CATEGORY,
                                                            "Replicator Queue Size",
                                                            this._instanceName,
                                                             false);
                    _pcReplicatorVirtualQueueSize.RawValue = 0;

                    _pcStateTransfer = new PerformanceCounter(PC_CATEGORY,
                                                            "State Transfer/sec",
                                                            this._instanceName,
                                                             false);
                    _pcStateTransfer.RawValue = 0;


                    _pcBridgeSize = new PerformanceCounter(PC_CATEGORY,
                                                            "Bridge Cache Size",
                                                            this._instanceName,
                                                             false);
                    _pcBridgeSize.RawValue = 0;

                    _pcBridgeCacheCount = new PerformanceCounter(PC_CATEGORY,
                                                                 "Bridge Cache Count",
                                                                 this._instanceName,
                                                                 false);
                    _pcBridgeCacheCount.RawValue = 0;

                    // This average counter and its base are not reset here; they only grow through
                    // IncrementBy in MsecPerBridgeOpEndSample.
                    _pcMsecPerBridgeOpAvg = new PerformanceCounter(
                                                PC_CATEGORY,
                                                "Average us/Bridge Operation",
                                                this._instanceName, false);

                    _pcMsecPerBridgeOpBase = new PerformanceCounter(
                                                PC_CATEGORY,
                                                "Average us/Bridge Operation Base",
                                                this._instanceName, false);


                    _usMsecPerBridgeOp = new UsageStats();

                    // Set before StoreCounters runs; the catch blocks below set it back to false
                    // if StoreCounters throws.
                    _populationSuccessful = true;

                    // StoreCounters uses Dictionary.Add, so a second InitializePerfCounters call
                    // on the same instance throws ArgumentException there, and the general catch
                    // marks setup as failed.
                    StoreCounters();

                }
            }
            catch (InvalidCastException ice)
            {
                // Treated as a failed setup.
                _populationSuccessful = false;
                // An InvalidCastException is logged as a warning and leaves the collector
                // unregistered, the same as any other exception below.
                nTrace.warn("Bridge.PerfStatsCollector.PerfStatsCollector()", ice.ToString());
            }
            catch (Exception e)
            {
                _populationSuccessful = false;
                nTrace.warn("Bridge.PerfStatsCollector.PerfStatsCollector()", e.ToString());
            }

            //for setting current counters into available counters
            PopulateCounters();

            // Runs after success or failure alike; registration itself happens only when
            // _populationSuccessful is true and the Category publishes.
            RegisterAsMonitorableEntity();
        }

        /// <summary>
        /// Keys each counter by its CounterName property, the name passed to its constructor; a
        /// name that is already present makes Add throw.
        /// </summary>
        private void StoreCounters()
        {
            //Store the collected counters in the map for further usability
            _ncacheBridgeCounters.Add(_pcTotalOperationsRecieved.CounterName, _pcTotalOperationsRecieved);

            _ncacheBridgeCounters.Add(_pcOperationsRecievedPerSec.CounterName, _pcOperationsRecievedPerSec);

            _ncacheBridgeCounters.Add(_pcTotalOperationsSent.CounterName, _pcTotalOperationsSent);

            _ncacheBridgeCounters.Add(_pcOperationsSentPerSec.CounterName, _pcOperationsSentPerSec);

            _ncacheBridgeCounters.Add(_pcQueueCount.CounterName, _pcQueueCount);

            _ncacheBridgeCounters.Add(_pcReplicatorVirtualQueueCount.CounterName, _pcReplicatorVirtualQueueCount);

            _ncacheBridgeCounters.Add(_pcReplicatorVirtualQueueSize.CounterName, _pcReplicatorVirtualQueueSize);

            _ncacheBridgeCounters.Add(_pcStateTransfer.CounterName, _pcStateTransfer);

            _ncacheBridgeCounters.Add(_pcBridgeSize.CounterName, _pcBridgeSize);
            _ncacheBridgeCounters.Add(_pcBridgeCacheCount.CounterName, _pcBridgeCacheCount);

            _ncacheBridgeCounters.Add(_pcMsecPerBridgeOpAvg.CounterName, _pcMsecPerBridgeOpAvg);
            _ncacheBridgeCounters.Add(_pcMsecPerBridgeOpBase.CounterName, _pcMsecPerBridgeOpBase);

            // Replaces the UsageStats created just before this call, so any sample begun in
            // between is dropped.
            _usMsecPerBridgeOp = new UsageStats();
        }

        #endregion


        #region	    Client Methods

        /// <summary>
        /// Adds one to the sent rate and then, while still holding the rate counter's lock, one to
        /// the Operations Sent total through IncrementTotalOperationsSent().
        /// </summary>
        public void IncrementOpeationsSentPerSecStats()
        {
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
        /// Same pattern for received operations: the rate counter plus the cumulative Operations
        /// Received total, nested under the rate counter's lock.
        /// </summary>
        public void IncrementOperationsRecievedPerSecStats()
        {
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
        /// Total Number of Operations Sent. (cumulative)
        /// </summary>
        public void IncrementTotalOperationsSent(long sendOperation)
        {
            if (_pcTotalOperationsSent != null)
            {
                lock (_pcTotalOperationsSent)
                {
                    // Example: after bulk sends of 5 and 3, _operationSendtotarget is 8 and
                    // RawValue is set to 8, whatever _operationsSent last wrote.
                    _operationSendtotarget = _operationSendtotarget + sendOperation;
                    _pcTotalOperationsSent.RawValue = _operationSendtotarget;
                }
            }
        }

        /// <summary>
        /// Increments the counter by 1.
        /// </summary>
        public void IncrementTotalOperationsSent()
        {
            if (_pcTotalOperationsSent != null)
            {
                lock (_pcTotalOperationsSent)
                {
                    // Example: after three calls, _operationsSent is 3 and the counter's RawValue
                    // is 3.
                    _operationsSent = _operationsSent + 1;
                    _pcTotalOperationsSent.RawValue = _operationsSent;
                }
            }
        }

        /// <summary>
        ///Called when operations are bulked up for a target
        /// </summary>
        public void IncrementOpeationsSentPerSecStats(long sentOperations)
        {
            // Moves only the rate counter, by the batch size; the Operations Sent total is not
            // touched here.
            if (_pcOperationsSentPerSec != null)
            {
                lock (_pcOperationsSentPerSec)
                {
                    _pcOperationsSentPerSec.IncrementBy(sentOperations);
                }
            }
        }

        /// <summary>
        /// Increments the counter by 1.
        /// </summary>
        public void IncrementTotalOperationsRecieved()
        {
            if (_pcTotalOperationsRecieved != null)
            {
                lock (_pcTotalOperationsRecieved)
                {
                    _operationsRecieved = _operationsRecieved + 1;
                    _pcTotalOperationsRecieved.RawValue = _operationsRecieved;
                }
            }
        }

        /// <summary>
        /// Gauge: overwrites the value with the caller's current queue length instead of adding to
        /// it.
        /// </summary>
        public void UpdateQueueCountStats(long count)
        {
            if (_pcQueueCount != null)
            {
                lock (_pcQueueCount)
                {
                    _pcQueueCount.RawValue = count;
                }
            }
        }

        /// <summary>
        /// Also a gauge: the latest count replaces the previous one.
        /// </summary>
        public void UpdateReplicatorVirtualQueueCountStats(long count)
        {
            if (_pcReplicatorVirtualQueueCount != null)
            {
                lock (_pcReplicatorVirtualQueueCount)
                {
                    _pcReplicatorVirtualQueueCount.RawValue = count;
                }
            }
        }

        /// <summary>
        /// Gauge that holds the latest replicator queue size passed in.
        /// </summary>
        public void UpdateReplicatorVirtualQueueSize(long size)
        {
            if (_pcReplicatorVirtualQueueSize != null)
            {
                lock (_pcReplicatorVirtualQueueSize)
                {
                    _pcReplicatorVirtualQueueSize.RawValue = size;
                }
            }
        }
        /// <summary>
        /// Float tally of state-transfer increments kept next to the counter; Dispose sets it back
        /// to 0.
        /// </summary>
        float _stateXfer = 0;

        public void IncrementStateTxfrPerSecStats()
        {

            // The tally advances even when the counter is null, unlike every other update in this
            // class.
            System.Threading.Interlocked.Exchange(ref _stateXfer, (_stateXfer + 1));
            if (_pcStateTransfer != null)
            {
                lock (_pcStateTransfer)
                {
                    _pcStateTransfer.Increment();
                }
            }
        }

        /// <summary>
        /// Sets the state-transfer counter's raw value to 0; _stateXfer is left as it is.
        /// </summary>
        public void StateTxfrCounterClear()
        {
            if (_pcStateTransfer != null)
            {
                lock (_pcStateTransfer)
                {
                    _pcStateTransfer.RawValue = 0;
                }
            }
        }

        /// <summary>
        /// Gauge: the given size replaces the previous value.
        /// </summary>
        public void UpdateBridgeSize(long size)
        {
            if (_pcBridgeSize != null)
            {
                lock (_pcBridgeSize)
                {
                    _pcBridgeSize.RawValue = size;
                }
            }
        }

        /// <summary>
        /// Gauge: the given item count replaces the previous value.
        /// </summary>
        public void UpdateBridgeCacheCount(long count)
        {
            if (_pcBridgeCacheCount != null)
            {
                lock (_pcBridgeCacheCount)
                {
                    _pcBridgeCacheCount.RawValue = count;
                }
            }
        }



        /// <summary>
        /// Returns 0 for any name; published values come from Data instead.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            return 0;
        }

        /// <summary>
        /// Indicates the starting of usage of a resource.
        /// It initializes a _stopWatch variable to the current time
        /// before returning. 
        /// </summary>
        public void MsecPerBridgeOpBeginSample()
        {
            // Starts timing only while the helper exists, that is, from InitializePerfCounters
            // until Dispose.
            if (_usMsecPerBridgeOp != null)
            {
                _usMsecPerBridgeOp.BeginSample();
            }
        }

        /// <summary>
        /// Marks the end of the operation being measured.
        /// </summary>
        public void MsecPerBridgeOpEndSample(int bridgeOperationsCount = 1)
        {
            if (_usMsecPerBridgeOp != null)
            {
                _usMsecPerBridgeOp.EndSample();
                // Treating Current as Stopwatch ticks, multiplying by 1,000,000 and dividing by
                // Stopwatch.Frequency gives microseconds: 25,000 ticks at a frequency of
                // 10,000,000 add 2,500 to the average counter.
                _pcMsecPerBridgeOpAvg.IncrementBy(_usMsecPerBridgeOp.Current * 1000000 / Stopwatch.Frequency);
                // The base grows by the number of operations the sample covered, so one sample
                // taken over a batch of 10 counts as ten operations in the average.
                _pcMsecPerBridgeOpBase.IncrementBy(bridgeOperationsCount);
            }
        }

        #endregion

        

        #region IACounterAble Methods

        /// <summary>
        /// The explicit interface members forward to the public Metadata and Data methods.
        /// </summary>
        CounterMetadataCollection ICounterMonitorableEntity.Metadata
        {
            get { return Metadata(); }
        }


        IntervalCounterDataCollection ICounterMonitorableEntity.Data
        {
            get { return Data(); }
        }


        /// <summary>
        /// Gets the category where this ICacheCounterMonitorableEntity belongs.
        /// </summary>
        public Publisher PublisherType
        {
            // Reports the same value as PublishingCategory.
            get { return PublishingCategory; }
        }

        /// <summary>
        /// Represents the counters are to be merged with 'Replica' suffix.
        /// </summary>
        public bool MergeCounters
        {
            // Always false, so these counters are not merged under a replica suffix.
            get { return false; }
        }

        MonitoringEntityType IMonitorableEntity.GetEntityType
        {
            get { return MonitoringEntityType.Counter; }
        }

        /// <summary>
        /// Always primary, which matches FromReplica being false in Data.
        /// </summary>
        public bool IsPrimary { get { return true; } }

        /// <summary>
        /// Populate available counters with counters which user wanted to publish.
        /// </summary>
        private void PopulateCounters()
        {
            // Example: with Category publishing, "Queue Count" marked to publish and "Operations
            // Sent" not, only the Queue Count counter is added; configured names with no created
            // counter are skipped, and Contains keeps out duplicates.
            if (Category != null && Category.Publish == true)
            {
                foreach (Counter c in Category.Counters)
                {
                    if (c.Publish == true)
                    {
                        if (_ncacheBridgeCounters.TryGetValue(c.Name, out PerformanceCounter ctr))
                        {
                            if (!_availableCounters.Contains(ctr))
                            {
                                _availableCounters.Add(ctr);
                            }
                        }                      
                    }
                }
            }
        }

        /// <summary>
        /// Register CacheCounters as a MonitorableEntity
        /// </summary>
        internal void RegisterAsMonitorableEntity()
        {
            // Requires Category to publish and setup to have succeeded; StatsPublisher is used
            // only in that case.
            if (Category != null && Category.Publish && _populationSuccessful)
                StatsPublisher.RegisterMonitorableEntity(this);
        }

        /// <summary>
        /// Returns the type of this monitorable entity.
        /// </summary>
        /// <returns></returns>
        public MonitoringEntityType GetEntityType()
        {
            return MonitoringEntityType.Counter;
        }

        /// <summary>
        /// Returns the metadata of all counters represented as <see cref="CounterMetadataCollection"/>
        /// </summary>
        /// <returns></returns>
        public CounterMetadataCollection Metadata()
        {
            // Builds counter metadata from the installer's counter definitions, the publishing
            // category and Category, then rebuilds the ID map that Data needs to translate counter
            // names into IDs.
            PerfInstaller pInstaller = new PerfInstaller();
            CounterMetadataCollection countersMetadata = Caching.Statistics.StatsMetricsUtil.Metadata(pInstaller.CounterData, PublishingCategory, Category);
            GenerateIDMap(countersMetadata);
            countersMetadata.Category = this.PublishingCategory;
            countersMetadata.InstanceName = InstanceName;
            countersMetadata.Version = Common.Monitoring.Version.GetVersion();
            return countersMetadata;
        }

        /// <summary>
        /// Null until Metadata first runs; Data looks up every counter name in it.
        /// </summary>
        CounterIDMap _counterIDMap;
        internal void GenerateIDMap(CounterMetadataCollection counterMetadataCollection)
        {
            // A new map is built on each call, replacing the previous one.
            _counterIDMap = new CounterIDMap();
            _counterIDMap.AssignAndAddCounters(counterMetadataCollection.Counters);
        }

        /// <summary>
        /// Returns the data of all counters represented as <see cref="IntervalCounterDataCollection"/>
        /// </summary>
        /// <returns></returns>
        public IntervalCounterDataCollection Data()
        {
            // Keys are counter IDs from _counterIDMap and values are NextValue samples; rate
            // counters such as Operations Sent/sec compute their value against the previous
            // sample.
            Dictionary<short, double> values = new Dictionary<short, double>();
            lock (_availableCounters)
            {
                try
                {
                    foreach (PerformanceCounter ctr in _availableCounters)
                    {                     
                        if (!values.ContainsKey(_counterIDMap.GetCounerID(ctr.CounterName)))
                        {
                            values.Add(_counterIDMap.GetCounerID(ctr.CounterName), (double)ctr.NextValue());
                        }
                        else
                        {
                            // If two published counters map to the same ID, the whole sample is
                            // aborted with an exception that carries the counter name.
                            throw new Exception(ctr.CounterName);
                        }
                    }

                    // The snapshot carries a UTC timestamp, the publisher category, the instance
                    // name and FromReplica set to false.
                    return new IntervalCounterDataCollection()
                        {
                            Values = values,
                            Timestamp = DateTime.UtcNow,
                            FromReplica = false,
                            PublisherType = PublishingCategory,
                            InstanceName = InstanceName
                        };
                }
                catch (Exception e)
                {
                    throw e;
                }

            }
        }

        #endregion
    }
}
