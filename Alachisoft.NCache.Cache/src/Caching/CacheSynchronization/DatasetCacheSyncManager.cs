/*
 * Keeps a local client cache filled with the items of configured reference-data types and in step
 * with a remote sync cache. A background poll thread calls the sync cache's Poll at the polling
 * interval, or sooner when woken. Each poll moves a latch according to the cluster's
 * state-transfer status, starts the startup load on the first result, and starts a reload of
 * datasets marked UnSync when the local store has room. It also detects cluster restarts and hands
 * added, updated and removed keys to a SyncEventListener. Loading and resync copy keys in chunks
 * through Synchronize, which rebuilds expiration and eviction hints before inserting locally. A
 * per-type status map, guarded by a reader-writer lock, lets an eviction halt loading, and a
 * second thread batches keys recorded by AddToTouch and sends them to the sync cache at the touch
 * interval.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Tracing;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Events;
using System.IO;
using System.Collections.Generic;
using Runtime = Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Common.DataStructures.Clustered;

using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Util;
using Dependency = Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.AutoExpiration;

namespace Alachisoft.NCache.Caching.CacheSynchronization
{
    /// <summary>
    /// Both worker threads are started by the constructor, so an instance polls and touches from
    /// the moment it is built until Dispose interrupts them.
    /// </summary>
    class DatasetCacheSyncManager : ICacheSyncManager
    {
        /// <summary>
        /// Latch states for sync coordination; the values are distinct single bits (1, 2, 4, 8) so
        /// they can be combined, as Poll does with PREPARING_FOR_SYNCING | SYNCHRONIZED when
        /// waiting for either one.
        /// </summary>
        private const byte PREPARING_FOR_SYNCING = 1;
        private const byte READY_FOR_SYNCING = 2;
        private const byte SYNCING = 4;
        private const byte SYNCHRONIZED = 8;

        private ClientCacheEventSource Tracer { get; set; }
        private ISyncCache _syncCache;
        private ISyncFactory      _syncFactory;
        /// <summary>
        /// Maps each reference data type name to its dataset status value (UnSync, Syncing,
        /// Synchronized, Evicting or Loading, declared below); UpdateStatus writes it under the
        /// writer lock of _refDataSetsLock.
        /// </summary>
        private HashVector<string, byte> _syncCacheRefDataSets;

        /// <summary>
        /// Listener that receives key changes from UpdateSyncData; each registration path checks
        /// _notificationSet first and sets it after registering.
        /// </summary>
        private SyncEventListener _listener;
        private bool _notificationSet;

        private Cache _cache;       
        private string _userId;
        private string _password;
        private CacheRuntimeContext _context;

        /// <summary>
        /// Polling interval in seconds; PollThread multiplies it by 1000 for Monitor.Wait.
        /// </summary>
        private int _pollingInterval;
        private Thread _pollingThread;
        private bool _poll;
        /// <summary>
        /// Set to PullBasedCallback in the constructor and not changed in this class; polling and
        /// listener registration run only for that value.
        /// </summary>
        private CallbackType _callbackType;

        /// <summary>
        /// Touch interval in milliseconds, passed straight to Thread.Sleep.
        /// </summary>
        private int _touchInterval;
        private Thread _touchThread;
        /// <summary>
        /// Used as a set: AddToTouch stores each key with a null value, so a key read many times
        /// between two touch passes is sent once.
        /// </summary>
        private HashVector<string, string> _keysToBeTouched;
        private object _touchLock;

        /// <summary>
        /// Start time of the previous poll; PollThread uses it to keep at least one second between
        /// polls, and its default of DateTime.MinValue means the first poll is not delayed.
        /// </summary>
        DateTime _lastPoll;

        /// <summary>
        /// PollThread compares this with the value it saw at its previous poll; when the two differ
        /// it polls again at once instead of waiting on _pollLockObj.
        /// </summary>
        private long _version;
        private object _pollLockObj;

        #region Task Queue

        /// <summary>
        /// Number of keys fetched per Synchronize call during the startup load and during a reload
        /// of UnSync types.
        /// </summary>
        int _keysInOneChunk = 50;
        /// <summary>
        /// Counts polls whose result reports FirstPollCall; the first is the initial connection and
        /// any later one is handled as a restart of the clustered cache.
        /// </summary>
        int _firstPollCallCounter = 0;
        /// <summary>
        /// True while a load or resync job of this class is between its start and its finally
        /// block; read through IsSyncInProgress.
        /// </summary>
        private bool _syncInProgress;
        /// <summary>
        /// Sequence number passed to each sync-cache poll and increased after every attempt,
        /// whether it succeeded or not.
        /// </summary>
        private int _pollId = 0;

        /// <summary>
        /// Dataset status values stored in _syncCacheRefDataSets; unlike the latch constants these
        /// are plain values 0–4, not bits, and StatusToString gives their names.
        /// </summary>
        public static byte UnSync =  0;      
        public static byte Syncing =  1;
        public static byte Synchronized =  2;
        public static byte Evicting = 3;
        public static byte Loading = 4;

        private Task _initializationTask;

        /// <summary>
        /// Free-space threshold passed to CanResync before UnSync datasets are reloaded; the
        /// default of 30 is replaced by a positive ResyncPoint from configuration.
        /// </summary>
        private int _dataReloadThreshold = 30;

        /// <summary>
        /// Read from the ref-dataset configuration in the constructor and again when the clustered
        /// cache restarts; this class only stores and exposes it.
        /// </summary>
        private bool _disableL2FallbackOnMiss;
        public int DataReloadThreshold
        {
            get { return _dataReloadThreshold; }
            set { _dataReloadThreshold = value; }
        }

        public bool DisableL2FallbackOnMiss
        {
            get
            {
                return _disableL2FallbackOnMiss;
            }
            set
            {
                _disableL2FallbackOnMiss = value;
            }
        }

        /// <summary>
        /// Last answer from CanResync; refreshed in Poll and after each Synchronized type in
        /// CheckAndReloadInsyncType.
        /// </summary>
        private bool _hasResyncSpace;
        /// <summary>
        /// Latch holding the sync state bits above; it starts as SYNCHRONIZED and is moved by Poll
        /// and ResyncCacheAfterNodeLeave, while loading and resync wait for READY_FOR_SYNCING.
        /// </summary>
        Alachisoft.NCache.Common.Threading.Latch _syncLatch;
        #endregion


        /// <summary>
        /// True until the first non-null poll result, which starts LoadDataOnStart and clears this
        /// flag, so a poll launches the startup load once; later restarts come from the retry and
        /// restart paths in Poll.
        /// </summary>
        private bool _loadData;
        //Indicates if the loading has completed in previous tries if true dataloading task will be executed
        private bool _isLoadingCompleted ;
        /// <summary>
        /// Guards status values in _syncCacheRefDataSets shared by the poll thread, the startup
        /// load task and the reload task.
        /// </summary>
        private ReaderWriterLock _refDataSetsLock;

        /// <summary>
        /// Handle to the running CheckAndReloadInsyncType task; Poll starts a new one only when
        /// this is null or completed, and the task sets it to null when it ends.
        /// </summary>
        private Task _reloadInsyncTypesTask;
        /// <summary>
        /// Handle to the current LoadDataOnStart task; Poll starts loading again when this task has
        /// finished without setting _isLoadingCompleted.
        /// </summary>
        private Task _startupLoadingTask;

        public long Version
        {
            get { return this._version; }
            set { this._version = value; }
        }

        /// <summary>
        /// Monitor object PollThread waits on between polls; a pulse ends the wait early and the
        /// following poll is run as a notified poll.
        /// </summary>
        public object PollLockObj
        {
            get { return _pollLockObj; }
            set { _pollLockObj = value; }
        }

        /// <summary>
        /// Keeps the client cache <paramref name="cache"/> holding the items of the reference data
        /// types <paramref name="syncCache"/> names: polls it every <paramref name="pollingInterval"/>
        /// seconds (the first poll starts the startup load) and touches the items read every
        /// <paramref name="touchInterval"/> ms.
        /// </summary>
        internal DatasetCacheSyncManager(ISyncCache syncCache, Cache cache, CacheRuntimeContext context, int pollingInterval, int touchInterval)
        {
            _syncCache = syncCache;
            _cache = cache;
            _context = context;
            _pollingInterval = pollingInterval;
            _touchInterval = touchInterval;
            Tracer = CachingTracer.ClientCacheLog;
            _callbackType = CallbackType.PullBasedCallback;
            _syncCacheRefDataSets = new HashVector<string, byte>();
            _keysToBeTouched = new HashVector<string, string>();
            _touchLock = new object();
            _pollLockObj = new object();
            _refDataSetsLock = new ReaderWriterLock();
            // The latch starts in SYNCHRONIZED, one of the two states Poll waits for, so the first
            // poll is not held back.
            _syncLatch = new Alachisoft.NCache.Common.Threading.Latch(SYNCHRONIZED);
            _listener = new SyncEventListener(this);
            // The type map captured here is the baseline that CompareTypeMapInfoWithL2 checks
            // against after a restart.
            _typeMapInfo = _syncCache.GetTypeInfoMap();
            RefDatasets refDatasets = _syncCache.GetClientRefDatasets();
            if (refDatasets != null)
            {
                _disableL2FallbackOnMiss = refDatasets.DisableL2FallbackOnMiss;
                // Only a positive ResyncPoint replaces the default threshold of 30; zero or a
                // negative value keeps it.
                if (refDatasets.ResyncPoint > 0) _dataReloadThreshold = refDatasets.ResyncPoint;
                // A null dataset array is treated as empty, and every configured type starts as
                // Synchronized until loading changes its status.
                foreach (RefDataset refDataset in refDatasets.RefDataset ?? new RefDataset[0])
                    _syncCacheRefDataSets[refDataset.TypeName] = Synchronized;
            }
            // Both flags are set before the threads start: PollThread loops only while _poll is
            // true, and _loadData makes its first non-null poll result launch the startup load.
            _loadData = true;
            _poll = true;
            // The first poll starts the load, whose items the client cache keeps only when it finds this manager on the context.
            _context.DatasetSyncManager = this;
            // Both workers are background threads, so they don't keep the process alive; Dispose
            // ends them with Interrupt.
            _pollingThread = new Thread(PollThread) { IsBackground = true, Name = "DatasetCacheSyncManager.Poll" };
            _pollingThread.Start();
            _touchThread = new Thread(TouchThread) { IsBackground = true, Name = "DatasetCacheSyncManager.Touch" };
            _touchThread.Start();
        }

        public  CacheRuntimeContext Context
        {
            get { return _context; }
        }
        /// <summary>
        /// Returns the live status map itself, not a copy.
        /// </summary>
        public HashVector<string, byte> SyncCacheRefDataSets
        {
            get { return _syncCacheRefDataSets; }
        }

        #region (      TypeMap Compatibility Info     )

        /// <summary>
        /// Compares the sync cache's current type map with the one captured at construction and
        /// sets HasTypeMapMismatch when they differ; a null current map is ignored, and nothing in
        /// this class sets the flag back to false.
        /// </summary>
        public void CompareTypeMapInfoWithL2()
        {
            var localTypeInfoMap = _syncCache.GetTypeInfoMap();
            if(localTypeInfoMap!= null && !localTypeInfoMap.Equals(this._typeMapInfo))
                this.HasTypeMapMismatch = true;
        }

        private Common.Util.TypeInfoMap _typeMapInfo;


        public bool HasTypeMapMismatch
        {
            get { return _hasTypeMapMismatch; }
            set { _hasTypeMapMismatch = value; }
        }

        private bool _hasTypeMapMismatch;
        #endregion
        
        /// <summary>
        /// When critical tracing is on, emits one RegisteredDataset trace event per configured type
        /// name.
        /// </summary>
        private void OnEventSourceEnabled()
        {
            if (this.Tracer.IsCriticalEnabled && _syncCacheRefDataSets != null)
            {
                foreach (string type in _syncCacheRefDataSets.Keys)
                {
                    this.Tracer.RegisteredDataset(type, "");
                }
            }
        }

        /// <summary>
        /// Copies the items for keys from the sync cache into the local cache with one bulk read.
        /// For each entry, DataAssignment unpacks the value and its metadata through ref arguments,
        /// the expiration and eviction hints are rebuilt, the value is converted by GetClientData
        /// and inserted ignoring locks. An item whose rebuild or insert throws is removed locally
        /// and the loop goes on with the next key.
        /// </summary>
        public void Synchronize(string[] keys, string cacheId, DependencyStatus status)
        {
            if (_cache != null)
            {
                // The poll listener is registered on the first sync call; the same check appears
                // in the other loading and resync paths.
                if (!_notificationSet && this._callbackType == CallbackType.PullBasedCallback)
                {
                    if (_syncCache != null) _syncCache.RegisterPollNotification(_listener);
                    _notificationSet = true;
                }

                // One BitSet serves the whole batch: GetBulk and every DataAssignment call receive
                // it, and bit 2 is set or cleared for each item below, so that bit never carries
                // over from the previous item.
                BitSet flag = BitSet.CreateAndMarkInUse(_context.FakeObjectPool, 26);
                IDictionary items = _syncCache?.GetBulk(keys, flag, true);
                if(items != null)
                {
                    IDictionaryEnumerator ide = items.GetEnumerator();
                    while (ide.MoveNext())
                    {
                        long size = 0;
                        ulong version = 0;
                        // The checks below read DateTime.MaxValue in UTC and TimeSpan.Zero as no
                        // absolute and no sliding expiration; being declared inside the loop, they
                        // start fresh for each item.
                        DateTime absoluteExpiration = DateTime.MaxValue.ToUniversalTime();
                        TimeSpan slidingExpiration = TimeSpan.Zero;
                        bool ignoreToResync = false;
                        string providerName = null;
                        string group = null, subGroup = null;
                        Hashtable queryInfo = null;
                        Dependency.CacheDependency cacheDependency = null;
                        ResyncOptions resyncOptions = null;
                        Runtime.CacheItemPriority cacheItemPriority = default(Runtime.CacheItemPriority);
                        string typeName = null;

                        // A null entry skips the key without touching its local copy.
                        object entry = _syncCache.DataAssignment(ide.Value, ref version, ref flag, ref absoluteExpiration, ref slidingExpiration, ref size, ref group, ref subGroup, ref queryInfo, ref cacheDependency, ref resyncOptions, ref cacheItemPriority, ref typeName);

                       

                        if (entry != null)
                        {
                            try
                            {
                                //set provider info
                                if (resyncOptions != null)
                                {
                                    // ResyncOnExpiration is kept to mark the expiration hint
                                    // below, and the provider name is handed to Insert.
                                    ignoreToResync = resyncOptions.ResyncOnExpiration;
                                    providerName = resyncOptions.ProviderName;
                                }

                                EvictionHint evictionHint = PriorityEvictionHint.Create
                                            (_context.FakeObjectPool, cacheItemPriority);
                                ExpirationHint absExpiration = null;
                                // Absolute expiration wins over sliding: an item carrying both an
                                // absolute time and a 5-minute sliding window gets only the
                                // absolute hint, because the sliding branch is an else.
                                if (!DateTime.MaxValue.ToUniversalTime().Equals(absoluteExpiration))
                                {
                                    absExpiration = Common.ConvHelper.MakeExpirationHint(_context.FakeObjectPool, _context.CacheRoot.Configuration.ExpirationPolicy, absoluteExpiration.Ticks, true);
                                }
                                else if (!TimeSpan.Zero.Equals(slidingExpiration))
                                {
                                    absExpiration = Common.ConvHelper.MakeExpirationHint(_context.FakeObjectPool, _context.CacheRoot.Configuration.ExpirationPolicy, slidingExpiration.Ticks, false);
                                }

                                // A dependency hint and a time hint are merged into one aggregate
                                // hint; if only one exists it is used alone, and with neither
                                // absExpiration stays null.
                                ExpirationHint idxExp = DependencyHelper.GetExpirationHint(_context.FakeObjectPool, cacheDependency, ide.Key as String);
                                if (absExpiration != null && idxExp != null)
                                    absExpiration = AggregateExpirationHint.Create(_context.FakeObjectPool, idxExp, absExpiration);

                                if (absExpiration == null)
                                    absExpiration = idxExp;

                                if (absExpiration != null)
                                {
                                    // Bit 2 on the expiration hint records ResyncOnExpiration; it
                                    // is set only when a hint exists.
                                    if (ignoreToResync)
                                        absExpiration.SetBit(2);
                                }

                                OperationContext operationContext = null;
                                BitSet itemBitSet = null;
                                try
                                {

                                    // The pooled context carries the value size and the flag to
                                    // ignore cache size limits, and it goes back to the pool in
                                    // the finally below even when Insert throws.
                                    operationContext = OperationContext.CreateAndMarkInUse(_context.TransactionalPoolManager, 26, OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                                    operationContext.Add(OperationContextFieldName.ValueDataSize, size);
                                    operationContext.Add(OperationContextFieldName.IgnoreCacheSizeLimits, true);
                                    itemBitSet = BitSet.CreateAndMarkInUse(_context.FakeObjectPool, 26);
                                    entry = _context.CachingSubSystemDataService.GetClientData(entry, ref itemBitSet, null);

                                 


                                    // Bit 2 of the flag passed to Insert mirrors bit 2 that
                                    // GetClientData reports for the converted value.
                                    if (itemBitSet.IsBitSet(2))
                                    {
                                        flag.SetBit(2);
                                    }
                                    else
                                    {
                                        flag.UnsetBit(2);
                                    }
                                    _cache.Insert((string)ide.Key, entry, Common.ConvHelper.ConvertExpirationHint(absExpiration, _context.FakeObjectPool), null, evictionHint, group, subGroup, queryInfo, flag, null, version, LockAccessType.IGNORE_LOCK, null, providerName, operationContext, null, typeName);
                                }
                                finally
                                {
                                    MiscUtil.ReturnOperationContextToPool(operationContext, _context.TransactionalPoolManager);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure while rebuilding or inserting removes the key
                                // locally, so the client cache drops the item instead of keeping
                                // its previous value.
                                RemoveSyncItem(new CacheSyncManager.SyncItem(ide.Key, cacheId));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a change report for one key. Changed removes the local copy, UnChanged re-reads
        /// the item from the sync cache and inserts it with the same hint rebuilding as the bulk
        /// overload, and any other status returns at once. The poll listener is registered first,
        /// even when the status leads to no work.
        /// </summary>
        public void Synchronize(CacheSyncManager.SyncItem syncItem, DependencyStatus status)
        {
            long size = 0;

            if (!_notificationSet && this._callbackType == CallbackType.PullBasedCallback)
            {
                if (_syncCache != null) _syncCache.RegisterPollNotification(_listener);
                _notificationSet = true;
            }

            switch (status)
            {
                case DependencyStatus.Changed:
                    {
                        RemoveSyncItem(syncItem);
                    }
                    return;
                case DependencyStatus.UnChanged:
                    break;
                default:
                    return;
            }

            if (_cache != null)
            {
                ulong version = 0;
                BitSet flag = BitSet.CreateAndMarkInUse(_context.FakeObjectPool, 26);
                DateTime absoluteExpiration = DateTime.MaxValue.ToUniversalTime();
                TimeSpan slidingExpiration = TimeSpan.Zero;
                bool ignoreToResync = false;
                string group = null, subGroup = null;
                string providerName = null;
                Hashtable queryInfo = null;
                Dependency.CacheDependency cacheDependency = null;
                ResyncOptions resyncOptions = null;
                Runtime.CacheItemPriority cacheItemPriority = default(Runtime.CacheItemPriority);
                string typeName = null;
                // GetItemFromSyncCache returns null for a null item, a missing sync cache or a
                // failed read; then nothing is inserted and the local copy is left as it is.
                object item = GetItemFromSyncCache(syncItem, ref version, ref flag,ref absoluteExpiration, ref slidingExpiration, ref size, ref group, ref subGroup, ref queryInfo, ref cacheDependency, ref resyncOptions, ref cacheItemPriority, ref typeName);
                if (item != null)
                {
                    try
                    {
                        //set provider info
                        if (resyncOptions != null)
                        {
                            ignoreToResync = resyncOptions.ResyncOnExpiration;
                            providerName = resyncOptions.ProviderName;
                        }
                        EvictionHint evictionHint = PriorityEvictionHint.Create
                                    (_context.FakeObjectPool, cacheItemPriority);
                        ExpirationHint absExpiration = null;
                        // Same precedence as the bulk overload: an absolute expiration other than
                        // the MaxValue sentinel is used before a non-zero sliding expiration.
                        if (!DateTime.MaxValue.ToUniversalTime().Equals(absoluteExpiration))
                        {
                            absExpiration = Common.ConvHelper.MakeExpirationHint(_context.FakeObjectPool, _context.CacheRoot.Configuration.ExpirationPolicy, absoluteExpiration.Ticks, true);
                        }
                        else if (!TimeSpan.Zero.Equals(slidingExpiration))
                        {
                            absExpiration = Common.ConvHelper.MakeExpirationHint(_context.FakeObjectPool, _context.CacheRoot.Configuration.ExpirationPolicy, slidingExpiration.Ticks, false);
                        }

                        ExpirationHint idxExp = DependencyHelper.GetExpirationHint(_context.FakeObjectPool, cacheDependency, syncItem.Key as string);
                        if (absExpiration != null && idxExp != null)
                            absExpiration = AggregateExpirationHint.Create(_context.FakeObjectPool, idxExp, absExpiration);

                        if (absExpiration == null)
                            absExpiration = idxExp;

                        if (absExpiration != null)
                        {
                            if (ignoreToResync)
                                absExpiration.SetBit(2);
                        }

                        OperationContext operationContext = null;
                        BitSet itemBitSet = null;
                        try
                        {

                            operationContext = OperationContext.CreateAndMarkInUse(_context.TransactionalPoolManager, 26, OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                            operationContext.Add(OperationContextFieldName.ValueDataSize, size);
                            operationContext.Add(OperationContextFieldName.IgnoreCacheSizeLimits, true);
                            itemBitSet = BitSet.CreateAndMarkInUse(_context.FakeObjectPool, 26);
                            item = _context.CachingSubSystemDataService.GetClientData(item, ref itemBitSet, null);
                         

                            if (itemBitSet.IsBitSet(2))
                            {
                                flag.SetBit(2);
                            }
                            else
                            {
                                flag.UnsetBit(2);
                            }
                            _cache.Insert((string)syncItem.Key, item, Common.ConvHelper.ConvertExpirationHint(absExpiration, _context.FakeObjectPool), null, evictionHint, group, subGroup, queryInfo, flag, null, version, LockAccessType.IGNORE_LOCK, null, providerName, operationContext, null, typeName);
                        }
                        finally
                        {
                            MiscUtil.ReturnOperationContextToPool(operationContext, _context.TransactionalPoolManager);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed rebuild or insert drops the local copy of this key rather than
                        // leaving it unchanged.
                        RemoveSyncItem(syncItem);
                    }
                }
            }
        }

        /// <summary>
        /// Startup bulk load. It waits until the latch holds READY_FOR_SYNCING, reads the key list
        /// of every dataset and marks all of them Loading. Then, for each dataset, it marks it
        /// Syncing, copies its keys in chunks of _keysInOneChunk through Synchronize and marks it
        /// Synchronized. Between chunks it waits on the latch again and ends the whole job if any
        /// dataset is Evicting or UnSync. _isLoadingCompleted is set after a full run or an
        /// eviction halt but not when an exception ends the job, which lets Poll start the load
        /// again.
        /// </summary>
        public void LoadDataOnStart()
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            int itemsAdded = 0;
            if (_syncCache != null)
            {

                try
                {
                    if (this.Tracer.IsCriticalEnabled)
                    {
                        this.Tracer.CacheSyncStarted(_syncCache.CacheId, "");
                    }
                    _context.NCacheLog.CriticalInfo( "DatasetCacheSyncManager.LoadDataOnStart", "Data loading job started.");

                    // Reset in the finally whatever the outcome, so IsSyncInProgress reports false
                    // once this job ends.
                    _syncInProgress = true;
                    // Poll sets READY_FOR_SYNCING when the cluster is not in state transfer, and
                    // does so before it starts this task.
                    _syncLatch.WaitForAll(READY_FOR_SYNCING);

                    // Keys come grouped by dataset type name; marking every listed type Loading
                    // keeps CheckAndReloadInsyncType, which halts on Loading and reloads only
                    // UnSync types, from working on them at the same time.
                    IDictionary<String,IList<String>> refKeysLists = _syncCache.GetDatasetsKeys(_context.NCacheLog);
                    foreach (KeyValuePair<string,IList<string>> pair in refKeysLists)
                    {
                        this.UpdateStatus(pair.Key,DatasetCacheSyncManager.Loading);
                    }
                    if (this.Tracer.IsInfoEnabled)
                    {
                        this.Tracer.InfoLog("LoadDataOnStart", $"sync result : {refKeysLists?.Count}");
                    }
                    if (!_notificationSet && this._callbackType == CallbackType.PullBasedCallback)
                    {
                        if (_syncCache != null) _syncCache.RegisterPollNotification(_listener);
                        _notificationSet = true;
                    }
                    foreach (var keyDataType in refKeysLists)
                    {
                        string dataType = keyDataType.Key;
                        IList<String> keysList = keyDataType.Value;
                        _context.NCacheLog.CriticalInfo( "DatasetCacheSyncManager.LoadDataOnStart", "Data loading started for reference data type: " + dataType);
                        if (this.Tracer.IsDebugEnabled)
                        {
                            this.Tracer.DebugLog("LoadDataOnStart", $"[dataset : {dataType} , items: {keysList?.Count}]");
                        }
                        UpdateStatus(dataType, DatasetCacheSyncManager.Syncing);

                        // Chunk bounds: with 120 keys and chunks of 50 the loop loads [0,50),
                        // [50,100) and then [100,120), stopping when end equals the key count; an
                        // empty list gives one empty chunk and stops at once.
                        int start = 0;
                        int end = this._keysInOneChunk;
                        var stopwatch = Stopwatch.StartNew();
                        int keysLoaded = 0;
                        while (true)
                        {
                            IList<String> chunkKeys = new List<string>();

                            if (end > keysList.Count)
                                end = keysList.Count;

                            for(int index  = start;index < end; index ++)
                            {
                                chunkKeys.Add(keysList[index]);
                            }
                            // Waiting again before every chunk pauses loading between chunks
                            // whenever the latch lacks READY_FOR_SYNCING.
                            _syncLatch.WaitForAll(READY_FOR_SYNCING);
                            // Checks every dataset, not only the current one: an Evicting or
                            // UnSync status on any type ends the whole job. The job still counts
                            // as completed, so Poll does not restart it, and UnSync types are left
                            // to CheckAndReloadInsyncType.
                            foreach (var item in refKeysLists)
                            {
                                if (_syncCacheRefDataSets[item.Key] == Evicting || _syncCacheRefDataSets[item.Key] == UnSync)
                                {
                                    _context.NCacheLog.CriticalInfo("DatasetCacheSyncManager.LoadDataOnStart", "Data loading is halted due to eviction.");
                                    _isLoadingCompleted = true;
                                    return;
                                }
                            }
                            if ( chunkKeys != null && chunkKeys.Count > 0)
                            {
                                Synchronize(chunkKeys.ToArray(), _syncCache.CacheId, DependencyStatus.UnChanged);
                            }

                            itemsAdded += chunkKeys.Count;
                            keysLoaded += chunkKeys.Count;
                            if(end == keysList.Count)
                            {
                                break;
                            }
                            start = end;
                            end += this._keysInOneChunk;
                        }

                        // UpdateStatus with Synchronized also flags the type's attribute index as
                        // synced.
                        UpdateStatus(dataType, DatasetCacheSyncManager.Synchronized);
                        if(this.Tracer.IsDebugEnabled)
                        {
                            this.Tracer.DebugLog("LoadDataOnStart", $"[dataset : {dataType} , items: {keysLoaded} time(ms): {stopwatch.Elapsed.TotalMilliseconds}]");
                        }
                        _context.NCacheLog.CriticalInfo( "DatasetCacheSyncManager.LoadDataOnStart", "Data loading completed for reference data type: " + dataType);

                    }
                   
                    _isLoadingCompleted = true;
                }
                catch (Exception e)
                {
                    if (this.Tracer.IsErrorEnabled)
                    {
                        this.Tracer.ErrorLog("DatasetCacheSyncManager", e.ToString());
                    }
                    // A no-server message is logged without the stack trace and other failures
                    // with the full exception; neither path sets _isLoadingCompleted, so the next
                    // poll after this task finishes starts the load again.
                    if (e.Message.Contains("No server is available to process the request"))
                    {
                        _context.NCacheLog.Error( "DatasetCacheSyncManager.LoadDataOnStart", e.Message);
                    }
                    else
                    {
                        _context.NCacheLog.Error ("DatasetCacheSyncManager.LoadDataOnStart", e.ToString());
                    }
                }
                finally
                {
                    if (this.Tracer.IsCriticalEnabled)
                    {
                        this.Tracer.CacheSyncStopped(_syncCache.CacheId, $"[items: {itemsAdded} , time taken(ms): {stopWatch.Elapsed.TotalMilliseconds}]");
                    }
                    _context.NCacheLog.CriticalInfo( "DatasetCacheSyncManager.LoadDataOnStart", "Data loading job ended.");
                    _syncInProgress = false;
                }
            }
        }

        /// <summary>
        /// Returns the configured type names as a new set, so callers cannot change the status map
        /// through it. The map is rebuilt from the sync cache's configuration only when the field
        /// is null; a failure there is logged and leaves the new empty map in place.
        /// </summary>
        public HashSet<string> GetSyncCacheClientRefDatasets( )
        {
            if (_syncCacheRefDataSets == null && _syncCache != null)
            {
                _syncCacheRefDataSets = new HashVector<string, byte>();
                try
                {
                    RefDatasets refDatasets = _syncCache.GetClientRefDatasets();
                    if (refDatasets != null)
                    {
                        _refDataSetsLock.AcquireWriterLock(Timeout.Infinite);
                        try
                        {
                           
                            foreach (RefDataset refDataset in refDatasets.RefDataset)
                            {
                                _syncCacheRefDataSets[refDataset?.TypeName] = DatasetCacheSyncManager.Synchronized;
                            }
                          
                        }
                        finally
                        {
                            _refDataSetsLock.ReleaseWriterLock();
                        }
                    }
                }
                catch (Exception e)
                {
                    _context.NCacheLog.Error( "DatasetCacheSyncManager.GetSyncCacheClientRefDatasets", e.ToString());
                }
            }
            return new HashSet<string>(_syncCacheRefDataSets.Keys);
        }


        /// <summary>
        /// Empties the whole local cache.
        /// </summary>
        public void ClearCache()
        {
            _cache.Clear();
        }

        public bool IsSyncInProgress()
        {
            return _syncInProgress;
        }

        /// <summary>
        /// Realigns the local cache with the clustered cache after a node leaves. The latch goes
        /// from PREPARING_FOR_SYNCING, through a three-second pause and READY_FOR_SYNCING, to
        /// SYNCING. The keys of all datasets are collected, local keys the cluster no longer lists
        /// are removed and, if the counts still differ, the missing keys are fetched. The finally
        /// sets the latch back to SYNCHRONIZED and clears _syncInProgress even when a step threw.
        /// </summary>
        public void ResyncCacheAfterNodeLeave()
        {
            int itemsRemoved = 0;
            Stopwatch stopWatch = Stopwatch.StartNew();
            try
            {
                _context.NCacheLog.CriticalInfo( "DatasetCacheSyncManager.ResyncCacheAfterNodeLeave", "One or more nodes left the cluster. Data resyncing job started.");

                _syncInProgress = true;

                if (!_notificationSet && this._callbackType == CallbackType.PullBasedCallback)
                {
                    if (_syncCache != null) _syncCache.RegisterPollNotification(_listener);
                    _notificationSet = true;
                }

                #region [ Setting & Waiting Latch  ]

                // In each SetStatusBit call the first argument is the state entered and the second
                // the one it replaces, the same pairing Poll uses when it switches between
                // PREPARING_FOR_SYNCING and READY_FOR_SYNCING.
                _syncLatch.SetStatusBit(PREPARING_FOR_SYNCING, SYNCHRONIZED);
                System.Threading.Thread.Sleep(3000); //Time to let already running SyncCacheOperation finish
                _syncLatch.SetStatusBit(PREPARING_FOR_SYNCING, READY_FOR_SYNCING);
                _syncLatch.WaitForAll(READY_FOR_SYNCING); //Waiting for currently running SyncCacheOperation to finish

                #endregion
                stopWatch = Stopwatch.StartNew();
                // From here the latch stays in SYNCING until the finally block sets SYNCHRONIZED
                // again.
                _syncLatch.SetStatusBit(SYNCING, READY_FOR_SYNCING);

                IDictionary<String,IList<String>> refKeysLists = _syncCache.GetDatasetsKeys(_context.NCacheLog);

                // Union of the key lists of all datasets; a key listed under two types counts
                // once.
                HashSet<string> l2items = new HashSet<string>();

                foreach (var keyDataType in refKeysLists)
                {
                    if (this.Tracer.IsDebugEnabled)
                    {
                        this.Tracer.DebugLog("ResyncCacheAfterNodeLeave", $"[type: {keyDataType.Key} items: {l2items.Count} ]");
                    }
                    l2items.UnionWith(keyDataType.Value);
                }

                if (this.Tracer.IsInfoEnabled)
                {
                    this.Tracer.DebugLog("ResyncCacheAfterNodeLeave", $"[total_items_in_clustered_cache: {l2items.Count} ]");
                }

                OperationContext context = new OperationContext();
                context.Add(OperationContextFieldName.IgnoreCacheSizeLimits, true);
                // First pass: any local key absent from the cluster's lists is removed, and
                // itemsRemoved counts only removals that returned an item.
                var enumerator = (IDictionaryEnumerator)_cache.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    if (!l2items.Contains(enumerator.Key.ToString()))
                    {
                        if (null != _cache.Remove(enumerator.Key.ToString(), context))
                            itemsRemoved++;
                    }
                }

                //Ensure all entries of the clustered cache are present in l1.
                if (_cache.Count != l2items.Count)
                {
                    // Contains reports which cluster keys exist locally under "items-found", and
                    // the rest are fetched in one Synchronize call; for example, 1,000 cluster
                    // keys with 990 found locally fetches the other 10. If that entry is missing
                    // from the result, nothing is fetched.
                    var result = _cache.Contains(l2items.ToList(), context);
                    var existingItems = result["items-found"] as System.Collections.ArrayList;

                    if (existingItems != null)
                    {
                        var toRetrieve = new HashSet<string>(existingItems.Cast<string>());
                        var nonExisting = l2items.Except(toRetrieve).Cast<string>().ToArray();

                        if (nonExisting != null && nonExisting.Length > 0)
                        {
                            Synchronize(nonExisting, _syncCache.CacheId, DependencyStatus.UnChanged);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _context.NCacheLog.Error( "DatasetCacheSyncManager.ResyncCacheAfterNodeLeave", e.ToString());
            }
            finally
            {
                //Resetting latch
                _syncLatch.SetStatusBit(SYNCHRONIZED, SYNCING);
                if (this.Tracer.IsInfoEnabled)
                {
                    this.Tracer.InfoLog("ResyncCacheAfterNodeLeave", $"[items removed: {itemsRemoved} time_taken(ms): {stopWatch.Elapsed.TotalMilliseconds}]");
                }
                _context.NCacheLog.CriticalInfo( "DatasetCacheSyncManager.ResyncCacheAfterNodeLeave", "Data resyncing job ended.");

                _syncInProgress = false;
            }
        }

        /// <summary>
        /// Reloads datasets whose status is UnSync. For each such type it waits for
        /// READY_FOR_SYNCING, marks it Syncing and re-reads its keys. Chunk by chunk it fetches
        /// only the keys missing locally, and after the last chunk it marks the type Synchronized.
        /// An Evicting, UnSync or Loading status seen before a chunk ends the whole task, while a
        /// failure is logged and puts the type back to UnSync so a later poll retries it. After a
        /// Synchronized type the loop asks CanResync and stops when there is no room; the finally
        /// clears _reloadInsyncTypesTask.
        /// </summary>
        private void CheckAndReloadInsyncType()
        {
            try
            {
                foreach (var dataTypePair in _syncCacheRefDataSets)
                {
                    var dataType = dataTypePair.Key;


                    // The chunk bounds are declared per type, so each type's chunking starts at
                    // zero.
                    int start = 0;
                    int end = this._keysInOneChunk;

                    byte status;
                    // Status snapshot of the pair being enumerated, read under the reader lock.
                    _refDataSetsLock.AcquireReaderLock(Timeout.Infinite);
                    try
                    {
                        status = dataTypePair.Value;
                    }
                    finally
                    {
                        _refDataSetsLock.ReleaseReaderLock();
                    }


                    if (status == DatasetCacheSyncManager.UnSync)
                    {
                        try
                        {
                            //If still loading or syncing, wait
                            _syncLatch.WaitForAll(READY_FOR_SYNCING);
                            Context.NCacheLog?.CriticalInfo("DatasetCacheSyncManager.CheckAndReloadInsyncType()", "Resyncing started for data-type : " + dataType + ".");
                            // If the type has become Evicting in the meantime, UpdateStatus
                            // refuses the Syncing value and the status check on the first chunk
                            // halts the task.
                            UpdateStatus(dataType, Syncing);
                            IDictionary<string, IList<string>> refKeysLists = _syncCache.GetDatasetsKeys(_context.NCacheLog);

                            int totalKeys = 0;
                            int itemsAdded = 0;
                            if(refKeysLists.ContainsKey(dataType))
                                totalKeys = refKeysLists[dataType].Count;
                            
                            // Chunk trace: 120 keys in chunks of 50 gives [0,50), [50,100), then
                            // end is cut to 120 for [100,120); itemsAdded reaches 120 with end
                            // equal to totalKeys, so the type is marked Synchronized. A type with
                            // no keys skips the loop.
                            while (totalKeys > 0)
                            {
                                if (totalKeys < end)
                                {
                                    end = totalKeys;
                                }
                                int index = 0;
                                string[] keys = new string[end - start];
                                for (int j = start; j < end; j++)
                                {
                                    keys[index] = refKeysLists[dataType][j];
                                    ++index;
                                }
                                
                                _refDataSetsLock.AcquireReaderLock(Timeout.Infinite);
                                try
                                {
                                    // Loading is checked too, so a type the startup load has
                                    // claimed is left to that load.
                                    if (_syncCacheRefDataSets[dataType] == Evicting || _syncCacheRefDataSets[dataType] == UnSync  || _syncCacheRefDataSets[dataType] == DatasetCacheSyncManager.Loading)
                                    {
                                        Context.NCacheLog?.CriticalInfo("DatasetCacheSyncManager.CheckAndReloadInsyncType()", "Resyncing halted for data-type : " + dataType);

                                        return;
                                    }
                                }
                                finally
                                {
                                    _refDataSetsLock.ReleaseReaderLock();
                                }
                                _syncLatch.WaitForAll(READY_FOR_SYNCING);
                                var count = keys.Length;
                                //filtering keys which already exists in local cache
                                var result = _cache.Contains(keys.ToList(), new OperationContext());
                                var existingItems = result["items-found"] as System.Collections.ArrayList;

                                if (existingItems != null)
                                {
                                    var toRetrieve = new HashSet<string>(existingItems.Cast<string>());
                                    keys = keys.Except(toRetrieve).Cast<string>().ToArray();
                                }


                                if (keys != null && keys.Length > 0)
                                {
                                    Synchronize(keys, _syncCache.CacheId, DependencyStatus.UnChanged);
                                }

                                itemsAdded +=  count;

                                if (end == totalKeys && itemsAdded == totalKeys)
                                {
                                    UpdateStatus(dataType, Synchronized);
                                    Context.NCacheLog?.CriticalInfo("DatasetCacheSyncManager.CheckAndReloadInsyncType()", "Resyncing completed for data-type : " + dataType + ".");
                                    break;
                                }
                                start = end;
                                end = end + this._keysInOneChunk;

                            }
                        }
                        catch (Exception ex)
                        {
                            // Putting the type back to UnSync makes it count for the next poll's
                            // check, which starts a new reload task.
                            Context.NCacheLog?.Error("DatasetCacheSyncManager.CheckAndReloadInsyncType()", ex.Message);
                            UpdateStatus(dataType, UnSync);
                        }
                    }

                    //Giving priority to in-sync data type update
                    _refDataSetsLock.AcquireReaderLock(Timeout.Infinite);
                    try
                    {
                        // Types that aren't Synchronized move on to the next type; the CanResync
                        // check below runs only after a Synchronized one, and a false answer ends
                        // the task.
                        if (dataTypePair.Value != DatasetCacheSyncManager.Synchronized)
                        {
                            continue;
                        }
                    }
                    finally
                    {
                        _refDataSetsLock.ReleaseReaderLock();
                    }

                    this._hasResyncSpace = Context.CacheRoot.IndexedLocalCache.CacheStore.CanResync(this._dataReloadThreshold);
                    if (!_hasResyncSpace)
                        return;
                }
            }
            finally
            {
                _reloadInsyncTypesTask = null;
            }
        }

        /// <summary>
        /// Method to determine if any type is in Sync with runtime,to start a new Reload task in a Poll,
        /// if one in the list is still in sync from the previous poll task.The Poll Task will start a new Reload task
        /// </summary>
        private bool isAnyTypeInSync()
        {
            // Returns true as soon as any dataset status is UnSync, taking the reader lock for
            // each entry; it returns false when none is, including for an empty map.
            foreach (var dataTypePair in _syncCacheRefDataSets)
            {
                _refDataSetsLock.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    if (dataTypePair.Value == UnSync)
                    {
                        return true;
                    }
                }
                finally
                {
                    _refDataSetsLock.ReleaseReaderLock();
                }
              
            }
            return false;
        }

        /// <summary>
        /// Detects a restart of the clustered cache. Polls that report FirstPollCall are counted,
        /// and the first one is taken as the initial connection. From the second one on, the type
        /// map is compared, the dataset list is re-read with every type reset to Synchronized, the
        /// local cache is cleared and a fresh startup load is started. A null or false argument
        /// does nothing.
        /// </summary>
        public void CheckAndResyncOnCacheRestart(bool? firstPollCall)
        {
            if (firstPollCall == true)
            {
                // Example: the first poll after start reports FirstPollCall and brings the counter
                // to 1, which is ignored; the next such poll brings it to 2 and triggers the
                // reload.
                _firstPollCallCounter = ++_firstPollCallCounter;

                if (_firstPollCallCounter > 1)
                {
                    try
                    {
                        if (this.Tracer.IsCriticalEnabled)
                        {
                            this.Tracer.CacheRestartEvent(_syncCache.CacheId, "");
                        }
                        _context.NCacheLog.CriticalInfo( "DatasetCacheSyncManager.CheckAndResyncOnCacheRestart", "Clustered Cache restarted. Resyncing job started.");

                        _syncInProgress = true;

                        CompareTypeMapInfoWithL2();
                        RefDatasets refDatasets = _syncCache.GetClientRefDatasets();
                        if (refDatasets != null)
                        {
                            this._disableL2FallbackOnMiss = refDatasets.DisableL2FallbackOnMiss;
                            _refDataSetsLock.AcquireWriterLock(Timeout.Infinite);
                            try
                            {                  
                                foreach (RefDataset refDataset in refDatasets.RefDataset)
                                {
                                    _syncCacheRefDataSets[refDataset?.TypeName] = DatasetCacheSyncManager.Synchronized;
                                }
                            }
                            finally
                            {
                                _refDataSetsLock.ReleaseWriterLock();
                            }
                        }

                        // Clearing before the new load leaves the local cache without any dataset
                        // items until the load refills them; _isLoadingCompleted is cleared so
                        // Poll starts this load again if it fails.
                        _cache.Clear();
                        _isLoadingCompleted = false;
                        _startupLoadingTask = Task.Factory.StartNew(() => this.LoadDataOnStart());
                    }
                    catch (Exception e)
                    {
                        _context.NCacheLog.Error( "DatasetCacheSyncManager.CheckAndResyncOnCacheRestart", e.ToString());
                    }
                    finally
                    {
                        _context.NCacheLog.CriticalInfo( "DatasetCacheSyncManager.CheckAndResyncOnCacheRestart", "Resyncing job ended.");

                        _syncInProgress = false;
                    }
                }
            }
        }


        /// <summary>
        /// Stops the manager. It clears _poll so the poll loop ends after its current pass,
        /// disposes the sync cache and drops pending touches. It then interrupts both threads,
        /// which leave their loops on ThreadInterruptedException. The reference to the startup load
        /// task is dropped, and errors while interrupting are swallowed.
        /// </summary>
        public void Dispose()
        {
            _poll = false;
            _syncCache.Dispose();
            if (_keysToBeTouched != null)
            {
                _keysToBeTouched.Clear();
            }

            try
            {
                if (this._pollingThread != null)
                {
                    this._pollingThread.Interrupt();
                    this._pollingThread = null;
                }

                if (this._startupLoadingTask != null)
                {
                    this._startupLoadingTask = null;
                }
            }
            catch (Exception) { }

            try
            {
                if (_touchThread != null && _touchThread.IsAlive)
                {
                    this._touchThread.Interrupt();
                    this._touchThread = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Poll loop. Before each pass it waits on _pollLockObj for up to _pollingInterval seconds
        /// unless _version changed since the last pass. It then keeps at least one second since the
        /// previous poll and calls Poll, passing whether the wait ended with a pulse. timestamp
        /// starts at -1, so the first pass runs without waiting unless _version is also -1.
        /// </summary>
        private void PollThread()
        {
            try
            {
                long timestamp = -1;
                while (_poll == true)
                {
                    try
                    {
                        bool pollCall = true;

                        lock (_pollLockObj)
                        {
                            if (timestamp == _version)
                                pollCall = Monitor.Wait(_pollLockObj, _pollingInterval * 1000);
                        }

                        TimeSpan tt = DateTime.Now - _lastPoll;
                        // Example: if the previous poll started 300 ms ago the thread sleeps 700
                        // ms more; a gap of a second or more skips the sleep.
                        if (tt.TotalMilliseconds < 1000)
                        {
                            Thread.Sleep((int)(1000 - tt.TotalMilliseconds));
                        }

                        _lastPoll = DateTime.Now;
                        timestamp = _version;
                        Poll(pollCall);
                    }
                    catch (ThreadAbortException)
                    {
                        break;
                    }
                    catch (ThreadInterruptedException)
                    {
                        break;
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        // Thread.Sleep throws this for a negative timeout other than -1; resetting
                        // _lastPoll to now gives the next pass a fresh baseline, and the loop
                        // continues.
                        _lastPoll = DateTime.Now;
                        _context.NCacheLog.Error("DatasetCacheSyncManager.PollThread", "Exception at Poll task(Temp): " + ex);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Other errors are logged and the loop goes on; an abort, an interrupt or
                        // _poll turning false ends the thread.
                        _context.NCacheLog.Error("DatasetCacheSyncManager.PollThread", "Exception at Poll task: " + ex);
                    }
                }
            }
            catch (ThreadAbortException) { }
            catch (ThreadInterruptedException) { }
        }

        /// <summary>
        /// Polls only when a sync cache exists and the callback type is pull-based, the value the
        /// constructor sets.
        /// </summary>
        private void Poll(bool isNotifiedPoll)
        {
            if (_syncCache != null)
            {
                if (this._callbackType == CallbackType.PullBasedCallback)
                {
                    Poll(_syncCache.CacheId, isNotifiedPoll);
                }
            }
        }

        /// <summary>
        /// One poll pass: wait for the latch, call the sync cache and move the latch by
        /// state-transfer status. It starts the startup load on the first result, starts a reload
        /// of UnSync types when the store has room, checks for a cluster restart, restarts an
        /// unfinished startup load and applies the changed keys. The counts stay at -1 in the trace
        /// when the poll returned nothing or threw before they were read.
        /// </summary>
        private void Poll(string cacheId, bool isNotifiedPoll)
        {
            if (_syncCache != null)
            {
                Stopwatch timer = Stopwatch.StartNew();
                int itemsAdded = -1;
                int itemsUpdated = -1;
                int itemsRemoved = -1;

                try
                {
                    if(this.Tracer.IsDebugEnabled)
                        this.Tracer.PollStart("FromClientCache", $"[notified: {isNotifiedPoll}]");

                    // The pass goes on only when the latch holds PREPARING_FOR_SYNCING or
                    // SYNCHRONIZED.
                    _syncLatch.WaitForAny(PREPARING_FOR_SYNCING | SYNCHRONIZED);
                    timer = Stopwatch.StartNew();
                    var result = _syncCache.Poll(isNotifiedPoll, this._pollId);

                    if (result != null)
                    {
                        // During state transfer the latch is set to PREPARING_FOR_SYNCING, and
                        // loading and resync wait for READY_FOR_SYNCING; when the transfer ends
                        // the latch returns to READY_FOR_SYNCING. The IsAnyBitsSet checks make
                        // each switch, and its log line, happen once per transition.
                        if (result.IsInStateTransfer)
                        {
                            if (!_syncLatch.IsAnyBitsSet(PREPARING_FOR_SYNCING))
                            {
                                _syncLatch.SetStatusBit(PREPARING_FOR_SYNCING, READY_FOR_SYNCING);
                                if(_context.NCacheLog.IsInfoEnabled)_context.NCacheLog.Info("Cluster is in state transfer");
                                if(this.Tracer.IsDebugEnabled)
                                    this.Tracer.PollStart("FromClientCache", "[_syncLatch : PREPARING_FOR_SYNCING]");
                            }
                        }
                        else
                        {
                            if (!_syncLatch.IsAnyBitsSet(READY_FOR_SYNCING))
                            {
                                _syncLatch.SetStatusBit(READY_FOR_SYNCING, PREPARING_FOR_SYNCING);
                                if(_context.NCacheLog.IsInfoEnabled)_context.NCacheLog.Info("Cluster is not in state transfer");
                                if(this.Tracer.IsDebugEnabled)
                                    this.Tracer.PollStart("FromClientCache", "[_syncLatch : READY_FOR_SYNCING]");
                            }
                        }

                        // Counts used by the trace lines written after the poll.
                        itemsAdded = result.AddedKeys.Count;
                        itemsUpdated = result.UpdatedKeys.Count;
                        itemsRemoved = result.RemovedKeys.Count;

                        // The startup load is launched after the latch switch above, so its wait
                        // for READY_FOR_SYNCING can pass when the cluster is not in state
                        // transfer.
                        if (this._loadData)
                        {
                            _startupLoadingTask = Task.Factory.StartNew(() => this.LoadDataOnStart());
                            this._loadData = false;
                        }
                    }


                    //Check previous prep task status if completed then reload A new task
                    if (this.isAnyTypeInSync())
                    {
                        // A reload of UnSync types starts only when CanResync accepts
                        // _dataReloadThreshold and no earlier reload task is still running.
                        this._hasResyncSpace = Context.CacheRoot.IndexedLocalCache.CacheStore.CanResync(this._dataReloadThreshold);
                        if (this._hasResyncSpace)
                        {
                            //Reload in-sync types
                            if (this._reloadInsyncTypesTask == null || this._reloadInsyncTypesTask.IsCompleted)
                            {
                                this._reloadInsyncTypesTask = Task.Factory.StartNew(() => this.CheckAndReloadInsyncType());
                            }
                        }
                    }


                    // Runs even when the poll returned null; a null result passes null and the
                    // restart check does nothing.
                    CheckAndResyncOnCacheRestart(result?.FirstPollCall);

                    // A startup load that finished without setting _isLoadingCompleted, for
                    // example after an exception, is started again here.
                    if (this._startupLoadingTask != null && this._startupLoadingTask.IsCompleted && !this._isLoadingCompleted)
                    {
                        this._startupLoadingTask = Task.Factory.StartNew(() => this.LoadDataOnStart());
                    }

                    // Applies this poll's changes through the listener; a null result is ignored
                    // there.
                    UpdateSyncData(_syncCache.CacheId, result);
                    if (_context.NCacheLog.IsInfoEnabled && (result?.UpdatedKeys?.Count + result?.RemovedKeys?.Count + result?.AddedKeys?.Count) > 0)
                    {
                        _context.NCacheLog.Info("DatasetCacheSyncManager.Poll", result.AddedKeys.Count + result.UpdatedKeys.Count + result.RemovedKeys.Count + " updates are fetched as a result of polling.");
                    }
                }
                catch (Exception ex)
                {
                    // A connection failure wrapped as the inner exception is logged with a short
                    // message; other errors go to the trace in full and to the log as their
                    // message.
                    if (ex.InnerException is Runtime.Exceptions.ConnectionException)
                    {
                        if (this.Tracer.IsErrorEnabled)
                        {
                            this.Tracer.ErrorLog("Poll", "No server is available to process the request.");
                        }
                        if (_context.NCacheLog != null) _context.NCacheLog.Error("DatasetCacheSyncManager.Poll", "No server is available to process the request.");
                    }
                    else

                    {
                        if (this.Tracer.IsErrorEnabled)
                        {
                            this.Tracer.ErrorLog("Poll", ex.ToString());
                        }
                        if (_context.NCacheLog != null) _context.NCacheLog.Error("DatasetCacheSyncManager.Poll", ex.Message);
                    }
                }
                finally
                {
                    // The poll id advances after every attempt, successful or not, and the next
                    // Poll call sends the new value.
                    this._pollId++;
                }

                if (this.Tracer.IsDebugEnabled) this.Tracer.PollStop("FromClientCache", $"[adds:{itemsAdded} , updates: {itemsUpdated} , removed: {itemsRemoved} , time_taken(ms): {timer.Elapsed.TotalMilliseconds} , pollId {this._pollId}]");
                if(this.Tracer.IsInfoEnabled)
                    this.Tracer.Poll("FromClientCache", $"[adds:{itemsAdded} , updates: {itemsUpdated} , removed: {itemsRemoved} , time_taken(ms): {timer.Elapsed.TotalMilliseconds}]");
            }
            else
            {
                if (_context.NCacheLog != null) _context.NCacheLog.Error("DatasetCacheSyncManager.Poll", string.Format(" Synch cache is Null {0}", cacheId));
            }
        }

        /// <summary>
        /// Reads one item from the sync cache. The expiration outputs are reset to the
        /// no-expiration sentinels first, so values left from the caller never survive the call. It
        /// returns null with typeName cleared when the item or the sync cache is null or the read
        /// throws, and an interrupt is swallowed without logging.
        /// </summary>
        private object GetItemFromSyncCache(CacheSyncManager.SyncItem item, ref ulong version, ref BitSet flag,ref DateTime absoluteExpiration, ref TimeSpan slidingExpiration, ref long  size, ref string group, ref string subGroup, ref Hashtable queryInfo, ref Dependency.CacheDependency cacheDependency, ref ResyncOptions resyncOptions, ref Runtime.CacheItemPriority priority, ref string typeName)
        {
            if (item != null && _syncCache != null)
            {
                try
                {
                    absoluteExpiration = DateTime.MaxValue.ToUniversalTime();
                    slidingExpiration = TimeSpan.Zero;
                    return _syncCache.Get((string)item.Key, ref version, ref flag,ref absoluteExpiration,ref slidingExpiration, ref size, ref group, ref subGroup, ref queryInfo, ref cacheDependency, ref resyncOptions, ref priority, ref typeName);
                }
                catch (ThreadInterruptedException)
                {
                }
                catch (Exception ex)
                {
                    _context.NCacheLog.Error( "DatasetCacheSyncManager.GetItemFromSyncCache", ex.ToString());
                }
            }
            typeName = null;
            return null;
        }

        /// <summary>
        /// Removes one key from the local cache with a pooled operation context that ignores size
        /// limits; a null local cache does nothing, and failures are logged, not thrown.
        /// </summary>
        private void RemoveSyncItem(CacheSyncManager.SyncItem item)
        {
            if (_cache != null)
            {
                try
                {
                    OperationContext operationContext = null;
                    try
                    {
                        operationContext = OperationContext.CreateAndMarkInUse(_context.TransactionalPoolManager, 26, OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                        operationContext.Add(OperationContextFieldName.IgnoreCacheSizeLimits, true);
                        _cache.Remove(item.Key, operationContext);
                    }
                    finally
                    {
                        MiscUtil.ReturnOperationContextToPool(operationContext, _context.TransactionalPoolManager);
                    }                    
                }
                catch (Exception ex)
                { 
                    _context.NCacheLog.Error( "DatasetCacheSyncManager.RemoveSyncItem", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Turns a poll result into listener calls: added and updated keys go out together in one
        /// SyncItemUpdated call, and each removed key gets its own SyncItemRemoved call. The
        /// "$$CacheClear$$" marker among the updated keys calls CacheCleared instead of being
        /// added. Example: added {a}, updated {b, $$CacheClear$$}, removed {c} gives CacheCleared,
        /// then SyncItemUpdated([a, b]), then SyncItemRemoved(c).
        /// </summary>
        private void UpdateSyncData(string cacheId, PollingResult result)
        {
            if (_listener != null && result != null)
            {
                List<string> updates = new List<string>();
                foreach (string key in result.AddedKeys)
                {
                    updates.Add(key);
                }

                foreach(string key in result.UpdatedKeys)
                {
                    if(key.Equals("$$CacheClear$$"))
                    {
                        _listener.CacheCleared();
                    }
                    else
                    {
                        updates.Add(key);
                    }
                }

                if (_listener != null && updates.Count > 0)
                {
                    _listener.SyncItemUpdated(updates.ToArray());
                }

                foreach (string key in result.RemovedKeys)
                {
                    _listener.SyncItemRemoved(key);
                }
            }
        }

        #region /       ICacheSyncManager       /

        /// <summary>
        /// Records a key for the next touch batch; repeated calls for one key before the batch is
        /// sent collapse into one entry.
        /// </summary>
        public void AddToTouch(string key)
        {
            lock (_touchLock)
            {
                _keysToBeTouched[key] = null;
            }
        }

        /// <summary>
        /// Every _touchInterval ms sends the keys collected since the last pass; an interrupt from
        /// Dispose ends the loop, while other errors are logged and the loop goes on.
        /// </summary>
        private void TouchThread()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        System.Threading.Thread.Sleep(_touchInterval);
                        Touch();
                    }
                    catch (ThreadAbortException)
                    {
                        break;
                    }
                    catch (ThreadInterruptedException)
                    {
                        break;
                    }
                    catch (Exception e)
                    {
                        _context.NCacheLog.Error("DatasetCacheSyncManager.TouchThread", "Exception at Touch task: " + e);
                    }
                }
            }
            catch (ThreadAbortException) { }
            catch (ThreadInterruptedException) { }
        }
        /// <summary>
        /// Sets a dataset's status under the writer lock and mirrors it onto the type's attribute
        /// index, which is flagged synced only for Synchronized. A request for Syncing is ignored
        /// while the type is Evicting, so the Evicting mark stays and CheckAndReloadInsyncType
        /// halts on it. On any exception it sleeps one second and calls itself again;
        /// ReaderWriterLock lets the same thread take the writer lock again, and each acquire is
        /// released in its own finally.
        /// </summary>
        public void UpdateStatus(string type, byte status)
        {
            _refDataSetsLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!(status == Syncing && _syncCacheRefDataSets[type] == Evicting))
                {
                    Context.NCacheLog?.Info("DatasetCacheSyncManager.UpdateStatus()", "Type : " + type + ", status : " + StatusToString(status) + "  updated.");
                    _syncCacheRefDataSets[type] = status;
                    AttributeIndex index = _cache.IndexedLocalCache.IndexManager
                        ?.IndexMap[type] as
                        AttributeIndex;
                    if (index != null)
                        index.IsDataTypeSynced = status == Synchronized ? true : false;
                }
            }
            catch
            {
                System.Threading.Thread.Sleep(1000);
                UpdateStatus(type,status);;
            }
            finally
            {
                _refDataSetsLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Names for the status values 0–4, matching the static fields above; any other value gives
        /// an empty string.
        /// </summary>
        private string StatusToString(byte status)
        {
            switch (status)
            {

                case 0: return "UnSync";
                case 1: return "Syncing";
                case 2: return "Synchronized";
                case 3: return "Evicting";
                case 4 : return "Loading";

                default:return string.Empty;
            }
        }

        /// <summary>
        /// Takes a snapshot of the pending keys under _touchLock and clears the set, then sends the
        /// snapshot outside the lock, so AddToTouch is not held up by the remote call. The count
        /// check before the lock only skips empty passes early, and keys added after the snapshot
        /// wait for the next pass.
        /// </summary>
        private void Touch()
        {
            if (_syncCache != null)
            {
                try
                {
                    if (_keysToBeTouched.Count > 0)
                    {
                        if (this.Tracer.IsDebugEnabled)
                        {
                            this.Tracer.DebugLog("Touch", "touch command for " + _keysToBeTouched.Count + " items");
                        }

                        List<string> keys = null;
                        lock (_touchLock)
                        {
                            keys = new List<string>(_keysToBeTouched.Keys);
                            _keysToBeTouched.Clear();
                        }

                        _syncCache.PerformTouch(keys);
                    }
                }
                catch (Exception ex)
                {
                    _context.NCacheLog.Error("DatasetCacheSyncManager.Touch", "Exception: " + ex);
                }
            }
        }

        #endregion
    }
}
