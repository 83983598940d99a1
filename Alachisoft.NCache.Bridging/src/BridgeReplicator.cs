/*
 * Replicates bridge operations to one target cache through a bounded queue that a dedicated thread
 * drains. EnqueueOperationForReplication stores a queue key with its size, source version, source
 * cache id and redo count. Run dequeues keys until a byte threshold is reached and turns each key
 * into an operation through the GetBridgeOperation handler. It sends the batch to the target,
 * re-enqueues or resends failures, then reports the processed keys through the RemoveOperations
 * handler. Connection state lives in _statusLatch and is switched by InitializeCache, the
 * heartbeat thread, send failures and the target-stopped callback. Shutdown runs in order:
 * WindUpTask requests it, Run marks it completed after draining, WaitForShutDown waits for that,
 * and Stop or Dispose end the threads and release the target cache.
 */
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Bridging.Queues;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Threading;
using System.Collections.Concurrent;
using static Alachisoft.NCache.Bridging.Bridge;
using Alachisoft.NCache.Bridging.Statistics;
using System.Diagnostics;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.MetricsServer;

namespace Alachisoft.NCache.Bridging
{
    /// <summary>
    /// One replicator per target cache. It answers the graceful-shutdown contract through
    /// WindUpTask and WaitForShutDown, and publishes its own metrics metadata through
    /// PublishMetadata.
    /// </summary>
    internal class BridgeReplicator : IDisposable, IGRShutDown, IPublisherContextMetaPublisher
    {
        /// <summary>
        /// Starts true so the first StartHeartBeat call can launch the thread. The heartbeat loop
        /// sets it back to true when it reconnects, and a graceful Stop sets it too, so
        /// StartHeartBeat can launch a new thread later.
        /// </summary>
        private bool _isThreadHeartBeatStopped = true;
        /// <summary>
        /// Start sets this to false and Stop sets it to true. Run checks it only at the top of each
        /// pass. The send retry loop also checks it, and WindUpTask and WaitForShutDown do nothing
        /// once it is true.
        /// </summary>
        private bool _isThreadStopped = true;
        /// <summary>
        /// Created lazily by InitializeCache on the first connection attempt and kept from then on.
        /// Later attempts only re-initialize it. It stays null until that first attempt.
        /// </summary>
        private IBridgeCache _targetCache;
        private Thread _replicatorThread; //actual thread which replicates to target cache
        private Thread _heartBeatThread;
        string _targetCacheFullName;

        private TargetCacheCofiguration _targetCacheConfig = null;
        private ISimpleQueue _queue = null; //main queue where operations are enqueued
        /// <summary>
        /// Keys that still have to be replicated during a state transfer. It is null until
        /// SetTransferableKeys runs, and every read or write of it is done under _syncObj.
        /// </summary>
        System.Collections.Hashtable _transferableKeys = null;
        private int _id;
        public int ReplicatorId
        {
            get { return _id; }
        }
        TimeSpan _interval = new TimeSpan(0, 0, 60);
        Alachisoft.NCache.Cache.Config.Dom.BridgeServerInfo[] _serverList = null;
        /// <summary>
        /// Batch size limit in bytes for one Run pass. The constructor overwrites this default from
        /// the target configuration.
        /// </summary>
        int threshHold = 512000; //500KB
        /// <summary>
        /// Set when the target reports that it is not a bridge target cache. It ends the send retry
        /// loop early, and nothing in this class clears it.
        /// </summary>
        private bool _targeCacheIsDead = false;
        object _syncObj = new object();
        /// <summary>
        /// Pause in milliseconds between reconnect attempts, after send failures and in the
        /// heartbeat loop. WindUpTask sets it to 0 so draining during shutdown does not stall.
        /// </summary>
        int _connectionRetryInterval = 5000;


        #region---------------------LATCHES---------------------

        /// <summary>
        /// Connection bits for _statusLatch. Exactly one of OFF and ON is set at a time, because
        /// every switch sets one bit and clears the other.
        /// </summary>
        private const byte STATUS_OFF = 1;
        private const byte STATUS_ON = 2;
        /// <summary>
        /// Shutdown lifecycle bits. WindUpTask moves NONE to REQUESTED, Run moves REQUESTED to
        /// COMPLETED, and WaitForShutDown blocks on COMPLETED.
        /// </summary>
        private const byte SHUTDOWN_NONE = 1;
        private const byte SHUTDOWN_REQUESTED = 2;
        private const byte SHUTDOWN_COMPLETED = 4;
        /// <summary>
        /// Bit tested on the externally supplied role latch to print ACTIVE or PASSIVE in ToString.
        /// </summary>
        private const byte ROLE_ACTIVE = 1;

        /// <summary>indicates if the replicator is connected to target cache or not</summary>
        Latch _statusLatch = new Latch(STATUS_OFF);
        /// <summary>
        /// True only while the ON bit is set. It says nothing about whether the target is actually
        /// reachable at this moment.
        /// </summary>
        public bool IsConnected { get { return _statusLatch.IsAnyBitsSet(STATUS_ON); } }

        /// <summary>
        /// Monitor object pulsed by PulseReplicatorOnCoordinatorConnected.
        /// </summary>
        object _waitForCoordinator = new object();

        /// <summary>
        /// Starts at NONE. It is read by Run and LogReplicatorStatus and waited on by
        /// WaitForShutDown.
        /// </summary>
        Latch _shutdownStatusLatch = new Latch(SHUTDOWN_NONE);

        #endregion

        ILogger _ncacheLog;
        private ILogger NCacheLog { get { return _ncacheLog; } }
        /// <summary>
        /// 1024 × 1024 bytes, used to turn the configured virtual queue size from megabytes into
        /// bytes.
        /// </summary>
        const int ONE_MB = 1048576;

        // In-memory logger of each cache
        private Dictionary<String, InMemoryLogger> _inMemoryLoggers = new Dictionary<string, InMemoryLogger>();

        private Hashtable alreadyReplicted = new Hashtable();

        private string _bridgeTopology;
        private string BridgeTopology
        {
            get { return _bridgeTopology; }
            set { _bridgeTopology = value; }
        }

        /// <summary>
        /// Kept from the constructor. It is only exposed through the property and printed in the
        /// status dump.
        /// </summary>
        private bool _makeTargetCachePassive;

        public bool MakeTargetCachePassive
        {
            get { return _makeTargetCachePassive; }
        }


        /// <summary>
        /// Set by SetTransferableKeys and cleared by Run. It makes Run fire the state-transfer
        /// removal only once after the key table empties.
        /// </summary>
        private bool _newTranferableKeysReceived = false;
        /// <summary>
        /// Extra delay in milliseconds after every Run pass, read once per target. Zero or less
        /// means no delay.
        /// </summary>
        private int _debugWanDelay;

        /// <summary>
        ///  creates the replicator for a target cache
        /// </summary>
        internal BridgeReplicator(int id, TargetCacheCofiguration targetCacheConfig, ILogger NCacheLog, string bridgeTopology, bool makeTargetCachePassive, bool perfEnabled, bool isOptimized, IMetricsTransporterFactory transporter, string bridgeId, string bridgeConfigId, string bridgeSessionId = null)
        {
            _id = id;
            _targetCacheConfig = targetCacheConfig;
            _sessionId = bridgeSessionId;
            _targetCacheFullName = _targetCacheConfig.CacheID;
            _bridgeConfigId = bridgeConfigId;
            _bridgeId = bridgeId;

            // The publisher gets this replicator as its metadata source, so PublishMetadata below
            // is what it calls back into.
            MetricsPublisher metricsPublisher = new MetricsPublisher(transporter, this);
            metricsPublisher.SessionId = bridgeSessionId;

            // With counters disabled, _perfStatsColl stays null. Every use of it is then skipped,
            // except the Dispose call in Stop, whose exception is swallowed.
            if (perfEnabled)
            {
                if (ServiceConfiguration.PublishCountersToCacheHost)
                {
                    _perfStatsColl = new CustomStatsCollector(_targetCacheFullName);
                }
                else
                {
                    _perfStatsColl = new PerfStatsCollector(_targetCacheFullName);
                }

                // The chosen collector is wrapped, so all later counter calls go through the
                // OpenTelemetry layer and on to the inner collector.
                _perfStatsColl = new OpenTelemetryStatsCollector(_perfStatsColl);

                _perfStatsColl.PublishingCategory = Publisher.Bridge;

                _perfStatsColl.StatsPublisher = metricsPublisher;

                // A failure to load the monitoring category is only logged, and counter
                // initialization still follows.
                try
                {
                    MonitoringConfigManager configManager = new MonitoringConfigManager();

                    _perfStatsColl.Category = configManager.GetCategory("NCache Bridge");

                }
                catch (Exception e)
                {
                    if (NCacheLog.IsErrorEnabled) NCacheLog.Error("Monitoring Module", e.ToString());
                }
                _perfStatsColl.InitializePerfCounters();

                metricsPublisher.Initialize();
            }

            // The configured size is in megabytes. For example, 100 gives 104,857,600 bytes as the
            // queue's size limit.
            long vQSize = _targetCacheConfig.ReplicatorVirtualQueueSize * ONE_MB;

            // Both queue kinds get the same byte limit and counter collector. Only the
            // implementation differs.
            if (isOptimized)
            {
                _queue = new OptimizedSimpleQueue(vQSize, _perfStatsColl);
            }
            else
            {
                _queue = new SimpleQueue(vQSize, _perfStatsColl);
            }

            // BulkSize is in kilobytes. A BulkSize of 500 gives 512,000 bytes, the same as the
            // field's default.
            threshHold = _targetCacheConfig.BulkSize * 1024;//KB To Bytes

            _debugWanDelay = DebugAnalysis.WANDELAY(_targetCacheFullName);
            _serverList = _targetCacheConfig.Servers;
            _ncacheLog = NCacheLog;
            _bridgeTopology = bridgeTopology;
            _makeTargetCachePassive = makeTargetCachePassive;


            // If the setting is missing or not a number, TryParse writes 0, and the clamp below
            // turns it into a single attempt. A value of 4 gives four send rounds per batch in
            // ReplicateOperationsToTarget.
            Int32.TryParse(System.Configuration.ConfigurationSettings.AppSettings.Get("NBridgeServer.FailedOperationRetries"), out _retries);
            if (_retries < 1)
            {
                _retries = 1;
            }

        }

        /// <summary>
        /// Must be assigned for batches to be sent. When it is null, ReplicateOperationsToTarget
        /// sends nothing, yet Run still reports every dequeued operation through the remove event.
        /// </summary>
        public Latch BridgeReplicatorRoleLatch
        {
            get { return _bridgeReplicatorRoleLatch; }
            set { _bridgeReplicatorRoleLatch = value; }
        }
        private Latch _bridgeReplicatorRoleLatch;


        /// <summary>
        ///  Replication loop: dequeues operations and sends them to the target cache in bulk
        /// </summary>
        internal void Run()
        {
            // Batch buffers reused across passes and emptied in the finally block, so each pass
            // starts with empty collections.
            List<BridgeOperation> operations = new List<BridgeOperation>(1000); //BID List
            // The forward maps tie each operation to its queue key, source version and source
            // cache id, which re-enqueueing and removal need. The inverse map finds the batch
            // operation from a failed entry's queue key, and the redo map holds each key's
            // re-enqueue count.
            Dictionary<BridgeOperation, object> operationKeyMap = new Dictionary<BridgeOperation, object>();
            Dictionary<BridgeOperation, ulong> keyVersionMap = new Dictionary<BridgeOperation, ulong>();
            Dictionary<BridgeOperation, string> operationUniqueCacheIDMap = new Dictionary<BridgeOperation, string>();
            Dictionary<object, BridgeOperation> inverseOperationKeyMap = new Dictionary<object, BridgeOperation>();
            Dictionary<string, int> operationRedoCountMap = new Dictionary<string, int>();

            Hashtable failedOperations = null;
            long totalElementSize = 0;
            BridgeOperation operation = null;
            // Declared outside the loop and never reset here. After the first connected pass it
            // stays true, so a later shutdown request completes at the check after that pass
            // whatever the queue length.
            bool windupTask = false;
            try
            {
                while (!_isThreadStopped)
                {
                    // The byte budget restarts each pass, so every batch is measured against
                    // threshHold on its own.
                    totalElementSize = 0;
                    try
                    {
                        // check for connection with remote cache
                        if (!IsConnected)
                        {
                            // Disconnected with nothing left to send during a shutdown: the
                            // shutdown is marked completed and the thread ends.
                            if (_queue.Count == 0 && _shutdownStatusLatch.IsAnyBitsSet(SHUTDOWN_REQUESTED))
                            {
                                _shutdownStatusLatch.SetStatusBit(SHUTDOWN_COMPLETED, SHUTDOWN_REQUESTED);
                                return;
                            }
                            // Only reconnects when no shutdown is requested. During a shutdown
                            // with items still queued, the pass goes straight on to the shutdown
                            // check below.
                            if (!_shutdownStatusLatch.IsAnyBitsSet(SHUTDOWN_REQUESTED))
                            {
                                //wait for some time
                                //don't wait if a shutdown has been made; let all operations get executed
                                Thread.Sleep(_connectionRetryInterval);
                                InitializeCache();
                                continue;
                            }
                        }
                        else
                        {
                            //--1--

                            int noOfOperations = 0;
                            // Fills the batch until the queue is empty or the byte budget is
                            // reached. The check happens before adding, so a batch can overshoot:
                            // with a 512,000-byte budget, a total of 500,000 plus one operation of
                            // 40,000 bytes gives 540,000.
                            while (_queue.Count > 0 && totalElementSize < threshHold)
                            {
                                // A disconnect raised from another thread stops filling. What has
                                // been collected so far is still handed to
                                // ReplicateOperationsToTarget.
                                if (!IsConnected) break;

                                ulong srcCacheVersion;
                                string srcCacheUniqueID;
                                int redoCount;

                                // Besides the key, the queue returns the version, source id and
                                // redo count stored at enqueue time. These are kept so a failed
                                // operation can be enqueued again unchanged.
                                object key = _queue.Dequeue(out srcCacheVersion, out srcCacheUniqueID, out redoCount);

                                if (key == null)
                                    break;

                                // Counted for every dequeued key, even when no operation can be
                                // built for it.
                                _stats.IncrementOutput();
                                // The subscriber turns a queue key and version into the full
                                // operation. Keys for which it returns null are dequeued but not
                                // sent or reported for removal.
                                if (_getBridgeOperationEvent != null)
                                {
                                    operation = _getBridgeOperationEvent(key, srcCacheVersion);
                                }

                                if (operation != null)
                                {
                                    #region State Transfer

                                    // Each replicated key is ticked off the transfer list. When
                                    // the list runs empty after new keys were received, the
                                    // replicator takes itself out of state transfer once.
                                    if (_transferableKeys != null)
                                    {
                                        // SetTransferableKeys and EndofStateTransfer work on the
                                        // same table from other threads, so access is serialized
                                        // on _syncObj.
                                        lock (_syncObj)
                                        {
                                            if (operation.Key != null && _transferableKeys.ContainsKey(operation.Key))
                                            {
                                                _transferableKeys.Remove(operation.Key);
                                            }

                                            if (_transferableKeys.Count == 0 && this._newTranferableKeysReceived)
                                            {
                                                RemoveReplicatorFromStateTransfer();
                                                this._newTranferableKeysReceived = false;
                                            }
                                        }
                                    }

                                    #endregion

                                    // Stored on the operation so failed entries returned by the
                                    // target can be traced back to their queue key.
                                    operation.QueueCacheKey = key;

                                    // Detail logging writes each operation to the per-target
                                    // in-memory log and to the activity monitor keyed by target
                                    // name, target id and direction.
                                    if (DebugAnalysis.EnableDetailLogging && operation.Key != null)
                                    {
                                        GetLogger(_targetCacheFullName).Add(operation.Key, operation);
                                        BridgeActivityMonitor.GetBridgeMonitor(_targetCacheFullName + _targetCache.UniqueID + "ToTarget").NodeActivity(operation.Key, operation);
                                    }

                                    operations.Add(operation);


                                    // Operation sizes count against threshHold, so large
                                    // operations make smaller batches.
                                    totalElementSize += operation.Size;

                                    operationKeyMap.Add(operation, key);
                                    inverseOperationKeyMap[key] = operation;
                                    keyVersionMap.Add(operation, srcCacheVersion);
                                    operationUniqueCacheIDMap.Add(operation, srcCacheUniqueID);
                                    // The key is cast to string, so the redo map only works for
                                    // string queue keys.
                                    operationRedoCountMap[(string)key] = redoCount;
                                }

                                noOfOperations++;
                            }

                            //--3--
                            ReplicateOperationsToTarget(ref operations, ref failedOperations, ref windupTask, ref inverseOperationKeyMap, ref operationRedoCountMap, ref operationKeyMap, ref keyVersionMap, ref operationUniqueCacheIDMap);

                            //NCache Processed items removed from Cache
                            RemoveBridgeOperationsFromCache(ref operationKeyMap, ref keyVersionMap, ref windupTask);
                        }

                        #region     ------ Debugging OPTION FOR WAN ----

                        // Debug-only delay that slows every pass by the configured amount.
                        if (_debugWanDelay > 0)
                        {
                            Thread.Sleep(_debugWanDelay);
                        }
                        #endregion
                    }
                    catch (Exception exc)
                    {
                        if (NCacheLog.IsErrorEnabled) NCacheLog.Error("Bridge AsyncReplicator.RUN", exc.ToString());
                    }
                    finally
                    {
                        // Cleared whether or not the pass threw, so stale operations never carry
                        // over into the next batch.
                        operations.Clear();
                        operationKeyMap.Clear();
                        operationUniqueCacheIDMap.Clear();
                        keyVersionMap.Clear();
                        inverseOperationKeyMap.Clear();
                        operationRedoCountMap.Clear();
                    }

                    //--2--
                    if ((_queue.Count == 0 || windupTask) && _shutdownStatusLatch.IsAnyBitsSet(SHUTDOWN_REQUESTED))
                    {
                        // we may have requests blocked because we are shutting down and waiting until all requests are drained
                        // or aborted, we will wake them up, but force them to deny the operation
                        _shutdownStatusLatch.SetStatusBit(SHUTDOWN_COMPLETED, SHUTDOWN_REQUESTED);
                        // Ends the thread after marking the shutdown completed, which releases
                        // WaitForShutDown.
                        return;
                    }
                    // Blocks for the next item only while connected. When disconnected, the loop
                    // returns at once to the reconnect branch, which sleeps instead. The
                    // PulseQueue calls in this class are made when Run must re-check its state.
                    if (IsConnected)
                        _queue.WaitForItem(-1);
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
                // Interrupts from a non-graceful Stop end the thread and are logged at info level.
                // Any other exception escaping the loop is logged as an error.
                if (NCacheLog.IsInfoEnabled) NCacheLog.Info("Bridge AsyncReplicator.RUN", "Async replicator stopped. " + ex);
            }
            catch (System.Threading.ThreadInterruptedException ex)
            {
                if (NCacheLog.IsInfoEnabled) NCacheLog.Info("Bridge AsyncReplicator.RUN", "Async replicator stopped. " + ex);
            }
            catch (Exception ex)
            {
                NCacheLog.Error("Bridge AsyncReplicator.RUN", "Async replicator stopped. " + ex);
            }
        }

        /// <summary>
        /// Sends the batch up to _retries times and shrinks it to the resendable failures after
        /// each round. The maps come in by reference because entries are removed from
        /// operationKeyMap here, which decides what RemoveBridgeOperationsFromCache reports
        /// afterwards.
        /// </summary>
        private void ReplicateOperationsToTarget(ref List<BridgeOperation> operationsToBeReplicated, ref Hashtable failedOperations, ref bool windupTask, ref Dictionary<object, BridgeOperation> inverseOperationKeyMap, ref Dictionary<string, int> operationRedoCountMap, ref Dictionary<BridgeOperation, object> operationKeyMap, ref Dictionary<BridgeOperation, ulong> keyVersionMap, ref Dictionary<BridgeOperation, string> operationUniqueCacheIDMap)
        {
            if (operationsToBeReplicated.Count > 0)
            {
                // Without a role latch, the batch is dropped from sending.
                if (BridgeReplicatorRoleLatch != null)
                {
                    try
                    {
                        // retry if we encounter some failed operations
                        for (int i = 0; i < _retries; i++)
                        {
                            // A null or empty result means the whole batch was accepted.
                            failedOperations = SendOperationToTargetCache(operationsToBeReplicated.ToArray());
                            #region -------------- HANDLE FAILED OPERATIONS: maybe retry ? ----------------

                            if (failedOperations == null || failedOperations.Count == 0)
                                break;

                            if (failedOperations != null && failedOperations.Count > 0)
                            {
                                // Every failed round rebuilds the batch from scratch, keeping only
                                // failures that are worth resending.
                                windupTask = true;
                                operationsToBeReplicated.Clear();
                                foreach (DictionaryEntry entry in failedOperations)
                                {
                                    if (entry.Key is BridgeOperation key && entry.Value is Exception exception && exception.Message != null)
                                    {
                                        // The failed entry is mapped back to the batch operation
                                        // through its queue key, so re-enqueueing uses the
                                        // original version and source id.
                                        BridgeOperation op = inverseOperationKeyMap[key.QueueCacheKey];
                                        // A missing-dependency failure is not resent in this
                                        // round. The operation goes back to the queue so a later
                                        // batch can carry it after its dependency. For example,
                                        // dequeued with redo 0 it is re-enqueued with 1, then 2,
                                        // and at 3 it is no longer re-enqueued.
                                        if (exception.Message.Contains("One of the dependency keys does not exist."))
                                        {
                                            operationRedoCountMap[(string)key.QueueCacheKey]++;
                                            int retry = operationRedoCountMap[(string)key.QueueCacheKey];
                                            if (retry < 3)
                                            {
                                                // Taking the operation out of operationKeyMap stops
                                                // it being reported for removal, since it is back in
                                                // the queue.
                                                operationKeyMap.Remove(op);
                                                EnqueueOperationForReplication(op.QueueCacheKey, op.Size, keyVersionMap[op], operationUniqueCacheIDMap[op], retry);
                                            }
                                        }
                                        else
                                        {
                                            // Any other failure is resent in the next round.
                                            // Failures that remain after the last round stay in
                                            // operationKeyMap and are reported for removal all the
                                            // same.
                                            operationsToBeReplicated.Add(op);
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                    catch (Exception exc)
                    {
                        if (NCacheLog.IsErrorEnabled) NCacheLog.Error("Bridge AsyncReplicator.RUN SendOperationToTargetCache ", exc.ToString());
                    }
                    finally
                    {
                        // The table is cleared here. Run only uses the reference again as the out
                        // target of the next send.
                        failedOperations?.Clear();
                    }
                }
            }
        }


        /// <summary>
        /// Fires the remove event for every operation left in the map with its stored version. This
        /// covers successes and final failures, but not operations re-enqueued for missing
        /// dependencies.
        /// </summary>
        private void RemoveBridgeOperationsFromCache(ref Dictionary<BridgeOperation, object> operationKeyMap, ref Dictionary<BridgeOperation, ulong> keyVersionMap, ref bool windupTask)
        {
            #region Removal Of Bridge Operations FromCache
            foreach (BridgeOperation bridgeOperation in operationKeyMap.Keys)
            {
                if (bridgeOperation != null)
                {
                    RemoveOperationFromCacheEvent(operationKeyMap[bridgeOperation], keyVersionMap[bridgeOperation]);
                }
            }
            // Unconditional, so any pass that reaches removal marks the replicator as ready for a
            // requested shutdown.
            windupTask = true;
            #endregion
        }

        /// <summary>
        /// Builds a multi-line dump of flags, connection state, shutdown phase, thread states and
        /// queue size for diagnostics.
        /// </summary>
        public string LogReplicatorStatus()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("_isThreadStopped : " + _isThreadStopped.ToString()).AppendLine();
            sb.Append("_targeCacheIsDead : " + _targeCacheIsDead.ToString()).AppendLine();
            sb.Append("_makeTargetCachePassive : " + _makeTargetCachePassive.ToString()).AppendLine();
            sb.Append("_newTranferableKeysReceived : " + _newTranferableKeysReceived.ToString()).AppendLine();
            sb.Append("_debugWanDelay : " + _debugWanDelay.ToString()).AppendLine();
            sb.Append("IsCacheInitialized : " + IsConnected.ToString()).AppendLine();
            sb.Append("Bridge Replicator Id : " + _id.ToString()).AppendLine();
            if (IsConnected) { sb.Append("_targetCache : " + _targetCache.UniqueID).AppendLine(); }
            sb.Append("_targetCacheId : " + _targetCacheFullName).AppendLine();
            if (_serverList != null) { sb.Append("_serverList Count  : " + _serverList.Length.ToString()).AppendLine(); }
            if (_transferableKeys != null) { sb.Append("_transferableKeys : " + _transferableKeys.Count.ToString()).AppendLine(); }

            String _statusLatchStatus = String.Empty;
            if (_statusLatch != null)
            {
                _statusLatchStatus = _statusLatch.IsAnyBitsSet(STATUS_ON) ? "CONNECTED ;" : "DISCONNECTED ;";
            }
            sb.Append("_statusLatch : " + _statusLatchStatus).AppendLine();

            String _shutdownStatusLatchStatus = String.Empty;
            if (_shutdownStatusLatch != null)
            {
                // The checks run in order, so a later match replaces an earlier one: REQUESTED
                // outranks COMPLETED, which outranks NONE.
                if (_shutdownStatusLatch.IsAnyBitsSet(SHUTDOWN_NONE))
                {
                    _shutdownStatusLatchStatus = "NONE ; ";
                }
                if (_shutdownStatusLatch.IsAnyBitsSet(SHUTDOWN_COMPLETED))
                {
                    _shutdownStatusLatchStatus = "SHUTDOWN_COMPLETED ; ";
                }
                if (_shutdownStatusLatch.IsAnyBitsSet(SHUTDOWN_REQUESTED))
                {
                    _shutdownStatusLatchStatus = "SHUTDOWN_INPROGRESS ;  ";
                }
            }
            sb.Append("_shutdownStatusLatch : " + _shutdownStatusLatchStatus).AppendLine();

            // Prints ToString, which carries the stats and the ACTIVE or PASSIVE role.
            sb.Append("_bridgeReplicatorRoleLatch : " + this.ToString()).AppendLine();

            if (_replicatorThread != null)
            {
                sb.Append("Replicator Thread Status : " + _replicatorThread.ThreadState.ToString()).AppendLine();
            }

            if (_heartBeatThread != null)
            {
                sb.Append("HeartBeat Thread Status : " + _heartBeatThread.ThreadState.ToString()).AppendLine();
            }

            if (_queue != null)
            {
                sb.AppendLine();
                sb.Append("---------------- Simple Queue Status ---------------- ").AppendLine();
                sb.Append("Queue.Count [ " + _queue.Count.ToString()).Append(" ] ");
            }

            sb.Append("TIMES REMOVE GOT CALLED BY REPLICATOR: " + _timeRemoveGotCalled.ToString());

            return sb.ToString();
        }

        private int _timeRemoveGotCalled = 0;

        ReplicatorStats _stats = new ReplicatorStats();

        /// <summary>
        /// Returns 0 when counters are disabled.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            if (_perfStatsColl != null)
            {
                return _perfStatsColl.GetCounterValue(counterName);
            }
            return 0;
        }

        public void ClearTargetCache(bool isUserOperation)
        {
            // A user request always clears. Otherwise the target configuration must allow
            // clearing. Errors, including an unconnected target, are only logged.
            bool clearOperation = isUserOperation || _targetCacheConfig.ClearTargetEnabled;
            try
            {
                if (_targetCache != null && clearOperation)
                {
                    _targetCache.Clear();
                }
            }
            catch (Exception e)
            {
                NCacheLog.Error("BridgeReplicator.ClearTargeCache", e.ToString());
            }
        }

        /// <summary>
        /// Creates the target cache once, then only re-initializes it when it is not initialized.
        /// It switches the latch to ON when the cache is running and returns the resulting
        /// connection state.
        /// </summary>
        private bool InitializeCache()
        {
            try
            {
                if (_targetCache == null)
                {
                    // If the factory returns null, the IsRunning call below throws, and the catch
                    // logs it as a failed connection.
                    _targetCache = BridgeCacheFactory.Create(_targetCacheConfig.ActualCacheName, _targetCacheConfig.Environment, _targetCacheConfig.Servers, CACHE_PORT);

                    if (_targetCache != null)
                    {
                        // The stop handler is attached before initializing so a stop during
                        // initialization is not missed.
                        _targetCache.TargetCacheStoppedEvent += OnTargetCacheStopped;

                        _targetCache.initialize();
                    }
                }
                else
                {
                    if (!_targetCache.IsInitialized)
                        _targetCache.initialize();
                }

                // The latch only moves to ON while the target reports running. Otherwise the state
                // stays as it was.
                if (_targetCache.IsRunning())
                {
                    if (_statusLatch.IsAnyBitsSet(STATUS_OFF))
                    {
                        NCacheLog?.CriticalInfo("BridgeReplicator.InitializeCache", "Connected with cache '" + _targetCacheFullName + "' successfully.");
                        _statusLatch.SetStatusBit(STATUS_ON, STATUS_OFF);
                        LogChangeInReplicatorStatus("BridgeReplicator.InitializeCache");
                    }
                }
            }
            catch (Exception ex)
            {
                NCacheLog?.Error("BridgeReplicator.InitializeCache", "Failed to connect to target cache '" + _targetCacheFullName + "'. Error: " + ex.Message);
                // A connection error moves ON to OFF and logs the change once.
                if (_statusLatch.IsAnyBitsSet(STATUS_ON))
                {
                    _statusLatch.SetStatusBit(STATUS_OFF, STATUS_ON);
                    LogChangeInReplicatorStatus("BridgeReplicator.InitializeCache");
                }
            }

            // Runs on every successful call, even if already connected. It lies outside the try,
            // so its exceptions reach the caller.
            if (IsConnected)
            {
                ResumeReplicatorActivity();
            }

            return _statusLatch.IsAnyBitsSet(STATUS_ON);
        }


        /// <summary>
        ///  start replicator thread
        /// </summary>
        internal void Start()
        {
            // Calling Start while the thread is already running does nothing, because the flag is
            // false by then.
            if (_isThreadStopped)
            {
                _isThreadStopped = false;
                _replicatorThread = new Thread(new ThreadStart(Run));
                _replicatorThread.IsBackground = true;
                // Background thread, so it does not keep the process alive. Highest priority lets
                // replication compete with enqueueing threads.
                _replicatorThread.Priority = ThreadPriority.Highest;
                _replicatorThread.Name = "AsyncItemReplicationThread" + _id.ToString();
                _replicatorThread.Start();
            }
        }

        internal void StartHeartBeat()
        {
            // Started from EnqueueOperationForReplication when the queue is full while
            // disconnected. The flag prevents a second thread.
            if (_isThreadHeartBeatStopped)
            {
                _isThreadHeartBeatStopped = false;
                _heartBeatThread = new Thread(new ThreadStart(this.RunHeartBeat));
                _heartBeatThread.IsBackground = true;
                _heartBeatThread.Name = "HeartBeatThread" + _id.ToString();
                _heartBeatThread.Start();

            }
        }

        /// <summary>
        /// Pings the target without sleeping between successful beats. The first successful beat
        /// after a disconnect restores the connection and ends the loop. There is no pause while
        /// _targetCache is null.
        /// </summary>
        internal void RunHeartBeat()
        {
            try
            {
                while (!_isThreadHeartBeatStopped)
                {
                    if (_targetCache != null)
                    {
                        try
                        {
                            _targetCache.HeartBeat();
                            // Reconnection: set ON, log it, stop this loop, run the reconnect
                            // actions, and wake Run, which may be waiting on the queue.
                            if (_statusLatch.IsAnyBitsSet(STATUS_OFF))
                            {
                                _statusLatch.SetStatusBit(STATUS_ON, STATUS_OFF);
                                LogChangeInReplicatorStatus("BridgeReplicator.RunHeartBeat");
                                this._isThreadHeartBeatStopped = true;
                                ResumeReplicatorActivity();
                                _queue.PulseQueue();
                            }
                        }
                        catch (ConnectionException)
                        {
                            if (_statusLatch.IsAnyBitsSet(STATUS_ON))
                            {
                                _statusLatch.SetStatusBit(STATUS_OFF, STATUS_ON);
                                LogChangeInReplicatorStatus("BridgeReplicator.RunHeartBeat");
                            }

                            Thread.Sleep(_connectionRetryInterval);
                        }
                        catch (OperationFailedException e)
                        {
                            // Only the no-server failure counts as a disconnect and waits before
                            // the next beat. Other operation failures retry at once.
                            if (e.Message.Contains("No server is available to process the request"))
                            {
                                if (_statusLatch.IsAnyBitsSet(STATUS_ON))
                                {
                                    _statusLatch.SetStatusBit(STATUS_OFF, STATUS_ON);
                                    LogChangeInReplicatorStatus("BridgeReplicator.RunHeartBeat");
                                }

                                Thread.Sleep(_connectionRetryInterval);
                            }

                            // This target can never accept bridge traffic, so the send retry loop
                            // will stop early.
                            if (e.Message.Contains("Cache is not a bridge target cache."))
                            {
                                _targeCacheIsDead = true;
                            }
                        }
                        catch (Exception)
                        {
                            // Any other failure only waits before the next beat, without changing
                            // the connection state.
                            Thread.Sleep(_connectionRetryInterval);
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (ThreadInterruptedException)
            {

            }
        }
        /// <summary>Stops the thread's execution</summary>
        internal void Stop(bool gracefulStop)
        {
            // Set first so Run and the send retry loop stop at their next check.
            _isThreadStopped = true;
            if (_replicatorThread != null && _replicatorThread.IsAlive)
            {
                // The queue is disposed before joining or interrupting the replicator thread.
                _queue.Dispose();

                if (gracefulStop)
                {
                    // A graceful stop waits for Run to return. Run ends at its next top-of-loop
                    // check, a shutdown completion or an exception.
                    _replicatorThread.Join();
                }
                else
                {
                    try
                    {
                        if (_replicatorThread.IsAlive)
                        {
                            NCacheLog.Flush();
                            // The log is flushed before the interrupt. The interrupt only lands
                            // when the thread blocks, and Run catches it and logs it at info
                            // level.
                            _replicatorThread.Interrupt();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (_heartBeatThread != null && _heartBeatThread.IsAlive)
            {
                if (gracefulStop)
                {
                    // Graceful: the flag ends the heartbeat loop, then the thread is joined. The
                    // non-graceful path relies on the interrupt alone.
                    this._isThreadHeartBeatStopped = true;
                    _heartBeatThread.Join();
                }
                else
                {
                    try
                    {
                        if (_heartBeatThread.IsAlive)
                        {
                            _heartBeatThread.Interrupt();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            try
            {
                // Exceptions from disposing counters are swallowed so the target cache is still
                // disposed.
                _perfStatsColl.Dispose();
            }
            catch (Exception)
            {
            }

            if (_targetCache != null)
            {
                try
                {
                    _targetCache.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// Sends data operations to the target cache. If sending fails it is retried a limited number of times.
        /// Operations that failed are returned along with their exceptions.
        /// </summary>
        /// <param name="operations">Operations being sent</param>
        private Hashtable SendOperationToTargetCache(BridgeOperation[] operations)
        {
            Hashtable failedOperations = null;
            // Returns null without trying when there is no target cache or no operations, which
            // the caller reads as nothing failed.
            if (_targetCache != null && operations != null && operations.Length > 0)
            {
                // At most three failed attempts. The loop also ends on success, when the target is
                // marked dead, or when the thread is stopped.
                int retryCount = 3;
                bool successfull = false;
                bool failed = false;

                do
                {
                    try
                    {
                        if (_targetCache != null)
                        {
                            _perfStatsColl?.MsecPerBridgeOpBeginSample();
                            // After this call the returned table holds only the target's
                            // per-operation failures, or null when all were applied.
                            failedOperations = _targetCache.Replicate(operations, _targetCacheConfig.EnableCompression);
                            _perfStatsColl?.IncrementOpeationsSentPerSecStats(operations.Length);
                            _perfStatsColl?.MsecPerBridgeOpEndSample(1);
                            _perfStatsColl?.IncrementTotalOperationsSent(operations.Length);
                            successfull = true;
                        }
                        else
                        {
                            // The target cache vanished between attempts, which counts as one
                            // failed attempt.
                            retryCount--;
                            if (retryCount == 0)
                            {
                                failed = true;
                                break;
                            }
                        }
                    }
                    catch (ConnectionException connExc)
                    {
                        // A connection error moves the latch to OFF, so the next Run pass takes
                        // the reconnect branch, then waits before retrying.
                        if (_statusLatch.IsAnyBitsSet(STATUS_ON))
                        {
                            _statusLatch.SetStatusBit(STATUS_OFF, STATUS_ON);
                            LogChangeInReplicatorStatus("BridgeReplicator.SendOperationToCache");
                        }

                        NCacheLog.Error("BridgeReplicator.SendOperationToCache", "Failed to connect to target cache '" + _targetCacheFullName + "'. Error: " + connExc.Message);
                        Thread.Sleep(_connectionRetryInterval);

                        retryCount--;
                        if (retryCount == 0)
                        {
                            failed = true;
                            break;
                        }
                    }

                    catch (OperationFailedException exc)
                    {
                        // A no-server failure is treated like a lost connection. Other operation
                        // failures are logged in full and retried without waiting.
                        if (exc.Message.Contains("No server is available to process the request"))
                        {
                            if (_statusLatch.IsAnyBitsSet(STATUS_ON))
                            {
                                _statusLatch.SetStatusBit(STATUS_OFF, STATUS_ON);
                                LogChangeInReplicatorStatus("BridgeReplicator.SendOperationToCache");
                            }

                            NCacheLog.Error("BridgeReplicator.SendOperationToCache", "Failed to connect to target cache '" + _targetCacheFullName + "' . Error: " + exc.Message);
                            Thread.Sleep(_connectionRetryInterval);
                        }
                        else
                        {
                            NCacheLog.Error("BridgeReplicator.SendOperationToCache", "Failed to connect to target cache '" + _targetCacheFullName + "' . Error: " + exc.ToString());
                        }

                        retryCount--;
                        if (retryCount == 0)
                        {
                            // Checked only on the last attempt. A non-bridge target then stops the
                            // outer loops too.
                            if (exc.Message.Contains("Cache is not a bridge target cache."))
                            {
                                _targeCacheIsDead = true;
                            }
                            failed = true;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // Any other exception is logged as a disposed target and retried without
                        // waiting.
                        NCacheLog.Error("BridgeReplicator.SendOpToCache", " Failed, target cache '" + _targetCacheFullName + "' is disposed.");
                        --retryCount;
                        if (retryCount == 0)
                        {
                            failed = true;
                            break;
                        }
                    }
                } while (!successfull && !_targeCacheIsDead && !_isThreadStopped);

                if (failed || !successfull)
                {
                    if (failedOperations == null)
                        failedOperations = new Hashtable();

                    for (int i = 0; i < operations.Length; i++)
                    {
                        // Every operation in the batch gets the same generic failure. Its message
                        // lacks the missing-dependency text, so the caller resends all of them
                        // instead of re-enqueueing.
                        failedOperations[operations[i]] = new Exception("Operation Failed on Target Cache.");
                    }
                }
            }
            // After a success, this is whatever the target returned.
            return failedOperations;
        }

        /// <summary>
        /// Raised by the target cache when it stops. It marks the replicator disconnected and wakes
        /// Run so it moves to the reconnect branch.
        /// </summary>
        private void OnTargetCacheStopped()
        {
            if (_targetCache != null && _statusLatch.IsAnyBitsSet(STATUS_ON))
            {
                _statusLatch.SetStatusBit(STATUS_OFF, STATUS_ON);
                LogChangeInReplicatorStatus("BridgeReplicator.OnTargetCacheStopped");
            }
            _queue.PulseQueue();
        }

        /// <summary>
        /// Requests a graceful shutdown: retries stop waiting, the shutdown bit is set, and Run is
        /// woken so it can drain and complete.
        /// </summary>
        public void WindUpTask()
        {
            if (!_isThreadStopped)
            {
                NCacheLog.CriticalInfo("BridgeReplicator", "WindUp Task Started.");
                if (_queue != null)
                    NCacheLog.CriticalInfo("BridgeReplicator", "Async Item Replicator Queue Count: " + _queue.Count);

                this._connectionRetryInterval = 0;
                _shutdownStatusLatch.SetStatusBit(SHUTDOWN_REQUESTED, SHUTDOWN_NONE);
                // Wakes Run if it is waiting on an empty queue, so it reaches the shutdown check.
                _queue.PulseQueue();

                NCacheLog.CriticalInfo("BridgeReplicator", "WindUp Task Ended.");
            }
        }

        /// <summary>
        /// Waits up to interval seconds for Run to mark the shutdown completed. For example, 30
        /// waits at most 30,000 ms. It logs completion even on timeout.
        /// </summary>
        public void WaitForShutDown(long interval)
        {
            if (!_isThreadStopped)
            {
                NCacheLog.CriticalInfo("BridgeReplicator", "Waiting for shutdown task completion.");
                _shutdownStatusLatch.WaitForAny(SHUTDOWN_COMPLETED, interval * 1000);
                NCacheLog.CriticalInfo("BridgeReplicator", "Shutdown task completed.");
            }
        }

        /// <summary>
        /// Wakes one thread blocked in Monitor.Wait on _waitForCoordinator. A pulse with no waiter
        /// has no effect.
        /// </summary>
        public void PulseReplicatorOnCoordinatorConnected()
        {
            lock (this._waitForCoordinator)
            {
                Monitor.Pulse(this._waitForCoordinator);
            }
        }

        #region ---------- cach operations -------------

        /// <summary>
        /// The role is printed only when a role latch has been assigned.
        /// </summary>
        public override string ToString()
        {
            string state = "NO_REPLICATOR_STATUS";
            state += "\nStats[Input: " + _stats.Input + "][Output: " + _stats.Output + "]\n";
            if (_bridgeReplicatorRoleLatch != null)
                state += _bridgeReplicatorRoleLatch.IsAnyBitsSet(ROLE_ACTIVE) ? "ACTIVE " : "PASSIVE";

            return "bridge_replicator: [" + _targetCacheFullName + " " + state + "]";
        }
        #endregion

        public event ConnectedToRemoteCache OnConnectedToRemoteCache
        {
            add { _remoteCacheConnectEvent += value; }
            remove { _remoteCacheConnectEvent -= value; }
        }

        /// <summary>
        /// enqueue the operation for replication
        /// </summary>
        /// <param name="key">queue key of the operation</param>
        /// <param name="operationSize">size of the operation</param>
        /// <param name="itemVersion">version of the item in the source cache</param>
        /// <param name="srcCacheUniqueID">unique id of the source cache</param>
        /// <param name="redoCount">number of times the operation has been re-enqueued</param>
        public void EnqueueOperationForReplication(object key, int operationSize, ulong itemVersion, string srcCacheUniqueID, int redoCount = 0)
        {
            // Only an added operation counts as received. The queue-full result drops the
            // operation. Any other result is ignored here.
            EnqueuResult opRes = _queue.Enqueue(key, operationSize, itemVersion, srcCacheUniqueID, redoCount);
            switch (opRes)
            {
                case EnqueuResult.OperationAdded:

                    if (_perfStatsColl != null)
                        _perfStatsColl.IncrementTotalOperationsRecieved();

                    _stats.IncrementInput();
                    break;

                case EnqueuResult.MaxQueueSizeReached:

                    // The operation is dropped: its key is reported through the remove event
                    // without being replicated.
                    RemoveOperationFromCacheEvent(key, itemVersion);

                    // Logs the overflow at most once per _reportInterval minutes. The first
                    // overflow always logs because _lastReportedTime starts at DateTime.MinValue.
                    if (_lastReportedTime.AddMinutes(_reportInterval) < DateTime.UtcNow)
                    {
                        _lastReportedTime = DateTime.UtcNow;
                        string statusLatch = _statusLatch.IsAnyBitsSet(STATUS_OFF) ? "Bridge is not connected with cache " + _targetCacheConfig.CacheID : "Replication rate is slower than operation receiving rate for cache '" + _targetCacheConfig.CacheID + "'.";
                        NCacheLog.CriticalInfo("BridgeReplicator.Enqueue", "Failed to enqueue bridge operation for replication, maximum queue size reached. " + statusLatch);
                    }

                    // A full queue while disconnected starts the heartbeat, if enabled, so the
                    // connection is detected once the target comes back.
                    if (_targetCacheConfig.HeartBeatEnabled && _statusLatch.IsAnyBitsSet(STATUS_OFF))
                    {
                        this.StartHeartBeat();
                    }

                    break;

            }
        }

        /// <summary>
        /// Default attempt count. The constructor always replaces it with the parsed setting,
        /// clamped to at least 1.
        /// </summary>
        private readonly int _retries = 3;
        /// <summary>
        /// In minutes.
        /// </summary>
        private int _reportInterval = 1;
        private DateTime _lastReportedTime = DateTime.MinValue;

        public string TargetCacheNameWithAlias
        {
            get { return _targetCacheFullName; }
        }

        public string TargetCacheNameWithoutAlias
        {
            // Takes the text before the first '.', trimmed. "cacheA.x" gives "cacheA". A name
            // without '.' makes Substring throw.
            get { return _targetCacheFullName.Substring(0, _targetCacheFullName.IndexOf('.')).TrimEnd(); }
        }

        public event GetBridgeOperation OnGetBridgeOperation
        {
            add { _getBridgeOperationEvent += value; }
            remove { _getBridgeOperationEvent -= value; }
        }
        public event RemoveOperations OnRemoveOperations
        {
            add { _removeOperationsEvent += value; }
            remove { _removeOperationsEvent -= value; }
        }
        public event GetIsMakeTargetActivePassive OnGetIsMakeTargetActivePassive
        {
            add { _getIsMakeTargetActivePassive += value; }
            remove { _getIsMakeTargetActivePassive -= value; }
        }



        /// <summary>
        /// Empties the transfer list under the lock. If new keys had been received, Run's next
        /// dequeued operation sees the empty table and takes the replicator out of state transfer.
        /// </summary>
        public void EndofStateTransfer()
        {
            if (_transferableKeys != null)
            {
                lock (_syncObj)
                {
                    _transferableKeys.Clear();
                }
            }
        }

        /// <summary>
        /// Always asks the target to switch roles with true when a target exists. It returns true
        /// only when a transfer list exists and is empty.
        /// </summary>
        public bool MakeTargetCacheActive()
        {
            if (_targetCache != null)
            {
                _targetCache.MakeTargetCacheActivePassive(true);

                if (_transferableKeys != null && _transferableKeys.Count == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the transfer list with the given keys, skipping nulls and duplicates. A null
        /// array keeps the old list but still sets the received flag.
        /// </summary>
        public void SetTransferableKeys(ArrayList transferableKeysArray)
        {
            if (transferableKeysArray != null)
            {
                // A new table replaces the old one under _syncObj, which every reader and writer
                // of the table also locks.
                lock (_syncObj)
                {
                    _transferableKeys = new Hashtable();
                    for (int i = 0; i < transferableKeysArray.Count; ++i)
                    {
                        if (transferableKeysArray[i] != null)
                        {
                            if (!_transferableKeys.ContainsKey(transferableKeysArray[i]))
                            {
                                _transferableKeys.Add(transferableKeysArray[i], "");
                            }
                        }
                    }
                }
            }

            // Lets Run fire the state-transfer removal once the list runs empty.
            this._newTranferableKeysReceived = true;
            // An empty list means nothing is left to transfer, so the removal fires right away.
            if (_transferableKeys != null && _transferableKeys.Count == 0)
            {
                RemoveReplicatorFromStateTransfer();
            }
        }
        /// <summary>
        /// Notifies the subscriber with this replicator's id. It does nothing when no handler is
        /// attached.
        /// </summary>
        private void RemoveReplicatorFromStateTransfer()
        {
            if (_removeReplicatorFromStateTransfer != null)
            {
                _removeReplicatorFromStateTransfer(_id);
            }
        }

        /// <summary>
        /// Runs after each successful connection. It announces the connection with this
        /// replicator's id and then sets the target's active or passive mode.
        /// </summary>
        public void ResumeReplicatorActivity()
        {

            if (_remoteCacheConnectEvent != null)
            {
                _remoteCacheConnectEvent(_id);
            }
            // The handler is called without a null check. With several handlers, only the last
            // one's return value counts.
            if (_getIsMakeTargetActivePassive())
            {
                _targetCache.MakeTargetCacheActivePassive(true);
            }
            else
            {
                // Even when the handler returns false, these two topologies still send true to the
                // target.
                if (_bridgeTopology == "hub-spoke" || _bridgeTopology == "active-passive")
                {
                    _targetCache.MakeTargetCacheActivePassive(true);
                }
            }

        }


        /// <summary>
        /// Returns the in-memory logger for the given name, creating and initializing it on first
        /// use. The lock keeps concurrent callers from creating two loggers for one name.
        /// </summary>
        public InMemoryLogger GetLogger(String srcCache)
        {
            InMemoryLogger logger = null;

            lock (_inMemoryLoggers)
            {
                if (_inMemoryLoggers.ContainsKey(srcCache))
                {
                    logger = _inMemoryLoggers[srcCache];
                }
                else
                {
                    logger = new InMemoryLogger();
                    logger.Initialize(srcCache, "TO Target", NCacheLog);
                    _inMemoryLoggers.Add(srcCache, logger);
                }
            }

            return logger;
        }
        private event RemoveReplicatorFromStateTransfer _removeReplicatorFromStateTransfer;
        public event RemoveReplicatorFromStateTransfer OnRemoveReplicatorFromStateTransfer
        {
            add { _removeReplicatorFromStateTransfer += value; }
            remove { _removeReplicatorFromStateTransfer -= value; }
        }

        /// <summary>
        /// Logs the connection state as it is after a switch. Callers invoke it only after actually
        /// changing the latch.
        /// </summary>
        private void LogChangeInReplicatorStatus(string module)
        {
            if (NCacheLog != null)
            {
                if (_statusLatch.IsAnyBitsSet(STATUS_ON))
                {
                    NCacheLog.CriticalInfo(module, "Bridge established connection with cache \"" + _targetCacheConfig.CacheID + "\".");
                }
                else if (_statusLatch.IsAnyBitsSet(STATUS_OFF))
                {
                    NCacheLog.CriticalInfo(module, "Bridge lost connectivity with cache \"" + _targetCacheConfig.CacheID + "\".");
                }
            }
        }


        #region---------------------EVENTS----------------------

        /// <summary>
        /// Port passed to the factory when creating the target cache.
        /// </summary>
        private const int CACHE_PORT = 9800;
        private event ConnectedToRemoteCache _remoteCacheConnectEvent;
        private event GetBridgeOperation _getBridgeOperationEvent;
        private event RemoveOperations _removeOperationsEvent;
        private event GetBridgeCoordinatorCache _getBridgeCoordinatorCacheEvent;
        private event GetIsMakeTargetActivePassive _getIsMakeTargetActivePassive;


        /// <summary>
        /// Counts every removal that reaches a handler, for the status dump. Without a handler the
        /// removal is neither counted nor performed.
        /// </summary>
        private void RemoveOperationFromCacheEvent(object cacheKey, ulong itemVersion)
        {
            if (_removeOperationsEvent != null)
            {
                _timeRemoveGotCalled++;
                _removeOperationsEvent(cacheKey, _id, itemVersion);
            }
        }

        #endregion

        #region// Tracking Perfmon Counters Code //

        /// <summary>
        /// Null when counters are disabled in the constructor.
        /// </summary>
        private StatsCounter _perfStatsColl;

        #endregion

        /// <summary>
        /// The parameterless overload stops gracefully, joining both threads.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Stops the threads and releases the target cache. Clearing the thread reference keeps the
        /// old thread from showing in the status dump.
        /// </summary>
        public void Dispose(bool gracefull)
        {
            Stop(gracefull);
            _replicatorThread = null;
        }
        public string TargetCacheUniqueID => _targetCache?.UniqueID;

        private string _bridgeConfigId;
        private string _bridgeId;
        private string _sessionId;
        /// <summary>
        /// Publishes this replicator's identity so the metrics server can link the session's
        /// counters to the bridged cache.
        /// </summary>
        public void PublishMetadata(IMetricsTransporter transporter)
        {
            BridgeCacheMetaData bridgeCacheMeta = new BridgeCacheMetaData()
            {
                CacheId = _targetCacheConfig.CacheID,
                BridgeConfigId = _bridgeConfigId,
                BridgeId = _bridgeId,
                SessionId = _sessionId
            };

            // The metadata key combines the session id with a fixed suffix. A null session id
            // still yields a key that starts with ':'.
            transporter.PublishMetadata($"{_sessionId}:BridgedCache", Alachisoft.NCache.Common.Monitoring.Version.GetVersion(), bridgeCacheMeta);

        }
    }
}
