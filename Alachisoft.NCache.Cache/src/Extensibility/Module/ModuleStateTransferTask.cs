/*
 * Pulls the data of a caching module's buckets from the nodes that own them onto the local node,
 * on one background worker thread. DoStateTransfer gives each new bucket map an increasing update
 * id and hands it to the thread pool. There, only the newest id rebuilds _filledBuckets, a list of
 * BucketsPack entries that group the bucket ids still to fetch by owner, and the worker is started
 * when it is not running. The worker (Process) repeatedly takes one bucket from the pack at its
 * current index, locks it through the cache, pulls it chunk by chunk with throttling in
 * TransferBuckets, acknowledges it and releases it; a finished bucket leaves its pack. When no
 * pack is left at the index, the worker signals every node it pulled from and raises the completed
 * event, while _stateTxfrMutex guards _filledBuckets and the running flag throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Extensibility.Module
{

    internal class ModuleStateTransferTask
    {
        /// <summary>
        /// Pending work: BucketsPack entries, one per owner address, each holding the ids of
        /// buckets this node must still pull from that owner. A pack is looked up with a probe pack
        /// that carries only the owner, and it is removed once its id list becomes empty; Stop
        /// clears the whole list.
        /// </summary>
        protected ArrayList _filledBuckets = new ArrayList();
        private object _updateIdMutex = new object();
        /// <summary>
        /// Guards _filledBuckets, the running flag and the start decision. Monitor locks are
        /// reentrant, so code already holding it (Start called from StartStateTransferTask,
        /// GetOwnerOfBucket called from GetChangedOwner) can take it again.
        /// </summary>
        protected object _stateTxfrMutex = new object();
        private Address _localAddress;

        /// <summary>
        /// Attempt budget per bucket, used both for request timeouts in SafeTransferBucket and for
        /// repeated suspicion of the same owner in TransferBuckets.
        /// </summary>
        protected int _bktTxfrRetryCount = 3;
        protected bool _isRunning = false;
        private int updateCount = 0;
        private string _moduleName;

        protected Thread _worker;
        private ThrottlingManager _throttlingManager;

        private bool _enableGc;
        /// <summary>
        /// Bytes pulled since the last forced collection; reset to zero each time TransferBuckets
        /// forces a GC.
        /// </summary>
        private long _dataTransferred = 0;

        protected CacheContext _cacheContext;

        /// <summary>
        /// Bucket transfer log text: cleared and opened at the start of Process, appended by
        /// SafeTransferBucket on every request attempt, then closed and logged in Process's finally
        /// block.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Owners this node has pulled from; each gets an end-of-transfer signal when Process ends.
        /// It is not cleared in this class, so owners from earlier runs are signalled again.
        /// </summary>
        protected ArrayList _correspondingNodes = new ArrayList();

        /// <summary>
        /// Passed unchanged as the transfer type of every TransferModuleBucket request.
        /// </summary>
        protected byte _trasferType = 1;

        /// <summary>
        /// Throttle rate in bytes per second: 5 MB (5242880) unless the service configuration gives
        /// a positive value.
        /// </summary>
        protected long stateTxfrDataSizePerSecond = 5L * MB;
        bool _mapChanged;


        private TimeSpan _interval = new TimeSpan(0, 0, 1);
        private string _cacheserver = "NCache";

        private static long MB = (long)1024 * 1024;
        /// <summary>
        /// Default of 2 GB (1024 * 1048576 * 2 = 2147483648 bytes); the constructor always replaces
        /// it with the configured GCThreshold in MB.
        /// </summary>
        private long _gcThreshhold = 1024 * MB * 2;

        /// <summary>
        /// The getter reads without locking; the setter takes _stateTxfrMutex so a write cannot
        /// interleave with a check-and-start done under that lock.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
            set
            {
                lock (_stateTxfrMutex)
                {
                    _isRunning = value;
                }
            }
        }

        internal delegate void TimeoutPassed();

        protected virtual string Name { get { return "ModuleStateTransferTask"; } }
        protected virtual bool IsSyncReplica { get { return false; } }

        /// <summary>
        /// Reads the configuration once. A positive MB/s rate such as 2.5 becomes 2.5 * 1048576 =
        /// 2621440 bytes per second, explicit GC stays off unless enabled, and the GC threshold is
        /// taken in MB (512 gives 536870912 bytes). ClusterInfo and CachingModule are dereferenced
        /// here, so the context must already have them.
        /// </summary>
        public ModuleStateTransferTask(CacheContext cacheContext)
        {
            _cacheContext = cacheContext;
            this._localAddress = _cacheContext.ClusterInfo.LocalAddress;

            // get the state transfer speed in MB/Sec
            if (ServiceConfiguration.StateTransferDataSizePerSecond > 0)
            {
                stateTxfrDataSizePerSecond = (long)(ServiceConfiguration.StateTransferDataSizePerSecond * MB);
            }

            if (ServiceConfiguration.EnableGCDuringStateTransfer)
            {
                _enableGc = ServiceConfiguration.EnableGCDuringStateTransfer;
            }

            _gcThreshhold = ServiceConfiguration.GCThreshold * MB;

            if (_cacheContext != null && _cacheContext.NCacheLog.IsDebugEnabled)
            {
                _cacheContext.NCacheLog.Debug(Name, " explicit-gc-enabled =" + _enableGc.ToString() + " threshold = " + _gcThreshhold.ToString());
            }

            _moduleName = _cacheContext.CachingModule.Name;
        }

        /// <summary>
        /// Each call takes a fresh update id under _updateIdMutex. A queued work item whose id has
        /// been overtaken by a later call by the time it runs is dropped in UpdateStateTransfer:
        /// with ids 4 and 5 queued together, the item for 4 sees updateCount 5 and returns false.
        /// </summary>
        public void DoStateTransfer(ArrayList buckets)
        {
            int updateId;
            lock (this._updateIdMutex)
            {
                updateId = ++this.updateCount;
            }

            ThreadPool.QueueUserWorkItem(this.StartStateTransferTask, new object[] { buckets, updateId });
        }

        /// <summary>
        /// Runs on a thread-pool thread. The worker is started only when the update was applied and
        /// the cache is not disposed; a worker that is already running reads the rebuilt
        /// _filledBuckets on its next GetBucketsForTxfr call. Errors are logged rather than allowed
        /// to escape the thread-pool callback.
        /// </summary>
        private void StartStateTransferTask(object state)
        {
            try
            {
                object[] arr = state as object[];
                ArrayList buckets = arr[0] as ArrayList;
                int updateId = (int)arr[1];

                if (UpdateStateTransfer(buckets, updateId))
                {
                    if (_cacheContext.CacheImpl.HasDisposed) return;

                    lock (_stateTxfrMutex)
                    {
                        if (!IsRunning)
                        {
                            Start();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _cacheContext.NCacheLog.Error(Name + ".UpdateAsync", e.ToString());
            }
        }

        /// <summary>
        /// A new ThrottlingManager is made on every start with the configured rate. IsRunning is
        /// set before the thread starts, so a later StartStateTransferTask, which checks it under
        /// the same lock, does not start a second worker.
        /// </summary>
        public void Start()
        {
            ToString();
            _throttlingManager = new ThrottlingManager(stateTxfrDataSizePerSecond);
            _throttlingManager.Start();

            _worker = new Thread(new ThreadStart(Process));
            // A background thread does not keep the process alive.
            _worker.IsBackground = true;
            IsRunning = true;
            _worker.Start();
        }

        /// <summary>
        /// Interrupting makes a blocked wait on the worker throw ThreadInterruptedException;
        /// TransferBuckets runs its EndBucketsStateTxfr hook and rethrows it. Clearing
        /// _filledBuckets means any later GetBucketsForTxfr returns the end marker.
        /// </summary>
        public void Stop()
        {
            if (_worker != null)
            {
                _cacheContext.NCacheLog.Flush();
                _worker.Interrupt();
                _worker = null;
            }

            _filledBuckets.Clear();
        }


        /// <summary>
        /// Returns at most one bucket: the first id of the pack at index, with that pack's owner.
        /// When index is at or past the pack count, the result is the end marker that stops
        /// Process. With two packs, index 0 or 1 yields a bucket and index 2 ends the run. A pack
        /// with no ids yields a null bucket list but not the end marker.
        /// </summary>
        public virtual BucketTxfrInfo GetBucketsForTxfr(int index = 0)
        {
            ArrayList bucketList = null;
            Address bucketOwner = null;
            int bucketID;
            ArrayList buckets = null;

            lock (_stateTxfrMutex)
            {
                if (_filledBuckets != null && _filledBuckets.Count > 0 && (_filledBuckets.Count > index))
                {
                    lock (_filledBuckets.SyncRoot)
                    {
                        BucketsPack bPack = _filledBuckets[index] as BucketsPack;
                        bucketOwner = bPack.Owner;
                        buckets = bPack.BucketIds;

                        if (buckets != null && buckets.Count > 0)
                        {
                            bucketID = (int)buckets[0];
                            bucketList = new ArrayList(1);
                            bucketList.Add(bucketID);
                        }
                    }
                    return new BucketTxfrInfo(bucketList, false, bucketOwner);
                }
                else
                {
                    return new BucketTxfrInfo(true);
                }
            }
        }

        /// <summary>
        /// Locks the bucket through AcquireLockOnBuckets. The ids reported under AlreadyMarked are
        /// announced, pulled by TransferBuckets and released only when that returns true. Any
        /// exception, including a timeout that SafeTransferBucket gives up on, ends here with a log
        /// entry; since the bucket then stays in its pack, Process picks the same bucket again on
        /// its next pass.
        /// </summary>
        protected virtual void TransferData(ArrayList bucketIds, Address owner)
        {
            try
            {
                ArrayList lockedBuckets = null;
                ArrayList failedBuckets = null;

                Hashtable lock_result = AcquireLockOnBuckets(bucketIds);

                if (lock_result != null)
                {
                    lockedBuckets = (ArrayList)lock_result[Caching.Topologies.Clustered.BucketLockResult.Acquired];

                    failedBuckets = (ArrayList)lock_result[Caching.Topologies.Clustered.BucketLockResult.AlreadyMarked];

                    if (failedBuckets != null && failedBuckets.Count > 0)
                    {
                        AnnounceStateTransfer(failedBuckets);

                        //it is possible that the addressess have changed. Transfer bucket returns false on this situation.. to continue release in that case.
                        if (TransferBuckets(failedBuckets, ref owner))
                        {
                            ReleaseBuckets(failedBuckets);
                        }
                    }
                }
                else
                {
                    if (_cacheContext.NCacheLog.IsErrorEnabled) _cacheContext.NCacheLog.Error(Name + ".TransferData", " Lock acquisition failure");
                }
            }
            catch (Exception e)
            {
                _cacheContext.NCacheLog.Error(Name + ".TransferData", $"Failed to transfer bucket {bucketIds[0]} due to {e.ToString()}");
            }
        }

        protected virtual void Process()
        {
            IsRunning = true;

            Exception result = null;

            // Index of the pack being served. It stays put while buckets complete, because
            // BucketsTransfered removes each finished id and drops emptied packs, shifting the
            // next pack into the same index. It moves up only to skip a pack whose owner is not an
            // active server, so the loop ends once the index passes the last pack.
            int filledBucketIndex = 0;
            BucketTxfrInfo bucketTransferInfo;
            ArrayList bucketIds = null;
            Address owner = null;


            try
            {
                // Before any bucket is pulled, the start is written to the event log and the cache
                // log, the started event is raised, and the cache is asked to transfer state for
                // this module's name and version.
                AppUtil.LogEvent(_cacheserver, $"\"{_cacheContext.CacheRuntimeContext.SerializationContext}({_cacheContext.ClusterInfo.LocalAddress})\" has started module state transfer.", System.Diagnostics.EventLogEntryType.Information, 3, 1043, true);

                _cacheContext.NCacheLog.CriticalInfo(Name + ".Process", "State Transfer has started.");
                _cacheContext.CacheImpl.RaiseModuleStateTransferStartedEvent();

                _cacheContext.CacheImpl.TransferModuleState(_cacheContext.CachingModule.Name, _cacheContext.CachingModule.Version);

                sb.Clear();
                sb.Append(Name + " Bucket transfer log: [ ");

                while (true)
                {
                    bucketTransferInfo = GetBucketsForTxfr(filledBucketIndex);

                    lock (_stateTxfrMutex)
                    {
                        // dont change this order,getTransferInfo might set flag that cancels state transfer
                        if (bucketTransferInfo.end)
                        {
                            IsRunning = false;
                            break;
                        }
                    }
                    bucketIds = bucketTransferInfo.bucketIds;
                    owner = bucketTransferInfo.owner;
                    // Owners that are no longer active servers are skipped by advancing the index;
                    // their pack is left in the list.
                    if (!_cacheContext.CacheImpl.Cluster.ActiveServers.Contains(owner))
                    {
                        _cacheContext.NCacheLog.Info(Name + ".Process", $"{_cacheContext.ClusterInfo.LocalAddress} node need to transfer {(int)bucketIds[0]} bucket from {owner}, but {owner} not available.");
                        filledBucketIndex++;
                        continue;
                    }

                    if (bucketIds != null)
                    {
                        if (bucketIds.Count > 0)
                        {
                            // Recorded before the transfer, so the owner receives the end signal
                            // in finally even if this transfer fails.
                            if (!_correspondingNodes.Contains(owner))
                                _correspondingNodes.Add(owner);

                            TransferData(bucketIds, owner);

                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the whole loop; it is kept as the result for the log, and the
                // finally block still runs the end-of-transfer steps.
                _cacheContext.NCacheLog.Error(Name + ".Process", e.ToString());
                result = e;
            }
            finally
            {
                try
                {
                    if (_cacheContext.NCacheLog.IsInfoEnabled)
                        _cacheContext.NCacheLog.Info(Name + ".Process", " Ending state transfer with result : " + result?.ToString());

                    // Finishing order: tell the cache this module's transfer has ended, signal
                    // each recorded owner, run the FinalizeStateTransfer hook, raise the completed
                    // event, then clear IsRunning.
                    _cacheContext.CacheImpl.EndModuleStateTransfer(_moduleName);

                    if (_cacheContext.NCacheLog.IsInfoEnabled)
                        _cacheContext.NCacheLog.Info(Name + ".Process", " Total Corresponding Nodes: " + _correspondingNodes.Count);

                    foreach (Address correspondingNode in _correspondingNodes)
                    {
                        if (_cacheContext.NCacheLog.IsInfoEnabled)
                            _cacheContext.NCacheLog.Info(Name + ".Process", " Corresponding Node: " + correspondingNode.ToString());

                        _cacheContext.CacheImpl.SignalEndOfModuleStateTxfr(correspondingNode, _moduleName);
                    }

                    if (_cacheContext.NCacheLog.IsInfoEnabled)
                        _cacheContext.NCacheLog.Info(Name + ".Process", " Finalizing state transfer");

                    FinalizeStateTransfer();

                    _cacheContext.CacheImpl.RaiseModuleStateTransferCompletedEvent();

                    // Needed here because the exception path leaves the loop without passing the
                    // end-marker branch that clears the flag.
                    IsRunning = false;

                    sb.Append(" ]");

                    _cacheContext.NCacheLog.CriticalInfo(Name + ".Process", sb.ToString());
                    if(_cacheContext.IsStartedAsMirror)
                        _cacheContext.NCacheLog.CriticalInfo(Name + ".Process", "Module Replica State transfer has completed");
                    else
                        _cacheContext.NCacheLog.CriticalInfo(Name + ".Process", "Module Main State transfer has completed");
                    _cacheContext.NCacheLog.CriticalInfo(Name + ".Process", $"Module State transfer has ended");
                    AppUtil.LogEvent(_cacheserver, $"\"{_cacheContext.CacheRuntimeContext.SerializationContext}({_cacheContext.ClusterInfo.LocalAddress})\" has ended module state transfer.", System.Diagnostics.EventLogEntryType.Information, 3, 1043, true);

                    // Only when info logging is on, the local permanent bucket count and the
                    // module's hash map are printed between marker lines while a lock on the
                    // logger object is held.
                    if (_cacheContext.NCacheLog.IsInfoEnabled)
                        lock (_cacheContext.NCacheLog)
                        {
                            _cacheContext.NCacheLog.Info(Name + ".Process ", "Local Buckets : " + _cacheContext.CachingModule.DistributionMgr.PermanentLocalBucketIds.Count);

                            _cacheContext.NCacheLog.Info(Name + ".Process", "~~~~~~~~~ Begin Printing DistributionInfo ~~~~~~~~~~~~");
                            _cacheContext.CachingModule.PrintHashMap(Name + ".Process");
                            _cacheContext.NCacheLog.Info(Name + ".Process", "~~~~~~~~~ End Printing DistributionInfo ~~~~~~~~~~~~");
                        }
                }
                catch (Exception e)
                {
                    // A failure in any finishing step is logged so it does not escape the worker
                    // thread; the steps after it are skipped.
                    _cacheContext.NCacheLog.Error(Name + ".Process", e.ToString());
                }
            }
        }

        /// <summary>
        /// Applies a new bucket map only if the cache is not disposed and updateId is still the
        /// latest. Under _stateTxfrMutex it first prunes _filledBuckets, then adds the buckets this
        /// node must pull. It returns true once past the id check even if the rebuild throws, since
        /// that exception is only logged, and PulseAll then wakes any thread waiting on the mutex.
        /// </summary>
        private bool UpdateStateTransfer(ArrayList myBuckets, int updateId)
        {
            if (_cacheContext.CacheImpl.HasDisposed)
            {
                return false;
            }

            lock (this._updateIdMutex)
            {
                if (updateId != this.updateCount)
                {
                    if (_cacheContext.NCacheLog.IsErrorEnabled) _cacheContext.NCacheLog.CriticalInfo(Name + "UpdateStateTxfr", " Do not need to update the task as update id does not match; provided id :" + updateId + " currentId :" + updateCount);
                    return false;
                }
            }

            lock (this._stateTxfrMutex)
            {
                try
                {
                    if (myBuckets != null)
                    {
                        if (_cacheContext.NCacheLog.IsInfoEnabled) _cacheContext.NCacheLog.Info(Name + ".UpdateStateTxfr", " my buckets " + myBuckets.Count);

                        // Cloned so the caller's list is not changed. Its entries are
                        // HashMapBucket objects, looked up below with a probe bucket carrying only
                        // the id.
                        ArrayList newbuckets = myBuckets.Clone() as ArrayList;

                        ArrayList obsoleteBktPackOwners = new ArrayList();

                        if (this._filledBuckets != null && this._filledBuckets.Count > 0)
                        {
                            IEnumerator run = this._filledBuckets.GetEnumerator();

                            // remove those buckets that are in filled or in-progress
                            lock (this._filledBuckets.SyncRoot)
                            {
                                while (run.MoveNext())
                                {
                                    BucketsPack pack = (BucketsPack)run.Current;
                                    // Iterates a clone of the ids so they can be removed from the
                                    // pack inside the loop. A pending id is dropped when the new
                                    // map no longer has it, or when its new permanent owner
                                    // differs from this pack's owner. Bucket 7 queued under owner
                                    // B, with permanent owner C in the new map, leaves B's pack
                                    // here and joins C's pack below if it still lands on this
                                    // node.
                                    foreach (int bucketId in (pack.BucketIds.Clone() as ArrayList))
                                    {
                                        HashMapBucket bucket = new HashMapBucket(null, bucketId);

                                        if (!newbuckets.Contains(bucket))
                                        {
                                            ((BucketsPack)run.Current).BucketIds.Remove(bucketId);
                                        }
                                        else
                                        {
                                            HashMapBucket newBkt = newbuckets[newbuckets.IndexOf(bucket)] as HashMapBucket;

                                            if (!pack.Owner.Equals(newBkt.PermanentAddress))
                                            {
                                                pack.BucketIds.Remove(bucketId);
                                            }
                                        }
                                    }
                                    // Owners of emptied packs are collected and removed after the
                                    // enumeration, because removing from _filledBuckets while
                                    // enumerating it would invalidate the enumerator.
                                    if (pack.BucketIds.Count == 0)
                                    {
                                        obsoleteBktPackOwners.Add(pack.Owner);
                                    }

                                }
                                foreach (Address presentOwner in obsoleteBktPackOwners)
                                {
                                    BucketsPack pack = new BucketsPack(null, presentOwner);
                                    this._filledBuckets.Remove(pack);
                                }
                                obsoleteBktPackOwners.Clear();
                            }
                        }

                        // now start combining the lists
                        IEnumerator newBucketEnumerator = newbuckets.GetEnumerator();

                        while (newBucketEnumerator.MoveNext())
                        {
                            HashMapBucket bucket = newBucketEnumerator.Current as HashMapBucket;

                            // A bucket is pulled only when this node is its temporary address but
                            // not its permanent one; the permanent address is the owner to pull
                            // from. With local node A, bucket 12 with temp A and perm B goes into
                            // B's pack, while a bucket with temp A and perm A needs nothing.
                            if ((_localAddress.Equals(bucket.TempAddress)) && !(_localAddress.Equals(bucket.PermanentAddress)))
                            {
                                BucketsPack pack = new BucketsPack(null, bucket.PermanentAddress);

                                // Reuses the owner's pack if present, else appends a new one. The
                                // id is added only once, so applying the same map twice changes
                                // nothing.
                                int indexOfPack = _filledBuckets.IndexOf(pack);

                                if ((indexOfPack) != -1)
                                {
                                    pack = _filledBuckets[indexOfPack] as BucketsPack;

                                }
                                else
                                {

                                    this._filledBuckets.Add(pack);
                                }

                                if (!pack.BucketIds.Contains(bucket.BucketId))
                                    pack.BucketIds.Add(bucket.BucketId);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _cacheContext.NCacheLog.Error(Name + ".UpdateStateTxfr", e.ToString());
                }
                finally
                {
                    if (_cacheContext.NCacheLog.IsInfoEnabled) _cacheContext.NCacheLog.Info(Name + ".UpdateStateTxfr", " Pulsing waiting thread");
                    Monitor.PulseAll(this._stateTxfrMutex);
                }
            }
            return true;
        }


        /// <summary>
        /// Pulls one bucket chunk by chunk until a reply completes it, handing each reply to the
        /// caching module by its DataType. A suspected owner triggers a lookup of the bucket's
        /// current owner in _filledBuckets: a different owner restarts at transfer id 1, while the
        /// same owner is retried until _bktTxfrRetryCount suspicions. owner is passed by ref, so
        /// the caller sees any change. Returns true when the bucket completes and false when the
        /// suspicion retries run out.
        /// </summary>
        private bool TransferBuckets(ArrayList buckets, ref Address owner)
        {
            bool success = false;
            bool transferCompleted;
            int expectedTxfrId = 1;
            bool firstTry = false;
            int _retryCount = _bktTxfrRetryCount;
            try
            {
                StateTxfrInfo txfrInfo;
                if (_cacheContext.NCacheLog.IsInfoEnabled)
                    _cacheContext.NCacheLog.Info(Name + ".TransferBuckets", " Starting transfer. Owner : " + owner + " , Bucket : " + (int)buckets[0]);

                long totalDataTransferred = 0, dataSize = 0;

                // Sent with each request; after a KEYLIST reply it is replaced by what
                // PerformStateTransferOperation returns, and a null result is replaced by a new
                // Chunck before the next request.
                Chunck chunck = new Chunck();

                while (true)
                {
                    // The size added here is the previous reply's, since dataSize is set later in
                    // the pass. With GC enabled and a 1 GB threshold, sizes build up to 1073741824
                    // bytes, and the next pass forces a full blocking collection and resets the
                    // count without adding the previous reply's size.
                    if (_enableGc && _dataTransferred >= _gcThreshhold)
                    {
                        _dataTransferred = 0;
                        DateTime start = DateTime.Now;
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                        TimeSpan elapsed = DateTime.Now - start;

                        if (_cacheContext.NCacheLog.IsErrorEnabled)
                            _cacheContext.NCacheLog.CriticalInfo(Name + ".TransferBucket", "explicit GC called. time taken(ms) :" + elapsed.TotalMilliseconds + " gcThreshold :" + _gcThreshhold);
                    }
                    else
                    {
                        _dataTransferred += dataSize;
                    }

                    firstTry = false;

                    // Starts each pass as false; completion is read from the reply.
                    transferCompleted = 0 > 1;
                    txfrInfo = null;
                    try
                    {
                        dataSize = 0;
                        if (chunck == null)
                        {
                            chunck = new Chunck();
                        }

                        txfrInfo = SafeTransferBucket(buckets, chunck, owner, expectedTxfrId);

                        if (txfrInfo != null)
                        {
                            dataSize = txfrInfo.DataSize;
                            totalDataTransferred += txfrInfo.DataSize;
                            // perf stats
                            _cacheContext.ModulePerfStatsColl.IncrementByStateTransferPerSec(txfrInfo.DataSize);
                        }
                    }
                    catch (SuspectedException)
                    {
                        firstTry = true;
                    }

                    if (firstTry)
                    {
                        _cacheContext.NCacheLog.Info(Name + ".TransferBuckets", owner?.ToString() + " is suspected, bucketid: $" + (int)buckets[0] + ", retry: " + _retryCount);

                        if (_cacheContext.NCacheLog.IsInfoEnabled)
                            _cacheContext.NCacheLog.Info(Name + ".TransferBuckets", owner?.ToString() + " is suspected");

                        Address new_owner = GetChangedOwner((int)buckets[0], owner);

                        if (new_owner != null)
                        {
                            if (_cacheContext.NCacheLog.IsInfoEnabled)
                                _cacheContext.NCacheLog.Info(Name + ".TransferBuckets", new_owner + " is new owner");

                            // If the same owner comes back, the attempt counts against the retry
                            // budget: with 3 allowed, the third suspicion of B ends the loop with
                            // false. A changed owner restarts the transfer-id sequence at 1.
                            if (new_owner.Equals(owner))
                            {
                                --_retryCount;
                                if (_retryCount > 0)
                                {
                                    continue;
                                }
                                else
                                {
                                    _cacheContext.NCacheLog.Error(Name + ".TransferBuckets", " Could not connect with owner");
                                    success = false;
                                    break;
                                }
                            }
                            else
                            {
                                owner = new_owner;
                                expectedTxfrId = 1;
                                continue;
                            }
                        }
                        else
                        {
                            // With no pack listing the bucket, StateTxfrInfo(true) stands in for
                            // the reply and is processed below like one.
                            _cacheContext.NCacheLog.Error(Name + ".TransferBuckets", " Could not get new owner");
                            txfrInfo = new StateTxfrInfo(true);
                        }
                    }

                    if (txfrInfo != null)
                    {
                        success = true;
                        transferCompleted = txfrInfo.transferCompleted;
                        // Rises by one for each processed reply and is sent with the next request.
                        expectedTxfrId++;

                        switch (txfrInfo.DataType)
                        {
                            case Caching.Topologies.Clustered.DataType.OPERATION:
                                _cacheContext.CachingModule.LoggedOperation(txfrInfo, (int)buckets[0]);
                                break;

                            case Caching.Topologies.Clustered.DataType.KEYLIST:
                                chunck = _cacheContext.CachingModule.PerformStateTransferOperation(txfrInfo, (int)buckets[0], GetNodeType());
                                break;

                            case Caching.Topologies.Clustered.DataType.CLIENTLIST:
                                _cacheContext.CachingModule.InstallState(txfrInfo);
                                break;
                        }

                    }
                    else
                    {
                        // A null reply, which SafeTransferBucket returns after a non-timeout
                        // error, leaves the bucket incomplete, and the loop asks again without
                        // throttling.
                        success = false;
                        transferCompleted = false;
                    }

                    if (transferCompleted)
                    {
                        // The bucket leaves its pack before the owner is acknowledged, so
                        // GetOwnerOfBucket and GetBucketsForTxfr no longer see it.
                        BucketsTransfered(owner, buckets);
                        EndBucketsStateTxfr(buckets);

                        _mapChanged = true;

                        if (_cacheContext.NCacheLog.IsInfoEnabled)
                            _cacheContext.NCacheLog.Info(Name + ".TransferBuckets", "Acknowledging transfer. Owner : " + owner + " , Bucket : " + (int)buckets[0]);

                        // For ModuleStateTrxfrForReplicaTask, when firstTry is set (here only when
                        // a suspected owner had no replacement), the acknowledgement is skipped.
                        if (this is ModuleStateTrxfrForReplicaTask && firstTry)
                            break;

                        AcknowledgeStateTransferCompleted(owner, buckets);

                        _cacheContext.NCacheLog.Info(Name + ".TransferBuckets", "Acknowledging transfer completed for bucket " + (int)buckets[0] + ". Old Owner :  " + owner.IpAddress + "  New Owner " + _cacheContext.ClusterInfo.LocalAddress);

                        break;
                    }

                    // Only replies that did not complete the bucket are throttled, by their
                    // DataSize.
                    if (txfrInfo != null)
                        _throttlingManager.Throttle(txfrInfo.DataSize);

                }

                return success;
            }
            catch (ThreadAbortException)
            {
                // Aborts and interrupts (Stop uses Interrupt) still run the EndBucketsStateTxfr
                // hook before the exception propagates to TransferData's handler.
                EndBucketsStateTxfr(buckets);

                throw;
            }
            catch (ThreadInterruptedException)
            {
                EndBucketsStateTxfr(buckets);

                throw;
            }
        }

        /// <summary>
        /// Node type passed with KEYLIST replies to PerformStateTransferOperation: replica when
        /// started as mirror, otherwise main.
        /// </summary>
        private string GetNodeType()
        {
            if (_cacheContext.IsStartedAsMirror)
                return "replica";
            return "main";
        }

        /// <summary>
        /// Sends one request to owner and appends each bucket id and the owner to the transfer log
        /// on every attempt. SuspectedException is logged and rethrown so TransferBuckets can look
        /// for a new owner. A timeout is retried up to _bktTxfrRetryCount requests (3 as
        /// initialized) and the last one is rethrown; any other error is logged and null returned.
        /// </summary>
        private StateTxfrInfo SafeTransferBucket(ArrayList buckets, Chunck chunck, Address owner, int expectedTxfrId)
        {
            StateTxfrInfo dSet = null;
            int retry = this._bktTxfrRetryCount;

            while (retry > 0)
            {
                try
                {
                    foreach (object bucketId in buckets)
                    {
                        sb.Append((bucketId != null ? bucketId.ToString() : null) + " : SafeTransferBucket, owner= " + owner + " ; ");
                    }
                    return this._cacheContext.CacheImpl.TransferModuleBucket(owner, buckets, chunck, this._trasferType, expectedTxfrId, _moduleName);
                }
                catch (SuspectedException)
                {
                    this._cacheContext.NCacheLog.Error(Name + ".SafeTransterBucket", " " + owner + " is suspected during state transfer");
                    throw;
                }
                catch (Runtime.Exceptions.TimeoutException)
                {
                    this._cacheContext.NCacheLog.Error(Name + ".SafeTransterBucket", " State transfer request timed out from " + owner);
                    --retry;
                    if (retry <= 0)
                    {
                        throw;
                    }
                    continue;
                }
                catch (Exception e)
                {
                    _cacheContext.NCacheLog.Error(Name + ".SafeTransterBucket", " An error occurred during state transfer " + e.ToString());
                }

                break;
            }

            return dSet;
        }

        /// <summary>
        /// Removes the finished ids from the owner's pack and drops the pack once empty; an owner
        /// with no pack is ignored.
        /// </summary>
        private void BucketsTransfered(Address owner, ArrayList buckets)
        {
            BucketsPack pack = null;

            lock (this._stateTxfrMutex)
            {
                if (_filledBuckets != null)
                {
                    BucketsPack temp = new BucketsPack(null, owner);

                    int index = _filledBuckets.IndexOf(temp);

                    if ((index) != -1)
                    {
                        pack = _filledBuckets[index] as BucketsPack;
                        foreach (int bucket in buckets)
                        {

                            pack.BucketIds.Remove(bucket);
                        }

                        if (pack.BucketIds.Count == 0)
                            _filledBuckets.RemoveAt(index);
                    }
                }
            }

        }

        /// <summary>
        /// Looks the owner up through GetOwnerOfBucket, so it reflects the latest map applied by
        /// UpdateStateTransfer, which moves ids between packs; null means no pack lists the bucket.
        /// </summary>
        protected Address GetChangedOwner(int bucket, Address currentOwner)
        {
            Address changedOwner = null;

            lock (this._stateTxfrMutex)
            {
                changedOwner = GetOwnerOfBucket(bucket);
                if (changedOwner == null)
                {
                    return null;
                }
                return changedOwner;

            }
        }

        /// <summary>
        /// Scans packs in order and returns the owner of the first pack listing the bucket.
        /// UpdateStateTransfer keeps each id in at most one pack.
        /// </summary>
        protected Address GetOwnerOfBucket(int bucket)
        {
            lock (this._stateTxfrMutex)
            {
                if (_filledBuckets != null)
                {
                    foreach (BucketsPack pack in _filledBuckets)
                    {
                        if (pack.BucketIds.Contains(bucket))
                        {

                            return pack.Owner;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Hook run when a bucket completes or its transfer is interrupted; empty here.
        /// </summary>
        protected virtual void EndBucketsStateTxfr(ArrayList buckets)
        {
        }

        /// <summary>
        /// Reports the buckets to the cache's AnnounceModuleStateTransfer for this module before
        /// TransferBuckets starts pulling them.
        /// </summary>
        protected virtual void AnnounceStateTransfer(ArrayList buckets)
        {
            _cacheContext.CacheImpl.AnnounceModuleStateTransfer(buckets, _moduleName);
        }

        public virtual void AcknowledgeStateTransferCompleted(Address owner, ArrayList buckets)
        {
            // Addresses can be changed before initializing transfers. Change of owner is checked in transferbuckets. 
            if (owner != null) _cacheContext.CacheImpl.AckModuleStateTransferCompleted(owner, buckets, _moduleName);
        }

        /// <summary>
        /// Hook run in Process's finally after the owners are signalled and before the completed
        /// event; empty here.
        /// </summary>
        protected virtual void FinalizeStateTransfer()
        {
        }

        /// <summary>
        /// Releases the bucket locks for this module and raises the bucket completed event;
        /// TransferData calls it only after TransferBuckets returns true.
        /// </summary>
        protected virtual void ReleaseBuckets(ArrayList lockedBuckets)
        {
            _cacheContext.CacheImpl.ReleaseModuleBuckets(lockedBuckets, _moduleName);
            _cacheContext.CacheImpl.RaiseBucketStateTransferCompletedEvent(lockedBuckets);
        }

        /// <summary>
        /// Tries the cache's lock call up to three times, logging each failure. Returns null after
        /// three exceptions, which TransferData logs as a lock failure; a result returned by the
        /// cache, null or not, is passed on at once.
        /// </summary>
        protected virtual Hashtable AcquireLockOnBuckets(ArrayList buckets)
        {
            int _retryCount = 3;

            while (_retryCount > 0)
            {
                try
                {
                    return _cacheContext.CacheImpl.LockModuleBuckets(buckets, _moduleName);
                }
                catch (Exception e)
                {
                    _cacheContext.NCacheLog.Error(Name + ".AcquireLockOnBuckets", "could not acquire lock on buckets. error: " + e.ToString());
                    _retryCount = _retryCount - 1;
                }
            }
            return null;
        }
    }
}
