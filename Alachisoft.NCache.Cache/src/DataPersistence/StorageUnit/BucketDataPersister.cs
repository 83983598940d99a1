/*
 * Each instance manages the persistence of one bucket. It sorts queued operations into three
 * handlers: key-based items, data-type items, and a pending bucket clear. It gives each operation
 * a rising id and keeps a running byte total that it also reports to a shared size observer.
 * PersistData returns an unstarted task that runs PersistInternal; that method applies the clear,
 * checks for a pause, then writes key-based and data-type operations and issues a queue sync token
 * when something was written. Loading is a two-step sequence: RequestLoading sets Loading and a
 * fresh cancellation source under a lock, then LoadBucketData reads rows back into the cache
 * through the observer, with retries. Four latches hold the persistence, pause, load and transfer
 * states that these paths test and wait on.
 */
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.Serialization;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    /// <summary>
    /// The key-based persister, the data-type persister, the clear handler and the queue sync
    /// transmitter are all built with this instance as an argument, so their callbacks come back to
    /// it.
    /// </summary>
    internal class BucketDataPersister : IBucketPersistenceHandler, IDisposable, IPersistenceQueueSizeObserver
    {
        private int _bucketId;
        private PersistenceConfiguration _configuration = null;
        private ILogger _logger = null;

        private IDataPersistenceObserver _persistenceObserver = null;
        private IBucketPersistenceOperationsHandler _keyBasedOpsPersister = null;
        private IBucketPersistenceOperationsHandler _dataTypeOpsPersister = null;
        private BucketClearOperationHandler _clearOpHandler = null;

        private IPersistenceQueueSizeObserver _queueSizeObserver = null;
        private Alachisoft.NCache.Cache.DataPersistence.Statistics.IPersistenceStatisticsCounter _persistenceStatsCounter = null;
        
        private ISyncBucketQueueTransmitter _queueSyncHandler = null;
        private SyncBucketQueueReceiver _syncBucketQueueReceiver = null;

        /// <summary>
        /// Starts at long.MinValue so the first Interlocked.Increment gives long.MinValue + 1 and
        /// later ids keep rising; ClearBucketData relies on this order when it drops queued
        /// operations up to an id.
        /// </summary>
        private long _operationId = long.MinValue;

        /// <summary>
        /// Holds the pause flags (NONE, PAUSE_REQUESTED, PAUSED). These are kept apart from
        /// _persistenceStateLatch, which records whether a batch is RUNNING, EXECUTING_AUTO or
        /// IDLE.
        /// </summary>
        private Alachisoft.NCache.Common.Threading.Latch _persistenceThreadStateLatch = new Alachisoft.NCache.Common.Threading.Latch(PersistenceThreadStates.NONE);
        private Alachisoft.NCache.Common.Threading.Latch _loadStateLatch = new Alachisoft.NCache.Common.Threading.Latch(BucketLoadState.NONE);
        /// <summary>
        /// Cancelled by CancelBucketLoadingTask and replaced by RequestLoading before each load, so
        /// a cancel aimed at an earlier load does not stop the next one.
        /// </summary>
        private CancellationTokenSource _loadingTaskCancellationSource = new CancellationTokenSource();
        /// <summary>
        /// Created with the Latch default status; afterwards only DATA_RECEIVING, IDLE and RECEIVED
        /// are written through TransferState.
        /// </summary>
        private Alachisoft.NCache.Common.Threading.Latch _transferStateLatch = new Alachisoft.NCache.Common.Threading.Latch();
        private Alachisoft.NCache.Common.Threading.Latch _persistenceStateLatch = new Alachisoft.NCache.Common.Threading.Latch(PersistenceThreadStates.IDLE);
        /// <summary>
        /// Sum of the Size of every operation queued here, changed only under _sizeSyncLock;
        /// Dispose subtracts whatever remains from the shared observer.
        /// </summary>
        private long _inMemorySize;
        private readonly object _sizeSyncLock = new object();

        /// <summary>
        /// Only RUNNING, IDLE, PAUSED and EXECUTING_AUTO are written here. Any other value is
        /// ignored.
        /// </summary>
        public byte PersistenceState
        {
            get { return _persistenceStateLatch.Status.Data; }
            set
            {
                // Values outside the four listed states fall through without touching the latch.
                if (value == PersistenceThreadStates.RUNNING ||
                    value == PersistenceThreadStates.EXECUTING_AUTO ||
                    value == PersistenceThreadStates.IDLE ||
                    value == PersistenceThreadStates.PAUSED)
                {
                    var currentState = _persistenceStateLatch.Status.Data;

                    // Writing the current value again is skipped, so the latch is not updated.
                    if (currentState == value)
                    {
                        return;
                    }

                    // The current value is passed as the bit to replace, so only one state is held
                    // at a time.
                    _persistenceStateLatch.SetStatusBit(value, currentState);
                }
            }
        }

        private byte TransferState
        {
            get { return _transferStateLatch.Status.Data; }
            set
            {
                // Same filter-and-replace pattern as PersistenceState, limited to the three
                // transfer states.
                if (value == BucketTransferState.DATA_RECEIVING ||
                    value == BucketTransferState.IDLE ||
                    value == BucketTransferState.RECEIVED)
                {
                    var currentState = _transferStateLatch.Status.Data;

                    if (currentState == value)
                    {
                        return;
                    }

                    _transferStateLatch.SetStatusBit(value, currentState);
                }
            }
        }

        private byte LoadStatus
        {
            get { return _loadStateLatch.Status.Data; }
            set
            {
                // Accepted values are Loading, Cancelled, Failed, NONE, RUNNING and LOADED. For
                // example, Loading fails the outer test and skips the inner check, while a value
                // outside all six reaches the inner return and is dropped.
                if (value != BucketLoadState.Loading &&
                    value != BucketLoadState.Cancelled &&
                    value != BucketLoadState.Failed)
                {
                    if (value != BucketLoadState.NONE &&
                    value != BucketLoadState.RUNNING &&
                    value != BucketLoadState.LOADED)
                    {
                        return;
                    }
                }
               
                {
                    var currentState = _loadStateLatch.Status.Data;

                    if (currentState == value)
                    {
                        return;
                    }

                    _loadStateLatch.SetStatusBit(value, currentState);
                }
            }
        }

        public int BucketId { get { return _bucketId; } }

        /// <summary>
        /// Only the key-based persister is consulted; data-type rows are not checked here.
        /// </summary>
        public bool IsDataPresent { get { return _keyBasedOpsPersister.IsDataPresent; } }

        public long PersistenceQueueCount
        {
            get
            {
                // Sums pending work across the three handlers, counting any handler that is null
                // as zero; the clear handler adds its Count.
                return (_keyBasedOpsPersister != null ? _keyBasedOpsPersister.PersistenceQueueCount : 0)
                    + (_dataTypeOpsPersister != null ? _dataTypeOpsPersister.PersistenceQueueCount : 0)
                    + (_clearOpHandler != null ? _clearOpHandler.Count : 0);
            }
        }

        /// <summary>
        /// Dereferences persistenceObserver right away, so it must not be null. Whether the
        /// transmitter and receiver exist is decided here and fixed for the object's lifetime.
        /// </summary>
        public BucketDataPersister(int bucketId, PersistenceConfiguration persistenceConfiguration,
            ICacheDataHandler cacheDataHandler,
            IDataPersistenceObserver persistenceObserver,
            IPersistenceQueueSizeObserver queueSizeObserver,
            Alachisoft.NCache.Cache.DataPersistence.Statistics.IPersistenceStatisticsCounter persistenceStatsCounter,
            bool isStartingAsMirror,
            ILogger logger)
        {
            this._bucketId = bucketId;
            this._persistenceObserver = persistenceObserver;
            this._queueSizeObserver = queueSizeObserver;
            this._persistenceStatsCounter = persistenceStatsCounter;
            _keyBasedOpsPersister = new BucketKeyBasedOpsPersister(bucketId, persistenceConfiguration,
                cacheDataHandler, persistenceObserver, this, logger);
            _dataTypeOpsPersister = new BucketDataTypeOpsPersister(bucketId, persistenceConfiguration,
                cacheDataHandler, persistenceObserver, this, logger);
            _clearOpHandler = new BucketClearOperationHandler(this);

            this._configuration = persistenceConfiguration;
            this._logger = logger;

            // Only a node responsible for queue sync gets a transmitter; on other nodes each
            // _queueSyncHandler call is a null-conditional no-op and returns no mark or token.
            if (_persistenceObserver.IsResponsibleForQueueSync)
            {
                _queueSyncHandler = new SyncBucketQueueTransmitter(_bucketId, _persistenceObserver, this, _logger);
            }

            // The receiver exists only when starting as a mirror; AddQueueMark, AddSyncToken and
            // ApplySyncToken do nothing without it.
            if (isStartingAsMirror)
            {
                _syncBucketQueueReceiver = new SyncBucketQueueReceiver(_bucketId);
            }
        }

        /// <summary>
        /// Routes by runtime type to the matching handler and then assigns the id. Afterwards it
        /// takes a queue mark if a transmitter exists and adds the size. The result is always
        /// marked successful; its QueueMark is null when there is no transmitter.
        /// </summary>
        public QueuePersistenceOpResult AddOperation(AbstractPersistenceOperation operation)
        {
            if (operation is CacheItemPersistenceOperation)
            {
                _keyBasedOpsPersister.AddOperation(operation);
            }
            else if (operation is DSPersistenceOperationBase)
            {
                _dataTypeOpsPersister.AddOperation(operation as DSPersistenceOperationBase);
            }
            else if (operation is ClearBucketDataOperation)
            {
                _clearOpHandler.AddOperation(operation as ClearBucketDataOperation);
            }

            // Interlocked keeps ids unique and increasing when several threads add operations at
            // once.
            operation.OperationId = Interlocked.Increment(ref _operationId);

            PersistenceQueueMark queueMark = null;
            _queueSyncHandler?.OnQueueEnqueue(out queueMark);
            // Negative sizes are ignored by IncrementQueueSizeBy, so they do not reduce the
            // running total.
            IncrementQueueSizeBy(operation.Size);
            return new QueuePersistenceOpResult()
            {
                IsOperationSuccessful = true,
                QueueMark = queueMark
            };
        }

        /// <summary>
        /// Three outcomes: null while a batch is already RUNNING, a completed null task when the
        /// bucket has been handed off (transfer IDLE), and otherwise a task created with new Task
        /// that has not been started, which the caller must Start. The check-and-set of
        /// EXECUTING_AUTO happens inside the lock.
        /// </summary>
        public Task<PersistedOperationsInfo> PersistData()
        {
            try
            {
                lock (this)
                {
                    if (PersistenceState == PersistenceThreadStates.RUNNING)
                    {
                        return null;
                    }

                    if (TransferState == BucketTransferState.IDLE)
                    {
                        return Task.FromResult<PersistedOperationsInfo>(null);
                    }

                    if (PersistenceState == PersistenceThreadStates.EXECUTING_AUTO)
                    {
                        return new Task<PersistedOperationsInfo>(() => { return ReturnNull(); });
                    }

                    // Setting EXECUTING_AUTO inside the same lock as the checks means a second
                    // caller arriving before the batch starts gets the ReturnNull task instead of
                    // a second PersistInternal.
                    PersistenceState = PersistenceThreadStates.EXECUTING_AUTO;
                }
                // The task is created outside the lock; once started, PersistInternal moves the
                // state to RUNNING and finally to IDLE.
                return new Task<PersistedOperationsInfo>(() => { return PersistInternal(); });
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void RemoveSafeDeletedRows()
        {
            _keyBasedOpsPersister.RemoveSafeDeletedRows();
        }

        /// <summary>
        /// Looks the key up in the key-based store. Type None is a plain item used as is. A Counter
        /// is merged with the data-type row for the same key. Any other type loads every data-type
        /// row of the bucket to fill in its value. The entry is then handed to the observer, and
        /// null is returned when the key is not found or the observer returns nothing.
        /// </summary>
        public LoadFromStoreResult LoadCacheEntry(string key)
        {
            LoadFromStoreResult result = null;
            try
            {
                DictionaryEntry keyValuePair = _keyBasedOpsPersister.LoadCacheEntry(key);
                if (keyValuePair.Value is IPersistedCacheEntry entry && entry.Type != PersistedEntryType.None)
                {
                    if (entry.Type == PersistedEntryType.Counter)
                    {
                        var counterKeyValuePair = _dataTypeOpsPersister.LoadCacheEntry(key);
                        keyValuePair = PersistenceLoadingUtil.GetCounterEntry(key, entry, counterKeyValuePair);
                    }
                    else
                    {
                        var eachDSLoadedInBucket = _dataTypeOpsPersister.LoadBucketData();
                        if (eachDSLoadedInBucket != null && eachDSLoadedInBucket.Count > 0)
                        {
                            keyValuePair = PersistenceLoadingUtil.PopulateValueInDataStructure
                                (keyValuePair.Key as string, keyValuePair.Value, eachDSLoadedInBucket, entry.Type);
                        }
                    }
                }
                if (keyValuePair.Key != null && keyValuePair.Value != null)
                {
                    var item = keyValuePair.Value as IPersistedCacheEntry;
                    if (item != null)
                    {
                        var insResult = _persistenceObserver.OnCacheEntryLoaded(_bucketId, keyValuePair.Key as string, item.GetEntry());
                        if (insResult != null)
                            result = new LoadFromStoreResult((insResult.Result == CacheInsResult.NeedsEviction), item.GetEntry());
                    }
                }
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Waits for a running load to leave RUNNING and for a running batch to reach IDLE. It then
        /// closes both persisters' connections; the clear handler is not touched.
        /// </summary>
        public void DisposeConnection()
        {
            if (LoadStatus == BucketLoadState.RUNNING)
            {
                WaitForLoadStatusUpdate(BucketLoadState.RUNNING);
            }

            if (PersistenceState == PersistenceThreadStates.RUNNING)
            {
                _persistenceStateLatch.WaitForAnyUpdated(PersistenceThreadStates.IDLE);
            }

            _keyBasedOpsPersister?.DisposeConnection();
            _dataTypeOpsPersister?.DisposeConnection();
            if (_logger != null && _logger.IsInfoEnabled) _logger?.Info("BDP(DisposeConnection)", "Connection disposed for bucket: " + _bucketId);
        }

        public void Dispose()
        {
            try
            {
                // Cancelling first makes a running load throw at its next token check and move to
                // Cancelled, so the wait below can finish.
                CancelBucketLoadingTask();

                if (LoadStatus == BucketLoadState.RUNNING)
                {
                    WaitForLoadStatusUpdate(BucketLoadState.RUNNING);
                }

                if (PersistenceState == PersistenceThreadStates.RUNNING)
                {
                    _persistenceStateLatch.WaitForStatusUpdate(PersistenceThreadStates.RUNNING);
                }

                // A bucket still this node's writes what it has queued before the queues go.
                if (TransferState != BucketTransferState.IDLE) PersistInternal();

                // Handlers are disposed only after the final flush above, which still needs their
                // queues.
                _keyBasedOpsPersister?.Dispose();
                _dataTypeOpsPersister?.Dispose();
                _clearOpHandler?.Dispose();

                // DecrementQueueSizeBy clamps the local total at zero, and the shared observer is
                // told the full remaining amount.
                DecrementQueueSizeBy(Interlocked.Read(ref _inMemorySize));

                if (_logger != null && _logger.IsInfoEnabled) _logger?.Info("BDP(Dispose)", "Bucket: " + _bucketId + " disposed, LoadStatus: " + BucketLoadState.ToString(LoadStatus));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Collects every queued operation, clear included, plus the matching keys, for state
        /// transfer. With moveData, the transfer state becomes IDLE first. From then on PersistData
        /// returns a completed null task and Dispose skips its final flush.
        /// </summary>
        public ArrayList GetOperationsToBePersisted(bool moveData, out ArrayList keysList)
        {
            keysList = new ArrayList();
            try
            {
                if (moveData)
                {
                    TransferState = BucketTransferState.IDLE;
                }

                // Waits for a running batch so the collected queues are not being written at the
                // same moment.
                if(PersistenceState == PersistenceThreadStates.RUNNING)
                {
                    _persistenceStateLatch.WaitForStatusUpdate(PersistenceThreadStates.RUNNING);
                }

                ArrayList operations = new ArrayList();

                operations.AddRange(_keyBasedOpsPersister.GetOperationsToBePersisted(moveData, out ArrayList objKeysList));
                operations.AddRange(_dataTypeOpsPersister.GetOperationsToBePersisted(moveData, out ArrayList dsKeysList));

                // The pending clear is added after the key-based and data-type operations, and it
                // adds no keys.
                if (_clearOpHandler.Operation != null)
                {
                    operations.Add(_clearOpHandler.Operation);
                }

                if (objKeysList != null)
                {
                    keysList.AddRange(objKeysList);
                }

                if (dsKeysList != null)
                {
                    keysList.AddRange(dsKeysList);
                }

                return operations;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Takes in operations received by state transfer and skips entries that are not
        /// AbstractPersistenceOperation. Each one goes through AddOperation, so it gets a new id on
        /// this node and is counted in the queue size.
        /// </summary>
        public void AddOperations(ArrayList operations)
        {
            if (operations != null && operations.Count > 0)
            {
                if(_logger.IsInfoEnabled) _logger.Info("SLU(AddOperations{State Transfer})", "Bucket: " + _bucketId + ", " + operations.Count + " operations will be added in result of state transfer.");
                foreach (var member in operations)
                {
                    if (member is AbstractPersistenceOperation operation)
                    {
                        AddOperation(operation);
                    }
                }
            }
        }

        public void OnBucketReceiveStarted()
        {
            if(_logger.IsInfoEnabled) _logger?.Info("BDP(OnBucketReceiveStarted)", "Bucket: " + _bucketId + " marked for receiving");
            // While DATA_RECEIVING is set, LoadBucketData waits and PersistInternal refuses to
            // write.
            TransferState = BucketTransferState.DATA_RECEIVING;
        }

        public void OnBucketReceived()
        {
            if (_persistenceObserver.IsResponsibleForQueueSync)
            {
                // The transmitter is given the current queue count before the state moves to
                // RECEIVED.
                _queueSyncHandler?.OnBucketReceived(PersistenceQueueCount);
            }

            // Setting RECEIVED releases a LoadBucketData blocked in WaitForAny(RECEIVED).
            TransferState = BucketTransferState.RECEIVED;
            if(_logger.IsInfoEnabled) _logger?.Info("BDP(OnBucketReceived)", "Bucket: " + _bucketId + " Transfer status: " + BucketTransferState.ToString(TransferState));
        }

        /// <summary>
        /// Locks the receiver's SyncRoot so a mark reaches all three handlers without interleaving
        /// with AddSyncToken. When AddSyncToken calls this method, the C# monitor lets the same
        /// thread enter again.
        /// </summary>
        public void AddQueueMark(PersistenceQueueMark queueMark)
        {
            if (_syncBucketQueueReceiver != null)
            {
                lock (_syncBucketQueueReceiver.SyncRoot)
                {
                    _clearOpHandler?.AddQueueMark(queueMark);
                    _keyBasedOpsPersister?.AddQueueMark(queueMark);
                    _dataTypeOpsPersister?.AddQueueMark(queueMark);
                }
            }
        }

        public void AddSyncToken(IPQueueSyncToken syncToken)
        {
            if (_syncBucketQueueReceiver != null)
            {
                lock (_syncBucketQueueReceiver.SyncRoot)
                {
                    // A periodic token carries a queue mark, which is placed into the queues
                    // before the token is stored.
                    if (syncToken.IsPeriodic)
                    {
                        AddQueueMark(syncToken.QueueMark);
                    }

                    _syncBucketQueueReceiver.AddSyncToken(syncToken);
                }
            }
        }

        /// <summary>
        /// First drops queued operations whose id is at most operationId, then clears the stored
        /// data of both persisters. The clear handler is left unchanged here.
        /// </summary>
        public void ClearBucketData(long operationId)
        {
            _keyBasedOpsPersister?.RemoveOperationsUptoId(operationId);
            _dataTypeOpsPersister?.RemoveOperationsUptoId(operationId);

            _keyBasedOpsPersister?.ClearData();
            _dataTypeOpsPersister?.ClearData();
        }

        public void CancelBucketLoadingTask()
        {
            if(_logger.IsInfoEnabled) _logger?.Info("BucketDataPersister", "Cancellation requested for: " + _bucketId + ", Load Status: " + BucketLoadState.ToString(LoadStatus));
            // The source may be null-checked here but is replaced by RequestLoading, so this
            // affects only the current or next load using the existing token.
            _loadingTaskCancellationSource?.Cancel();
            if(_logger.IsInfoEnabled) _logger?.Info("BucketDataPersister", "Bucket: " + _bucketId + " load status after cancellation, Load Status: " + BucketLoadState.ToString(LoadStatus));
        }

        /// <summary>
        /// Runs after RequestLoading returned true. Plain entries are inserted as they are read,
        /// while data-structure entries are buffered until their values are read from the data-type
        /// store. Returns false when the cache needs eviction, true when the load completes, and
        /// throws on cancellation or after the last retry. If LoadRetries is zero or less, the loop
        /// body never runs and the method returns true.
        /// </summary>
        public bool LoadBucketData()
        {
            if (TransferState == BucketTransferState.DATA_RECEIVING)
            {
                if(_logger.IsInfoEnabled) _logger?.Info("BDP(LoadBucketData)", "Waiting for bucket: " + _bucketId +
                      " to be completely received. Current status: " +
                     BucketTransferState.ToString(TransferState));

                // Blocks until OnBucketReceived sets RECEIVED, so rows are not read while the
                // bucket is still arriving.
                _transferStateLatch.WaitForAny(BucketTransferState.RECEIVED);
                if(_logger.IsInfoEnabled) _logger?.Info("BDP(LoadBucketData)", "bucket: " + _bucketId + " received eaiting over.");
            }
            var operationSettings = _configuration.PersistenceOperationSetting;
            int retryRemaining = operationSettings.LoadRetries;
            Runtime.DataPersistence.IDataReader<string, object> reader = null;
            Runtime.DataPersistence.IDataReader<string, object> dataStructureReader = null;
            while (retryRemaining > 0)
            {
                var transientFailure = false;
                try
                {
                    // RequestLoading normally supplies the source; this creates one only if none
                    // exists.
                    if (_loadingTaskCancellationSource == null)
                        _loadingTaskCancellationSource = new CancellationTokenSource();

                    var cancellationToken = _loadingTaskCancellationSource.Token;
                    // Checked before RUNNING is set, so a cancel requested earlier ends in
                    // Cancelled without any rows being read.
                    cancellationToken.ThrowIfCancellationRequested();

                    LoadStatus = BucketLoadState.RUNNING;

                    _persistenceObserver?.SetBucketLoadStatus(_bucketId, DataLoadState.Loading);

                    IDictionary<string, object> eachPersistedDSInBucket =
                        new Dictionary<string, object>();

                    reader = _keyBasedOpsPersister.GetBucketReader();

                    while (reader.MoveNext())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var row = reader.Current;
                        string key = row.Key;
                        IPersistedCacheEntry dbEntry = row.Value as IPersistedCacheEntry;
                        _persistenceStatsCounter.MsecPerPersistenceReadOpBeginSample();
                        // Type None rows are plain items and go straight into the cache; other
                        // types are held until the data-type rows are read.
                        if (dbEntry.Type == PersistedEntryType.None)
                        {
                            bool reloadNeeded = !InsertEntryInCache(key, dbEntry);
                            if (reloadNeeded)
                            {
                                // InsertEntryInCache has already set Failed and informed the
                                // observer, so this return skips the retry loop.
                                return false;
                            }
                        }
                        else
                        {
                            eachPersistedDSInBucket.Add(row.Key, row.Value);
                        }
                        _persistenceStatsCounter.MsecPerPersistenceReadOptEndSample();
                        // Update counters inside cache
                        _persistenceStatsCounter.IncrementPersistenceReadOpPerSec(1);
                        _persistenceStatsCounter.SetPersistenceLastReadTime();
                    }

                    IDictionary<string, object> eachLoadedDSInBucket =
                          new Dictionary<string, object>();
                    // Second pass reads the data-type store; its rows are matched to the buffered
                    // entries by PopulateValueInDataStructures.
                    dataStructureReader = _dataTypeOpsPersister.GetBucketReader();
                    while (dataStructureReader.MoveNext())
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var row = dataStructureReader.Current;
                        _persistenceStatsCounter.MsecPerPersistenceReadOpBeginSample();
                        eachLoadedDSInBucket.Add(row.Key, row.Value);
                        _persistenceStatsCounter.MsecPerPersistenceReadOptEndSample();

                        // Update counters inside cache
                        _persistenceStatsCounter.IncrementPersistenceReadOpPerSec(1);
                        _persistenceStatsCounter.SetPersistenceLastReadTime();
                    }

                    if (eachLoadedDSInBucket != null && eachLoadedDSInBucket.Count > 0)
                    {
                        PersistenceLoadingUtil.PopulateValueInDataStructures
                            (eachPersistedDSInBucket, eachLoadedDSInBucket, cancellationToken);
                    }

                    // Buffered data-structure entries are inserted only after their values have
                    // been filled in.
                    foreach (var entry in eachPersistedDSInBucket)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string key = entry.Key;
                        IPersistedCacheEntry dbEntry = entry.Value as IPersistedCacheEntry;
                        bool reloadNeeded = !InsertEntryInCache(key, dbEntry);
                        if (reloadNeeded)
                        {
                            return false;
                        }
                    }

                    // LOADED is set before the observer is told the bucket is fully loaded.
                    LoadStatus = BucketLoadState.LOADED;

                    _persistenceObserver?.OnBucketCompletelyLoaded(_bucketId);

                    return true;
                }
                catch (Exception ex)
                {
                    // A cancel is rethrown at once without a retry; the Cancelled state releases
                    // anyone waiting for the load to leave RUNNING.
                    if (ex is OperationCanceledException)
                    {
                        LoadStatus = BucketLoadState.Cancelled;
                        if(_logger.IsInfoEnabled) _logger?.Info("LoadBucketData", "Bucket: " + _bucketId + " loading operation cancelled.");
                        throw;
                    }

                    if(_logger.IsInfoEnabled) _logger?.Info("LoadBucketData", "Bucket: " + _bucketId + " loading failed due to " + ex.Message + ", so retrying. Retries remaining: " + retryRemaining);
                    // For example, with LoadRetries of 3: first failure leaves 2 and sleeps,
                    // second leaves 1, third reaches 0, sets Failed and rethrows, so three
                    // attempts run in all.
                    retryRemaining = retryRemaining - 1;
                    transientFailure = true;
                    if (retryRemaining == 0)
                    {
                        LoadStatus = BucketLoadState.Failed;
                        throw;
                    }
                }
                finally
                {
                    // A failure while disposing the readers uses up an attempt only if the body
                    // itself did not already fail, so one bad attempt is not counted twice.
                    try
                    {
                        reader?.Dispose();
                        dataStructureReader?.Dispose();
                    }
                    catch (Exception)
                    {
                        if (!transientFailure)
                            retryRemaining = retryRemaining - 1;

                        if (retryRemaining == 0)
                        {
                            LoadStatus = BucketLoadState.Failed;
                            throw;
                        }
                    }
                    finally
                    {
                        // Nulling the readers keeps the next attempt from disposing the same
                        // readers again.
                        reader = null;
                        dataStructureReader = null;
                    }
                }

                // Reached only after a failed attempt, since success and the eviction case both
                // return; the interval is in seconds.
                Thread.Sleep(TimeSpan.FromSeconds(_configuration.PersistenceOperationSetting.LoadRetryInterval));
            }
            return true;
        }

        /// <summary>
        /// Under the lock, makes sure the transfer state is RECEIVED and reports isBucketReassigned
        /// when it was not. Returns false when the bucket is already loaded, here or according to
        /// the observer, or when a load is running and has not been cancelled. A cancelled running
        /// load is waited out while the lock is held.
        /// </summary>
        public bool RequestLoading(out bool isBucketReassigned)
        {
            lock (this)
            {
                isBucketReassigned = false;
                if (TransferState != BucketTransferState.RECEIVED)
                {
                    TransferState = BucketTransferState.RECEIVED;
                    isBucketReassigned = true;
                }

                if (LoadStatus == BucketLoadState.LOADED)
                {
                    return false;
                }

                if (_persistenceObserver.IsBucketLoaded(_bucketId))
                {
                    return false;
                }

                if (LoadStatus == BucketLoadState.RUNNING)
                {
                    if (_loadingTaskCancellationSource.IsCancellationRequested)
                        WaitForLoadStatusUpdate(BucketLoadState.RUNNING);
                    else
                        return false;
                }
                    

                // Loading plus a fresh cancellation source prepare for LoadBucketData, which the
                // caller runs when this returns true.
                LoadStatus = BucketLoadState.Loading;
                _loadingTaskCancellationSource = new CancellationTokenSource();
            }
            return true;
        }

        public void GeneratePeriodicToken()
        {
            // Has effect only on the node that owns a transmitter.
            _queueSyncHandler?.GeneratePeriodicSyncToken();
        }

        public void ApplySyncToken()
        {
            if (_syncBucketQueueReceiver != null)
            {
                // Applies the receiver's latest token to the clear, key-based and data-type
                // handlers in that order, then tells the receiver it was applied.
                var syncToken = _syncBucketQueueReceiver.QueueSyncToken;

                if (syncToken != null)
                {
                    _clearOpHandler?.ApplySyncToken(syncToken);
                    _keyBasedOpsPersister?.ApplySyncToken(syncToken);
                    _dataTypeOpsPersister?.ApplySyncToken(syncToken);

                    _syncBucketQueueReceiver?.OnTokenApplied(syncToken);
                }
            }
        }

        public void IncrementQueueSizeBy(long value)
        {
            if (value < 0)
                return;

            // The local total changes under the lock, while the shared observer is notified
            // outside it.
            lock (_sizeSyncLock)
            {
                _inMemorySize += value;
            }
            _queueSizeObserver?.IncrementQueueSizeBy(value);
        }

        public void DecrementQueueSizeBy(long value)
        {
            lock (_sizeSyncLock)
            {
                // Clamped at zero. For example, a total of 100 minus 150 becomes 0, yet the
                // observer is still told 150.
                var newSize = _inMemorySize - value;
                if (newSize < 0)
                    newSize = 0;
                _inMemorySize = newSize;
            }
            _queueSizeObserver?.DecrementQueueSizeBy(value);
        }

        /// <summary>
        /// Body of the task handed to a caller that finds a batch already scheduled, so starting it
        /// writes nothing.
        /// </summary>
        private PersistedOperationsInfo ReturnNull()
        {
            return null;
        }

        /// <summary>
        /// Sets RUNNING, refuses while data is being received, and applies any pending clear. It
        /// then checks for a pause before writing key-based and data-type operations. Failures are
        /// wrapped into the returned info instead of thrown, and null is returned when nothing was
        /// written. The finally block always restores IDLE and turns a pending pause request into
        /// PAUSED.
        /// </summary>
        private PersistedOperationsInfo PersistInternal()
        {
            PersistedOperationsInfo persistedOperationsInfo = null;

            try
            {
                PersistenceState = PersistenceThreadStates.RUNNING;

                // The early return still runs the finally block, so the state goes back to IDLE.
                if (TransferState == BucketTransferState.DATA_RECEIVING)
                {
                    return new PersistedOperationsInfo(_bucketId,
                        throwOutException: new Alachisoft.NCache.Common.Exceptions.BucketNotTransferedException(
                            "Cannot persist data if bucket not transfered."));
                }

                // The clear runs before the pause check, so a queued clear is applied even when
                // the batch then stops for a pause.
                bool clearDbPerformed = _clearOpHandler.ExecuteOperation();

                // Turns a pause requested during this batch into PAUSED, so the batch stops before
                // writing items.
                OnPersistencePauseRequested();
                if (_persistenceThreadStateLatch.IsAnyBitsSet(PersistenceThreadStates.PAUSED))
                {
                    return new PersistedOperationsInfo(_bucketId, true);
                }

                bool objectsPersisted = _keyBasedOpsPersister.PersistData();
                bool dsPersisted = _dataTypeOpsPersister.PersistData();

                // A sync token is issued only when at least one of the three steps reports a
                // write.
                if (clearDbPerformed | objectsPersisted | dsPersisted)
                {
                    IPQueueSyncToken queueSyncMember = null;
                    _queueSyncHandler?.OnSuccessfulBatchApplied(out queueSyncMember);

                    persistedOperationsInfo = new PersistedOperationsInfo(_bucketId, queueSyncMember);
                }
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception, and the bucket id is
                // added to the message.
                var exception = new Exception("Persistence failed for bucket: " + _bucketId, e);
                persistedOperationsInfo = new PersistedOperationsInfo(_bucketId, exception);
            }
            finally
            {
                PersistenceState = PersistenceThreadStates.IDLE;
                OnPersistencePauseRequested();
            }

            return persistedOperationsInfo;
        }

        /// <summary>
        /// Waits on the load latch through WaitForStatusUpdate with the given state, logging the
        /// status before and after; callers pass RUNNING.
        /// </summary>
        private void WaitForLoadStatusUpdate(byte bucketLoadState)
        {
            if (_logger != null && _logger.IsInfoEnabled)
                _logger?.Info("BucketDataPersister(WaitForStatusUpdate)", "Waiting for load status update current status: " + BucketLoadState.ToString(LoadStatus));
            if (_loadStateLatch != null)
                _loadStateLatch.WaitForStatusUpdate(bucketLoadState);
            if (_logger != null && _logger.IsInfoEnabled)
                _logger?.Info("BucketDataPersister(WaitForStatusUpdate)", "Waiting for status ended new status: " + BucketLoadState.ToString(LoadStatus));
        }

        /// <summary>
        /// A null insert result counts as success. On NeedsEviction, it sets Failed, reports
        /// NotLoadedDueToIssues to the observer and returns false so the load stops.
        /// </summary>
        private bool InsertEntryInCache(string key, IPersistedCacheEntry persistedEntry)
        {
            var result = _persistenceObserver.OnCacheEntryLoaded(_bucketId, key, persistedEntry.GetEntry());

            if (result != null && result.Result == CacheInsResult.NeedsEviction)
            {
                LoadStatus = BucketLoadState.Failed;

                _persistenceObserver.SetBucketLoadStatus(_bucketId, DataLoadState.NotLoadedDueToIssues);
                if(_logger.IsErrorEnabled) _logger?.Error("LoadBucketData", "Bucket: " + _bucketId + " loading failed due to insufficient space.");
                return false;
            }

            return true;
        }

        #region [IBucketPersistenceStateHandler Impl]

        public void PausePersistence()
        {
            // When a batch is running, only PAUSE_REQUESTED is set and the batch turns it into
            // PAUSED at its next check. When nothing is running, PAUSED is set directly.
            if (_persistenceStateLatch.IsAnyBitsSet(PersistenceThreadStates.RUNNING))
            {
                _persistenceThreadStateLatch.SetStatusBit(PersistenceThreadStates.PAUSE_REQUESTED, PersistenceThreadStates.NONE | PersistenceThreadStates.PAUSED);
            }
            else
            {
                _persistenceThreadStateLatch.SetStatusBit(PersistenceThreadStates.PAUSED, PersistenceThreadStates.NONE | PersistenceThreadStates.PAUSE_REQUESTED);
            }
        }

        public void OnPersistencePauseRequested()
        {
            // Called by PersistInternal before writing items and again in its finally block, so a
            // request made during a batch becomes PAUSED by the batch's end.
            if (_persistenceThreadStateLatch.IsAnyBitsSet(PersistenceThreadStates.PAUSE_REQUESTED))
            {
                _persistenceThreadStateLatch.SetStatusBit(PersistenceThreadStates.PAUSED, PersistenceThreadStates.PAUSE_REQUESTED);
            }
        }

        public void ResumePersistence()
        {
            // Clears both PAUSED and PAUSE_REQUESTED, so the next PersistInternal proceeds past
            // the pause check.
            _persistenceThreadStateLatch.SetStatusBit(PersistenceThreadStates.NONE, PersistenceThreadStates.PAUSED | PersistenceThreadStates.PAUSE_REQUESTED);
        }

        public void ValidatePause()
        {
            // Blocks until PAUSED is set; after a pause request during a running batch, it returns
            // once that batch reaches a pause check.
            _persistenceThreadStateLatch.WaitForAny(PersistenceThreadStates.PAUSED);
        }

        #endregion
    }
}
