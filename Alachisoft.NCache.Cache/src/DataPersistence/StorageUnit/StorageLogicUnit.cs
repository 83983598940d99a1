/*
 * Coordinates per-bucket persistence for a cache: it keeps a lazily filled map from bucket id to a
 * bucket persister and routes loads, queued operations, transferred batches and sync tokens to the
 * right persister. The constructor only builds configuration, handler, counters and task
 * processors. Initialize must then be called: on a primary it starts a persistence thread, and on
 * a replica it starts a queue sync thread instead. The persistence thread wakes when buckets are
 * marked non-empty and runs each marked bucket's task on a processor. When all tasks finish, it
 * re-marks failed or paused buckets and sends gathered sync tokens to the observer. Loading
 * requests are tracked in sets so the observer learns when all requested buckets are loaded, and
 * loads that throw start a retry job.
 */
using Alachisoft.NCache.Cache.DataPersistence.Statistics;
using Alachisoft.NCache.Cache.DataPersistence.StorageLogicUnit.Indexing;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceBatch;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.ProcessingQueue;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.DataPersistence;
using Newtonsoft.Json;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    using DataPersistenceStore = StorageLogicUnit;

    /// <summary>
    /// Storage logic unit is responsible for logic associated with data storage e.g. persistence, replication etc.
    /// </summary>
    partial class StorageLogicUnit : IStorageLogicUnit, IDisposable, ISizableIndex, IPersistenceQueueSizeObserver
    {
        #region Private Members

        private Alachisoft.NCache.Common.Logger.ILogger _logger;
        private Thread _persistenceThread;
        private Thread _persistenceRemovalThread;
        /// <summary>
        /// State latch that starts with PersistenceStarted set. PausePersistence and
        /// ResumePersistence move it through the requested and suspended states, and PersistData
        /// blocks on it until PersistenceStarted holds again.
        /// </summary>
        private Latch _persistenceThreadState = new Latch(State.PersistenceStarted);
        /// <summary>
        /// Cancelled by Stop to end the PersistData and RemoveSafeDeletedRows loops. Start creates
        /// the threads only while this is still null.
        /// </summary>
        private CancellationTokenSource _persistenceCancellationToken;
        private Thread _queueSyncThread;
        private CancellationTokenSource _queueSyncCancellationToken;
        /// <summary>
        /// Signalled by AddSyncToken and reset by the replica sync thread, both under
        /// _syncTokenBucketsMutex, so a token added after a reset sets it again.
        /// </summary>
        private ManualResetEvent _startQueueSyncThread = new ManualResetEvent(false);
        /// <summary>
        /// Buckets that received sync tokens since the replica sync thread last drained the set;
        /// guarded by _syncTokenBucketsMutex.
        /// </summary>
        private ISet<int> _bucketsWithSyncToken = new HashSet<int>();

        private object _syncTokenBucketsMutex = new object();

        /// <summary>
        /// True when this node starts as a replica. Bucket persisters are then created in mirror
        /// mode, and Initialize starts only the queue sync thread, not the persistence threads.
        /// </summary>
        private bool _isStartingAsMirror;
        private bool _started;

        private string _cacheName;
        private CacheRuntimeContext _context;
        /// <summary>
        /// Data handler shared by every bucket persister and also used directly here to read and
        /// write store metadata such as owner, version and encryption info.
        /// </summary>
        private ICacheDataHandler _cacheHandler;
        PersistenceConfiguration _configuration;
        private EncryptionConfiguration _encryptionConfiguration;

        private object _persistersMutex = new object();
        /// <summary>
        /// Bucket id to persister map, filled lazily by GetOrCreateBucketPersister and emptied by
        /// Dispose(int) and DisposeAllBuckets. Every access locks _persistersMutex, and loops that
        /// call into persisters work over copies taken under that lock.
        /// </summary>
        private IDictionary<int, IBucketPersistenceHandler> _bucketWiseDataPersisters = new Dictionary<int, IBucketPersistenceHandler>();


        private object _nonEmptyBucketsMutex = new object();
        /// <summary>
        /// Buckets with queued work waiting for the next persistence pass. PersistData copies and
        /// clears it each pass, and any bucket that could not be handled is added back.
        /// </summary>
        private ISet<int> _nonEmptyBuckets = new HashSet<int>();
        /// <summary>
        /// Manual reset event that lets PersistData past its wait. It is set with every addition to
        /// _nonEmptyBuckets and reset when the set is drained, both under _nonEmptyBucketsMutex, so
        /// no signal is lost between drain and reset.
        /// </summary>
        private ManualResetEvent _startPersistenceThread = new ManualResetEvent(false);

        /// <summary>
        /// Cached answer of DataExistsInPersistenceStore; null until the first check, after which
        /// the store is not queried again.
        /// </summary>
        private bool? _isDataPresentInStore = null;

        private object _loadingBucketsSetMutex = new object();
        /// <summary>
        /// Buckets whose loading was requested and has not finished. When the last one is removed,
        /// the observer is told that all bucket data is loaded.
        /// </summary>
        private ISet<int> _bucketsRequestedForLoading = new SortedSet<int>();

        //performance optimized data loading
        private AsyncProcessor _loadingtasksProcessor;

        /// <summary>
        /// Runs PersistBucketDataTask items built from each bucket's persistence task; its thread
        /// count comes from the service configuration.
        /// </summary>
        private AsyncProcessor _persistenceTaskProcessors;
        
        /// <summary>
        /// Supplies the sleep between persistence passes and receives each batch's exception list
        /// in OnBatchApplied.
        /// </summary>
        private IBatchIntervalHandler _batchIntervalHandler;
        private IPersistenceStatisticsCounter _persistenceStatsCounter;

        private bool _isDisposing;
        private object _disposeMutex = new object();

        private object _pausePersistenceMutex = new object();
        private readonly object _pausePulseKey = new object();
        /// <summary>
        /// Set only by the constructor when the properties contain an encryption entry; also passed
        /// to the indices generator.
        /// </summary>
        public bool IsEncryptionEnabled;

        public bool IsPersistenceThreadPaused => _persistenceThreadState.IsAnyBitsSet(State.PersistenceSuspended);

        /// <summary>
        /// Running total of queued operation size reported through IncrementQueueSizeBy and
        /// DecrementQueueSizeBy. It is guarded by _sizeSyncLock and never drops below zero.
        /// </summary>
        private long _inMemorySize = 0;
        private object _sizeSyncLock = new object();

        /// <summary>
        /// Period in milliseconds of the timer that asks every bucket to generate a periodic sync
        /// token; 1500 gives one round every 1.5 seconds.
        /// </summary>
        private int _periodicSyncInterval = 1500;
        private Timer _periodicSyncTokenGenerator;

        #endregion Private Members



        /// <summary>
        /// Starts no thread, so Initialize must follow. The "cache" entry of properties must be a
        /// dictionary, and context.CacheRoot must be set because the storage size is read from it.
        /// </summary>
        public StorageLogicUnit(string cacheName, bool isStartingAsMirror, CacheRuntimeContext context, IDictionary properties, CacheInfo cacheInfo)

        {
            var persistenceConfiguration = new PersistenceConfiguration(cacheName, (IDictionary)properties["cache"]);
            // Encryption is enabled only when the properties contain an "encryption" entry.
            // Otherwise _encryptionConfiguration stays null and StoreEncryptionInfo writes
            // nothing.
            if (properties.Contains("encryption"))
            {
                _encryptionConfiguration = new EncryptionConfiguration(cacheName, properties);
                IsEncryptionEnabled = true;
            }
            _configuration = persistenceConfiguration;

            IsPersistenceEnabled = persistenceConfiguration.IsPersistenceEnabled;

            // The cache's configured storage size is copied into the persistence configuration
            // before that configuration is given to the data handler and, later, to every bucket
            // persister.
            persistenceConfiguration.CacheSize = context.CacheRoot.Configuration.Storage.Size;

            _cacheName = cacheName;
            _isStartingAsMirror = isStartingAsMirror;
            _context = context;
            _logger = context.NCacheLog;
            _cacheHandler = new NCacheDataHandler();
            IPersistenceStatisticsCounter ps = InitializeCounters(cacheInfo, context.InProc, isStartingAsMirror);

            // The handler gets the counter object created just above, so statistics recorded by
            // the handler and by this class land in the same counters.
            _cacheHandler.Initialize(_cacheName, _configuration, ps, _logger);


            _persistenceStatsCounter = ps;
            // Both processors are only constructed here; Start starts them.
            _loadingtasksProcessor = new AsyncProcessor(ServiceConfiguration.LoadingThreadsCount, false, 0);
            _persistenceTaskProcessors = new AsyncProcessor(ServiceConfiguration.PersistenceThreadsCount, false, 0);
            PersistedDataIndicesGenerator = new PersistedDataIndicesGenerator(_cacheName, IsEncryptionEnabled);
            _batchIntervalHandler = new BatchIntervalHandler(persistenceConfiguration);
        }
        #region IStorageLogicUnit Members

        public bool IsPersistenceEnabled { get; }
        public IPersistenceStatisticsCounter PersistenceStatsCounter
        {
            get { return _persistenceStatsCounter; }
        }

        private object _failedBucketsSetMutex = new object();
        /// <summary>
        /// Buckets whose load stopped because the cache was full; guarded by _failedBucketsSetMutex
        /// and cleared per bucket by RemoveBucketFromLoadingList.
        /// </summary>
        private ISet<int> _bucketsFailedDuetoCacheFull = new HashSet<int>();

        /// <summary>
        /// True while any requested bucket has not finished loading, including buckets put back by
        /// OnBucketFailedDuetoCacheFull.
        /// </summary>
        public bool IsAnyBucketRequestedForLoading
        {
            get
            {
                lock (_loadingBucketsSetMutex)
                {
                    return _bucketsRequestedForLoading.Count > 0;
                }
            }
        }


        public bool IsAnyBucketFailedDuetoCacheFull
        {
            get
            {
                lock (_failedBucketsSetMutex)
                {
                    return _bucketsFailedDuetoCacheFull.Count > 0;
                }
            }
        }

        /// <summary>
        /// The cache implementation is the observer. It supplies functional buckets, coordinator
        /// status and the bucket count, and it receives sync tokens and the all-loaded notice.
        /// </summary>
        IDataPersistenceObserver PersistenceObserver => _context.CacheImpl;
        public double BucketsLoadWaitTimeoutInterval => 85;


        public IPersistedDataIndicesGenerator PersistedDataIndicesGenerator { get; }
        public void PausePersistence()
        {
            // The buckets are iterated over a copy taken under _persistersMutex, so a bucket created
            // or removed at the same moment cannot break the enumeration.
            if (this._persistenceThreadState.IsAnyBitsSet(State.PersistenceStarted))
            {
                // Moves the latch from PersistenceStarted to PersistenceSuspendRequested, so
                // PersistData, which waits for PersistenceStarted, stops before its next pass.
                this._persistenceThreadState.SetStatusBit(State.PersistenceSuspendRequested, State.PersistenceStarted);
                foreach (KeyValuePair<int, IBucketPersistenceHandler> bucket in GetBucketPersistersSnapshot())
                {
                    bucket.Value.PausePersistence();
                }
                // The second pass calls ValidatePause on each bucket only after every bucket has
                // been asked to pause.
                foreach (KeyValuePair<int, IBucketPersistenceHandler> bucket in GetBucketPersistersSnapshot())
                {
                    bucket.Value.ValidatePause();
                }
                // The state becomes PersistenceSuspended only after every ValidatePause call has
                // returned, and IsPersistenceThreadPaused reports that state.
                this._persistenceThreadState.SetStatusBit(State.PersistenceSuspended, State.PersistenceSuspendRequested);
                _logger?.CriticalInfo("SuspendPersistence()", "Data persistence has been suspended for all buckets");
            }
        }

        public void ResumePersistence()
        {
            // Resume acts only from the fully suspended state; a call made while a suspend is
            // still in progress does nothing.
            if (this._persistenceThreadState.IsAnyBitsSet(State.PersistenceSuspended))
            {
                this._persistenceThreadState.SetStatusBit(State.PersistenceResumeRequested, State.PersistenceSuspended);
                foreach (KeyValuePair<int, IBucketPersistenceHandler> bucket in GetBucketPersistersSnapshot())
                {
                    bucket.Value.ResumePersistence();
                }

                // PersistenceStarted is restored last, after every bucket has resumed, which
                // releases PersistData from its wait on the latch.
                this._persistenceThreadState.SetStatusBit(State.PersistenceStarted, State.PersistenceResumeRequested);
                _logger?.CriticalInfo("ResumePersistence()", "Data persistence has been resumed for all suspended buckets");
            }
        }
        /// <summary>
        /// The _started flag makes repeated calls skip thread setup, but on a non-mirror node the
        /// loader completion hookup below runs on each call.
        /// </summary>
        public void Initialize()
        {
            try
            {
                if (!_started)
                {
                    if (_logger != null)
                        _logger.CriticalInfo("DataPersistenceStore(Initialize)", "PersistenceThreadsCount: " + ServiceConfiguration.PersistenceThreadsCount + @" , LoadingThreadsCount: "+ ServiceConfiguration.LoadingThreadsCount);
                    if (_isStartingAsMirror)
                    {
                        // The replica gets a fresh sync-token set before its sync thread starts.
                        _bucketsWithSyncToken = new HashSet<int>();
                        StartReplicaSyncQueueThread();
                    }
                    else
                    {
                        this.Start();
                        _started = true;

                        if (PersistenceObserver != null)
                        {
                            // Only the coordinator checks that the store is not owned by another
                            // cache and writes version and encryption metadata. A differing owner
                            // throws, which is logged and rethrown below.
                            if (PersistenceObserver.IsCoordinator)
                            {
                                ValidateOwnershipInfo();
                                StoreMetaInfo();
                            }

                            if (PersistenceObserver.IsResponsibleForQueueSync)
                            {
                                // The timer fires at once (due time zero) and then every
                                // _periodicSyncInterval milliseconds, calling
                                // GeneratePeriodicSyncToken on a thread pool thread.
                                _periodicSyncTokenGenerator = new Timer(GeneratePeriodicSyncToken, null, TimeSpan.Zero,
                                    TimeSpan.FromMilliseconds(_periodicSyncInterval));
                            }
                        }
                    }
                    _started = true;

                    if (_logger.IsDebugEnabled) _logger.Debug(_cacheName + " constructed StorageLogicUnit");
                }

                if (!_isStartingAsMirror)
                {
                    // With a cache loader enabled, the "Loader-Job-Completed" flag is written only
                    // when the loader reports completion. Without one it is written right away, so
                    // IsLoaderStartRequired later treats the loader as completed.
                    if (_context.CRMgr != null && _context.CRMgr.CacheLoaderManager != null &&
                        _context.CRMgr.CacheLoaderManager.IsCacheloaderEnabled)
                        _context.CRMgr.CacheLoaderManager.OnLoaderTaskCompleted += OnLoaderTaskCompleted;
                    else
                        OnLoaderTaskCompleted(null, null);
                }
            }
            catch (Exception e)
            {
                _logger?.Error("StorageLogicUnit.Initialize",
                    "Persistence store could not be initialized due to: " + e);
                throw;
            }
        }

        /// <summary>
        /// Starts both task processors, then creates the persistence thread only if no live thread
        /// exists and no cancellation source has been made yet. On a coordinator it also creates
        /// the cleanup thread.
        /// </summary>
        public void Start()
        {
            _persistenceTaskProcessors.Start();
            _loadingtasksProcessor.Start();
            if (_logger.IsInfoEnabled)
                _logger.Info("SLU(Start)", "Persistecne and loading threads initilized");
            if (_persistenceThread == null || (!_persistenceThread.IsAlive))
            {
                if (_persistenceCancellationToken == null)
                {
                    if (_logger.IsDebugEnabled) _logger.Debug("SLU: Start().");
                    _persistenceCancellationToken = new CancellationTokenSource();
                    _persistenceThread = new Thread(PersistData);
                    _persistenceThread.IsBackground = true;
                    _persistenceThread.Name = "Cache Data Persister";
                    _persistenceThread.Start();

                    // Only a node whose cache root is coordinator runs the thread that permanently
                    // removes soft-deleted rows.
                    if (_context.CacheRoot.IsCoordinator)
                    {
                        _persistenceRemovalThread = new Thread(RemoveSafeDeletedRows);
                        _persistenceRemovalThread.IsBackground = true;
                        _persistenceRemovalThread.Name = "PersistenceCleaner";
                        _persistenceRemovalThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Does its work only after Initialize set _started: it cancels the loops, interrupts the
        /// threads, stops the processors, the reload job and the sync timer. Clearing the flag
        /// makes a second call do only the logging.
        /// </summary>
        public void Stop()
        {
            if (_started)
            {
                _persistenceCancellationToken?.Cancel();
                StopThreads();
                _persistenceTaskProcessors?.Stop();
                _loadingtasksProcessor?.Stop();
                _reloadFailedBucketsJob?.Stop();
                _periodicSyncTokenGenerator?.Dispose();
                _started = false;
            }
            if (_logger.IsInfoEnabled) _logger.Info("SLU: Stop().", "Persistence thread stopped.");
        }

        /// <summary>
        /// Creates the bucket's persister on first use, so loading an entry for an unseen bucket
        /// adds it to the map.
        /// </summary>
        public LoadFromStoreResult LoadCacheEntry(string key, int bucketId)
        {
            return GetOrCreateBucketPersister(bucketId).LoadCacheEntry(key);
        }

        public QueuePersistenceOpResult AddOperation(AbstractPersistenceOperation operation)
        {
            // The result is a failed one by default. If the persister returns null, null is
            // returned. Only a successful result marks the bucket for persistence.
            QueuePersistenceOpResult oppRes = new QueuePersistenceOpResult() { IsOperationSuccessful = false };

            if (_logger.IsInfoEnabled)
                _logger.Info("AddOperation", "Persistence operation received for key: " + operation.Key + ".");

            var bp = GetOrCreateBucketPersister(operation.BucketId);

            if (bp != null)
            {
                oppRes = bp.AddOperation(operation);
                if (oppRes != null && oppRes.IsOperationSuccessful)
                {
                    // Marking and signalling happen under one lock so PersistData cannot drain the
                    // set between the two steps.
                    lock (_nonEmptyBucketsMutex)
                    {
                        _nonEmptyBuckets.Add(operation.BucketId);
                        _startPersistenceThread.Set();
                    }
                }
            }

            return oppRes;
        }

        public IList<QueuePersistenceOpResult> ClearData()
        {
            var result = new List<QueuePersistenceOpResult>();

            // One ClearBucketDataOperation per functional bucket is queued through AddOperation,
            // so the clear is written by the normal persistence pass. Results follow the order of
            // the observer's bucket list.
            foreach (int bucketId in PersistenceObserver.GetFunctionalBuckets())
            {
                AbstractPersistenceOperation opp = new ClearBucketDataOperation(bucketId);
                result.Add(AddOperation(opp));
            }

            return result;
        }

        /// <summary>
        /// Asks the persister to accept a load request. If it does, the bucket is recorded as
        /// requested and the actual load runs later on the loading processor. Returns false while
        /// disposing or when the request is declined.
        /// </summary>
        public bool LoadBucketData(int bucketId)
        {
            var result = false;

            if (IsDisposing)
                return false;

            var bucketPersister = GetOrCreateBucketPersister(bucketId);
            var success = bucketPersister.RequestLoading(out bool isEmptyBucket);

            if (success)
            {
                lock (_loadingBucketsSetMutex)
                {
                    _bucketsRequestedForLoading.Add(bucketId);
                }

                _loadingtasksProcessor.Enqueue(new LoadBucketDataTask(() =>
                {
                    LoadBucketDataInternal(bucketId);
                }));

                result = true;
            }

            // An empty bucket is marked non-empty so the persistence thread makes a pass over it;
            // this happens whether or not loading was accepted.
            if (isEmptyBucket)
            {
                lock (_nonEmptyBucketsMutex)
                {
                    _nonEmptyBuckets.Add(bucketId);
                    _startPersistenceThread.Set();
                }
            }


            return result;
        }
        /// <summary>
        /// Returns the bucket's pending operations, optionally removing them from its queue, and
        /// hands back their keys through keysList. A persister is created if the bucket had none.
        /// </summary>
        public ArrayList GetOperationsToBePersisted(int bucketId, bool removeOperationsInQueue, out ArrayList keysList)
        {
            keysList = null;
            ArrayList opArray = new ArrayList();

            var bp = GetOrCreateBucketPersister(bucketId);
            if (bp != null)
            {
                opArray = bp.GetOperationsToBePersisted(removeOperationsInQueue, out keysList);
            }
            return opArray;
        }

        /// <summary>
        /// Hands a batch of operations to the bucket's persister and marks the bucket for the next
        /// persistence pass without checking any result.
        /// </summary>
        public void AddOperations(int bucketId, ArrayList operations)
        {
            if (_logger.IsInfoEnabled)
                _logger.Info("AddOperations", "State Transfered persistence operations received.");

            var bp = GetOrCreateBucketPersister(bucketId);

            bp.AddOperations(operations);

            lock (_nonEmptyBucketsMutex)
            {
                _nonEmptyBuckets.Add(bucketId);
                _startPersistenceThread.Set();
            }
        }

        /// <summary>
        /// Creates the persister if needed before forwarding, so a bucket being received always
        /// ends up with a map entry.
        /// </summary>
        public void OnBucketReceived(int bucketId)
        {
            var bp = GetOrCreateBucketPersister(bucketId);

            bp?.OnBucketReceived();
        }

        public void OnBucketReceiveStarted(int bucketId)
        {
            var bp = GetOrCreateBucketPersister(bucketId);

            bp?.OnBucketReceiveStarted();
        }
        /// <summary>
        /// Unlike Dispose(int), leaves the persister in the map and does not create one. Exceptions
        /// are logged, not thrown.
        /// </summary>
        public void DisposeConnection(int bucketId)
        {
            try
            {
                var bp = GetBucketPersister(bucketId);

                bp?.DisposeConnection();
            }
            catch (Exception e)
            {
                _logger.Error("StorageLogicUnit", "Unable to dispose bucket: " + bucketId + " due to: " + e);
            }
        }

        /// <summary>
        /// Disposes the persister, drops it from the map and takes the bucket out of the loading
        /// and failed sets. If that empties the loading set, the observer is notified. Exceptions
        /// are logged and swallowed.
        /// </summary>
        public void Dispose(int bucketId)
        {
            try
            {
                var bp = GetBucketPersister(bucketId);

                bp?.Dispose();

                lock (_persistersMutex)
                {
                    _bucketWiseDataPersisters.Remove(bucketId);
                }

                RemoveBucketFromLoadingList(bucketId);
            }
            catch (Exception e)
            {
                _logger.Error("StorageLogicUnit", "Unable to dispose bucket: " + bucketId + " due to: " + e);
            }
        }

        /// <summary>
        /// IsDisposing refuses new loads while all buckets are disposed in parallel within a 40
        /// second limit. If the wait times out, the disposal task keeps running while the counters
        /// are disposed and Stop proceeds.
        /// </summary>
        public void Dispose()
        {
            IsDisposing = true;
            try
            {
                var endingTask = Task.Run(() => { DisposeAllBuckets(); });
                if (!endingTask.Wait(TimeSpan.FromSeconds(40)))
                {
                    _logger?.CriticalInfo(nameof(DataPersistenceStore) + "(" + nameof(Dispose) + ")",
                        "Unable to dispose SLU properly, forcefully disposed.");
                }
            }
            catch (Exception e)
            {
                _logger?.Error( nameof(DataPersistenceStore)+ "(" + nameof(Dispose) + ")", "Unable to dispose buckets error: " + e);
            }

            _persistenceStatsCounter?.Dispose();
            // Stop runs while IsDisposing is still true, which is what makes StopThreads cancel
            // the replica queue sync loop.
            Stop();
            IsDisposing = false;
            if (_logger != null && _logger.IsInfoEnabled) _logger?.Info("DataPersistenceStore", "Disposed.");
        }

        private void DisposeAllBuckets()
        {
            IList<IBucketPersistenceHandler> _buckets = null;
            lock (_persistersMutex)
            {
                // The map is copied and cleared under the lock, so handlers are disposed outside
                // it. A lookup during disposal creates a fresh persister rather than returning a
                // disposed one.
                _buckets = new List<IBucketPersistenceHandler>(_bucketWiseDataPersisters.Values);
                _bucketWiseDataPersisters.Clear();
            }

            if (_buckets != null && _buckets.Count > 0)
            {
                Parallel.ForEach(_buckets, (persistenceHandler) => persistenceHandler.Dispose());
            }
        }

        /// <summary>
        /// Answers once and caches the result; later calls return the cached value whatever
        /// isCoordinatorNode is. A non-coordinator first call caches false without querying the
        /// store.
        /// </summary>
        public bool DataExistsInPersistenceStore(bool isCoordinatorNode)
        {
            lock (_dataExistsTransactionMutex)
            {
                try
                {
                    if (_isDataPresentInStore != null) return _isDataPresentInStore.Value;
                    var result = false;

                    if (isCoordinatorNode)
                    {
                        // PersistedDataExists creates a persister for each bucket index it checks
                        // until one reports data, so this call can fill the persister map.
                        result = PersistedDataExists();
                        if (_logger.IsDebugEnabled)
                            _logger.Debug("SLU(DataExists)",
                                "Is coordinator node so check if data exists for any dataset. Result: " + result);
                        if (_logger.IsDebugEnabled) _logger.Debug("SLU(DataExists)", "Is coordinator node stored loader start status in persistence store.");
                    }

                    _isDataPresentInStore = result;
                    return result;
                }
                catch (Exception e)
                {
                    _logger?.Error("IsDataPresentInStore", "Unable to read metadata from store due to: " + e);
                    throw;
                }
            }
        }


        /// <summary>
        /// Gives false only when the store holds data and a previous loader run recorded
        /// completion. For example, data present but the flag absent or false gives true, and so
        /// does an empty store.
        /// </summary>
        public bool IsLoaderStartRequired
        {
            get
            {
                bool result = true;
                bool dataExists = DataExistsInPersistenceStore(true);
                // Reads the flag written by OnLoaderTaskCompleted.
                bool loaderRanToCompletionPreviously = PersistenceStoreUtil.FetchMetaInfo<bool>("Loader-Job-Completed", _cacheHandler);

                if (_logger.IsInfoEnabled)
                {
                    _logger.Info("SLU(DataExists)",
                        $"Is coordinator node so check if loader ran to completion previously. Result: {loaderRanToCompletionPreviously}");
                }

                if (dataExists && loaderRanToCompletionPreviously)
                {
                    result = false;
                }

                if (_logger.IsInfoEnabled)
                {
                    _logger.Info("SLU(DataExists)", $"Start Loader decision: {result}");
                }

                return result;
            }
        }

        /// <summary>
        /// Passes shutdown preparation to both task processors, the loading processor first.
        /// </summary>
        public void WindUpTask()
        {
            _logger?.CriticalInfo(nameof(DataPersistenceStore), "WindUp Task Started.");
            _loadingtasksProcessor?.WindUpTask();
            _persistenceTaskProcessors?.WindUpTask();
            _logger?.CriticalInfo(nameof(DataPersistenceStore), "WindUp Task Ended.");
        }

        public void WaitForShutdown(long interval)
        {
            _logger?.CriticalInfo(nameof(DataPersistenceStore), "Waiting for Persistence and Loading shutdown tasks completion.");
            _loadingtasksProcessor?.WaitForShutDown(interval);
            _persistenceTaskProcessors?.WaitForShutDown(interval);
            _logger?.CriticalInfo(nameof(DataPersistenceStore), "Shutdown task completed.");
        }

        /// <summary>
        /// Sums the queue counts of a snapshot of all persisters, so the counter is set to zero
        /// when there are none. The size statistic is the running total kept by
        /// IncrementQueueSizeBy and DecrementQueueSizeBy.
        /// </summary>
        public void SetPersistenceCounterValues()
        {
            IList<IBucketPersistenceHandler> _buckets = null;
            lock (_persistersMutex)
            {
                _buckets = new List<IBucketPersistenceHandler>(_bucketWiseDataPersisters.Values);
            }

            long totalPersistenceQueueCount = 0;
            if (_buckets != null)
                foreach (var bucketPersister in _buckets)
                {
                    totalPersistenceQueueCount += bucketPersister.PersistenceQueueCount;
                }

            _persistenceStatsCounter.SetPersistenceQueueCounter(totalPersistenceQueueCount);
            _persistenceStatsCounter.SetPersistenceQueueSizeStats(IndexInMemorySize);
        }

        #endregion


        #region IPersistenceQueueObserverMembers

        public void AddQueueMark(PersistenceQueueMark queueMark)
        {
            // A mark for a bucket without a persister is dropped, since GetBucketPersister never
            // creates one.
            GetBucketPersister(queueMark.BucketId)?.AddQueueMark(queueMark);
        }

        /// <summary>
        /// Each commit token gets the aggregate's address on its queue mark before it is handed to
        /// its bucket. Buckets are flagged for the replica sync thread even when they have no
        /// persister, and the thread then skips them.
        /// </summary>
        public void AddSyncToken(AggregateSyncToken aggregateToken)
        {
            if (aggregateToken != null)
            {
                if (aggregateToken.CommitTokens.Count > 0)
                {
                    List<int> bucketsEffected = new List<int>();
                    foreach (var t in aggregateToken.CommitTokens)
                    {
                        t.QueueMark.Address = aggregateToken.Address;
                        var persister = GetBucketPersister(t.BucketId);
                        if (persister != null && persister != null)
                        {
                            persister.AddSyncToken(t);
                        }

                        bucketsEffected.Add(t.BucketId);
                    }
                    // The union and the event set happen under the lock the sync thread uses to
                    // drain and reset, so flagged buckets are not lost.
                    lock (_syncTokenBucketsMutex)
                    {
                        _bucketsWithSyncToken.UnionWith(bucketsEffected);
                        _startQueueSyncThread.Set();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Disposes every mapped bucket not in myOwnedBuckets; for example, map {1,2,5} with owned
        /// {1,2} disposes only 5. The keys are copied first because Dispose(int) takes the same
        /// lock and edits the map.
        /// </summary>
        public void RemoveExtraBuckets(IList<int> myOwnedBuckets)
        {
            IList<int> bucketsWithManager = null;
            lock (_persistersMutex)
            {
                bucketsWithManager = new List<int>(_bucketWiseDataPersisters.Keys);
            }

            var bucketsToRemove = bucketsWithManager?.Except(myOwnedBuckets);

            if (bucketsToRemove != null)
            {
                foreach (var bucketId in bucketsToRemove)
                {
                    Dispose(bucketId: bucketId);
                }
            }
        }

        /// <summary>
        /// Puts the bucket back in both the loading and failed sets. This keeps
        /// IsAnyBucketRequestedForLoading true and holds back the all-loaded notice until a later
        /// successful load or a disposal removes the bucket.
        /// </summary>
        public void OnBucketFailedDuetoCacheFull(int bucketId)
        {
            lock (_loadingBucketsSetMutex)
            {
                _bucketsRequestedForLoading.Add(bucketId);
            }

            lock (_failedBucketsSetMutex)
            {
                _bucketsFailedDuetoCacheFull.Add(bucketId);
            }
        }

        /// <summary>
        /// Throws when the store records an owner name different from this cache, compared
        /// case-insensitively; a store with no recorded owner passes.
        /// </summary>
        private void ValidateOwnershipInfo()
        {
            KeyValuePair<string, string> previousOwner = _cacheHandler.LoadCacheItem(1, "OwnerCacheName", PersistedDataType.Unknown);
            if (previousOwner.Value != null &&
                !previousOwner.Value.Equals(_cacheName, StringComparison.InvariantCultureIgnoreCase))
                throw new Exception("Persistence store is in ownership of another Cache \"" + previousOwner.Value +
                                    "\".");
        }
        /// <summary>
        /// Timer callback. It copies the persister list under the lock so that lock is not held
        /// while buckets generate their tokens.
        /// </summary>
        private void GeneratePeriodicSyncToken(object state)
        {
            IList<IBucketPersistenceHandler> _buckets = null;
            lock (_persistersMutex)
            {
                _buckets = new List<IBucketPersistenceHandler>(_bucketWiseDataPersisters.Values);
            }

            foreach (var bp in _buckets)
            {
                bp?.GeneratePeriodicToken();
            }
        }

        /// <summary>
        /// Runs on the loading processor. A successful load removes the bucket from the loading
        /// list, which may fire the all-loaded notice. A false result records the bucket as failed
        /// for cache full but keeps it requested. Cancellation counts as finished, and any other
        /// exception starts the reload job.
        /// </summary>
        private void LoadBucketDataInternal(int bucketId)
        {
            if (IsDisposing)
                return;

            try
            {
                var bp = GetBucketPersister(bucketId);
                if (bp != null)
                {
                    if (bp.LoadBucketData())
                    {
                        RemoveBucketFromLoadingList(bucketId);
                    }
                    else
                    {
                        lock (_failedBucketsSetMutex)
                        {
                            _bucketsFailedDuetoCacheFull.Add(bucketId);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                RemoveBucketFromLoadingList(bucketId);
            }
            catch (Exception e)
            {
                StartReloadFailedBucketsJob();
                _logger?.Error("Data loading failed for bucket: " + bucketId + " due to: " + e);
            }
        }

        public void CancelBucketLoadingTask(int bucketId)
        {
            GetBucketPersister(bucketId)?.CancelBucketLoadingTask();
        }

        #region ThreadRoutines

        /// <summary>
        /// Loop of the persistence thread. Each pass sleeps, waits until a bucket is marked and
        /// persistence is not paused, then drains the marked set and starts each bucket's task. An
        /// interrupt from StopThreads ends the loop.
        /// </summary>
        private void PersistData()
        {
            _persistenceThreadState.WaitForAny(State.PersistenceStarted);
            _logger.CriticalInfo("Data Persistence Store Run()",
                "Thread responsible for data persistence has started.");

            while (!_persistenceCancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Sleeping before the wait means a pass starts at most once per batch
                    // interval, however often buckets are marked.
                    Thread.Sleep(TimeSpan.FromMilliseconds(_batchIntervalHandler.BatchInterval));
                    _startPersistenceThread.WaitOne();
                    //Wait for the thread to be resumed if it is paused
                    _persistenceThreadState.WaitForAny(State.PersistenceStarted);

                    IList<int> _updatedBuckets = null;
                    List<Task<PersistedOperationsInfo>> persistTasks = new List<Task<PersistedOperationsInfo>>();
                    lock (_nonEmptyBucketsMutex)
                    {
                        // The set is copied, cleared and the event reset together under the lock,
                        // so a bucket marked after this point sets the event again and is picked
                        // up next pass.
                        _updatedBuckets = new List<int>(_nonEmptyBuckets);
                        _nonEmptyBuckets?.Clear();
                        _startPersistenceThread.Reset();
                    }

                    if (_logger.IsInfoEnabled)
                    {
                        _logger.Info($"SLU({nameof(PersistData)})",
                            $"Data persistence started non empty buckets: {_updatedBuckets.Count}");
                    }

                    if (_updatedBuckets != null && _updatedBuckets.Count > 0)
                    {

                        foreach (var bucketId in _updatedBuckets)
                        {
                            var persister = GetBucketPersister(bucketId);
                            if (persister != null)
                            {
                                // A null task puts the bucket back into the marked set, so the
                                // next pass tries it again.
                                var result = persister.PersistData();
                                if (result != null)
                                {
                                    // The task is given to the processor and also kept in
                                    // persistTasks for the WhenAll below.
                                    _persistenceTaskProcessors.Enqueue(
                                        new PersistBucketDataTask(result));
                                    persistTasks.Add(result);
                                }
                                else
                                {
                                    lock (_nonEmptyBucketsMutex)
                                    {
                                        _nonEmptyBuckets.Add(persister.BucketId);
                                        _startPersistenceThread.Set();
                                    }
                                }
                            }
                        }

                        if (persistTasks != null && persistTasks.Count > 0)
                        {
                            // The continuation runs OnBatchApplied once every task of this pass
                            // has finished. The loop does not wait for it, so the next pass can
                            // start while results are still being handled.
                            Task.WhenAll(persistTasks)
                                .ContinueWith((x) => OnBatchApplied(x));
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception e)
                {
                    _logger.Error("SLU Persistence Thread, Error: " + e.Message);
                    // After an unexpected error the thread sleeps for the configured
                    // BatchInterval, read here as seconds, before the next pass.
                    Thread.Sleep(TimeSpan.FromSeconds(_configuration.PersistenceOperationSetting.BatchInterval));
                }
            }

            if (_logger.IsInfoEnabled)
                _logger.Info("Data Persistence Store Run()", "Thread responsible for persistence has stopped");
        }

        /// <summary>
        /// Cleanup loop run only on the coordinator: every MSSQLStoreCleanupInterval minutes it
        /// asks one persister from the map to remove soft-deleted rows. Errors are logged and the
        /// loop continues.
        /// </summary>
        private void RemoveSafeDeletedRows()
        {
            _logger.CriticalInfo("RemoveSafeDeletedRows",
                "Thread responsible for data persistence softly removed rows to permanently remove. ServiceConfiguration.MSSQLStoreDataRetentionTime) =" +
                ServiceConfiguration.MSSQLStoreDataRetentionTime + " ServiceConfiguration.MSSQLStoreCleanupInterval) =" +
                ServiceConfiguration.MSSQLStoreCleanupInterval);
            while (!_persistenceCancellationToken.IsCancellationRequested)
            {
                try
                {
                    Thread.Sleep(TimeSpan.FromMinutes(ServiceConfiguration.MSSQLStoreCleanupInterval));
                    GetAnyBucketPersister().RemoveSafeDeletedRows();
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception e)
                {
                    _logger.Error("RemoveSafeDeletedRows",
                        "SLU Persistence safe delete thread, Error: " + e.ToString());
                }
            }

            _logger.CriticalInfo("RemoveSafeDeletedRows()", "Thread responsible for persistence Soft Removal has stopped");
        }

        #endregion ThreadRoutines

        /// <summary>
        /// Handles the results of one pass. Failed and paused buckets are marked for the next pass,
        /// and a BucketNotTransferedException is retried without being logged. Tokens from the
        /// remaining buckets are gathered into one aggregate token for the observer.
        /// </summary>
        private void OnBatchApplied(Task<PersistedOperationsInfo[]> taskResults)
        {
            var persistenceResults = taskResults.Result;
            AggregateSyncToken syncToken = new AggregateSyncToken();
            if (persistenceResults != null && persistenceResults.Length > 0)
            {
                var exceptionBucketIds = new List<int>();
                List<Exception> exceptions = new List<Exception>();
                foreach (var result in persistenceResults)
                {
                    if (result != null)
                    {
                        if (result.Exception != null)
                        {
                            lock (_nonEmptyBucketsMutex)
                            {
                                _nonEmptyBuckets.Add(result.BucketId);
                                _startPersistenceThread.Set();
                            }

                            if (!(result.Exception is BucketNotTransferedException))
                            {
                                exceptionBucketIds.Add(result.BucketId);
                                // The inner exception is recorded instead of the outer one
                                // whenever it is present.
                                if (result.Exception.InnerException != null)
                                {
                                    exceptions.Add(result.Exception.InnerException);
                                }
                                else
                                {
                                    exceptions.Add(result.Exception);
                                }
                               
                            }
                        }
                        else
                        {
                            // A paused result has no token to commit; the bucket is only marked
                            // again.
                            if (result.IsPersistencePaused)
                            {
                                lock (_nonEmptyBucketsMutex)
                                {
                                    _nonEmptyBuckets.Add(result.BucketId);
                                    _startPersistenceThread.Set();
                                }
                            }
                            else if(result.SyncToken != null)
                            {
                                syncToken.CommitTokens.Add(result.SyncToken);
                            }
                        }
                    }
                }
                // At most one aggregate token is enqueued per batch, and only when at least one
                // bucket produced a token.
                if (syncToken != null && syncToken.CommitTokens.Count > 0)
                {
                    PersistenceObserver.EnqueueSyncToken(syncToken);
                }
                if (exceptionBucketIds != null && exceptionBucketIds.Count > 0 && exceptions != null)
                {
                    var ae = new AggregateException(exceptions);
                    _logger.Error("PersistenceBatchApplied", $"Persistence failed for buckets: { string.Join(",", exceptionBucketIds.Select(n =>n.ToString()).ToArray())}, due to: {ae}");
                }

                // Called for every non-empty batch, with an empty list when all buckets succeeded,
                // so the handler sees each batch outcome.
                _batchIntervalHandler.OnBatchApplied(exceptions);
            }
        }

        #region Non-Public Methods

        /// <summary>
        /// Removes the bucket from the failed and loading sets. The observer is told all data is
        /// loaded only when this call removed the last requested bucket; removing an absent id
        /// never notifies.
        /// </summary>
        private void RemoveBucketFromLoadingList(int bucketId)
        {
            lock (_failedBucketsSetMutex)
            {
                _bucketsFailedDuetoCacheFull.Remove(bucketId);
            }

            lock (_loadingBucketsSetMutex)
            {
                if (_bucketsRequestedForLoading.Remove(bucketId) && _bucketsRequestedForLoading.Count == 0)
                {
                    PersistenceObserver?.OnAllBucketsDataLoaded();
                }
            }
        }

        /// <summary>
        /// Checks buckets 0 through MaxBuckets-1 in order and stops at the first one with data.
        /// Every index it checks gets a persister in the map.
        /// </summary>
        private bool PersistedDataExists()
        {
            for (int i = 0; i < PersistenceObserver.MaxBuckets; i++)
            {
                if (GetOrCreateBucketPersister(i).IsDataPresent)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Interrupts the threads rather than joining them; the loops exit on the interrupt or the
        /// cancelled token. The replica sync loop ignores interrupts, so its token is cancelled
        /// only while disposing.
        /// </summary>
        private void StopThreads()
        {
            if (_logger.IsDebugEnabled) _logger.Debug("SLU: StopThreads().");
            _persistenceThread?.Interrupt();
            _persistenceRemovalThread?.Interrupt();
            _persistenceCancellationToken?.Dispose();
            _persistenceThread = null;
            _persistenceRemovalThread = null;
            if (IsDisposing) _queueSyncCancellationToken?.Cancel();
            _queueSyncThread?.Interrupt();
            _queueSyncCancellationToken?.Dispose();
            _queueSyncThread = null;
        }


        private IBucketPersistenceHandler GetBucketPersister(int bucketId)
        {
            lock (_persistersMutex)
            {
                _bucketWiseDataPersisters.TryGetValue(bucketId, out var persister);
                return persister;
            }
        }

        /// <summary>
        /// Copies the pairs under the lock so callers can iterate and call into handlers without
        /// holding _persistersMutex.
        /// </summary>
        private List<KeyValuePair<int, IBucketPersistenceHandler>> GetBucketPersistersSnapshot()
        {
            lock (_persistersMutex)
            {
                return new List<KeyValuePair<int, IBucketPersistenceHandler>>(_bucketWiseDataPersisters);
            }
        }

        /// <summary>
        /// Returns the first mapped persister, or null when the map is empty, because
        /// FirstOrDefault on an empty dictionary yields a default pair.
        /// </summary>
        private IBucketPersistenceHandler GetAnyBucketPersister()
        {
            lock (_persistersMutex)
            {
                return _bucketWiseDataPersisters.FirstOrDefault().Value;
            }
        }

        private IBucketPersistenceHandler GetOrCreateBucketPersister(int bucketId)
        {
            IBucketPersistenceHandler persister = null;
            // The first lookup takes the lock through GetBucketPersister. Under the lock the
            // dictionary is checked again, so two callers racing for the same bucket get one
            // persister and no duplicate. Removal in Dispose(int) and DisposeAllBuckets happens
            // under the same lock.
            if ((persister = GetBucketPersister(bucketId)) == null)
            {
                lock (_persistersMutex)
                {
                    _bucketWiseDataPersisters.TryGetValue(bucketId, out persister);
                    if (persister == null)
                    {
                        persister = new BucketDataPersister(bucketId, _configuration, _cacheHandler, PersistenceObserver, this, _persistenceStatsCounter, _isStartingAsMirror, _logger);
                        _bucketWiseDataPersisters[bucketId] = persister;
                    }
                }
            }

            return persister;
        }

        /// <summary>
        /// Handler for loader completion; Initialize also calls it directly with nulls when no
        /// loader is enabled.
        /// </summary>
        private void OnLoaderTaskCompleted(object sender, EventArgs e)
        {
            PersistenceStoreUtil.StoreMetaInfo("Loader-Job-Completed", true, _cacheHandler);
        }

        /// <summary>
        /// Version info is written before encryption info, and each is written only when absent, so
        /// existing metadata is kept.
        /// </summary>
        private void StoreMetaInfo()
        {
            StoreVersionInfo();
            StoreEncryptionInfo();
        }

        private void StoreVersionInfo()
        {
            string versionInfoKey = "Version-Info";
            // A new PersistedDataVersionInfo is stored only when none is found, so the version
            // recorded first stays.
            var forceVersion = PersistenceStoreUtil.FetchMetaInfo<PersistedDataVersionInfo>(versionInfoKey, _cacheHandler);
            if (forceVersion == null)
            {
                var version = new PersistedDataVersionInfo();
                PersistenceStoreUtil.StoreMetaInfo(versionInfoKey, version, _cacheHandler);
            }
        }

        private void StoreEncryptionInfo()
        {
            string encryptionInfoKey = "Encryption-Info";
            // Encryption settings are serialized to JSON and stored only when no entry exists and
            // this cache has encryption configured.
            var encryptionInfo = _cacheHandler.LoadCacheItem(1, encryptionInfoKey, PersistedDataType.Unknown);
            if (encryptionInfo.Value == null && _encryptionConfiguration != null)
            {
                StorageEntryInfo entry = new StorageEntryInfo();
                entry.Data = JsonConvert.SerializeObject(_encryptionConfiguration);
                _cacheHandler.StoreCacheItem(1, encryptionInfoKey, entry, PersistedDataType.Unknown);
            }
        }

        #endregion Non-Public Methods

        #region PersistenceQueueSync

        /// <summary>
        /// Starts the replica sync thread only if no live thread and no cancellation source exist.
        /// </summary>
        private void StartReplicaSyncQueueThread()
        {
            if (_queueSyncThread == null || (!_queueSyncThread.IsAlive))
            {
                if (_queueSyncCancellationToken == null)
                {
                    if (_logger.IsDebugEnabled)
                        _logger.Debug("SLU: Start().");
                    _queueSyncCancellationToken = new CancellationTokenSource();
                    _queueSyncThread = new Thread(SyncPersistenceQueueOnReplica);
                    _queueSyncThread.IsBackground = true;
                    _queueSyncThread.Name = "Replica Sync Queue";
                    _queueSyncThread.Start();
                }
            }
        }

        /// <summary>
        /// This applies sync tokens on a replica for the buckets marked by AddSyncToken, sleeping
        /// one batch interval first. Interrupt exceptions are swallowed, so the loop ends only when
        /// its token is cancelled. StopThreads cancels that token when the store is disposed.
        /// </summary>
        private void SyncPersistenceQueueOnReplica()
        {
            _logger.CriticalInfo("Data Persistence Store",
                "Thread responsible for persistence queue synchronization has started.");
            while (!_queueSyncCancellationToken.IsCancellationRequested)
            {
                try
                {
                    Thread.Sleep(TimeSpan.FromMilliseconds(_batchIntervalHandler.BatchInterval));
                    _startQueueSyncThread.WaitOne();


                    IList<int> temp;
                    // Draining and resetting under the lock pairs with the union and set in
                    // AddSyncToken, so a bucket flagged after this point wakes the next pass.
                    lock (_syncTokenBucketsMutex)
                    {
                        temp = new List<int>(_bucketsWithSyncToken);
                        _bucketsWithSyncToken.Clear();
                        _startQueueSyncThread.Reset();
                    }


                    if (temp != null)
                    {
                        foreach (var bucketId in temp)
                        {
                            // Buckets whose persister has been removed or never created are
                            // skipped.
                            GetBucketPersister(bucketId)?.ApplySyncToken();
                        }
                        if (_logger != null && _logger.IsInfoEnabled) _logger?.Info("SLU(ApplySyncTokens)", "Token applied on keys in replica");
                    }
                }
                catch (ThreadInterruptedException)
                {
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception e)
                {
                    _logger.Error("SLU Queue Sync Thread, Error: " + e.Message);
                    Thread.Sleep(TimeSpan.FromSeconds(_configuration.PersistenceOperationSetting.BatchInterval));
                }
            }
        }

        #endregion PersistenceQueueSync

        #region Fail safe reload

        /// <summary>
        /// Retry job for bucket loads that threw; created and started once by
        /// StartReloadFailedBucketsJob and stopped in Stop.
        /// </summary>
        Alachisoft.NCache.DataPersistence.StorageUnit.Common.DataloadingJob _reloadFailedBucketsJob = null;
        private object _loadingJobLock = new object();

        /// <summary>
        /// Creation and start happen under _loadingJobLock, so concurrent failures share one job.
        /// LoadData is then called outside the lock on every failure.
        /// </summary>
        private void StartReloadFailedBucketsJob()
        {
            lock (_loadingJobLock)
            {
                if (_logger.IsInfoEnabled)
                    _logger?.Info("SLU(StartReloadFailedBucketsJob)", "Reload Job initiated");

                if (_reloadFailedBucketsJob == null)
                {
                    _reloadFailedBucketsJob = new Common.DataloadingJob(_context, _context.DataPersistenceStore, ServiceConfiguration.LoadingFailureRetryJobInterval);
                    _reloadFailedBucketsJob.Start();
                }
            }

            _reloadFailedBucketsJob.LoadData();
        }

        #endregion
        /// <summary>
        /// Negative values are ignored, so this method can only raise the total.
        /// </summary>
        public void IncrementQueueSizeBy(long value)
        {
            if (value < 0)
                return;
            lock (this._sizeSyncLock)
            {

                this._inMemorySize += value;
            }
        }
        /// <summary>
        /// Clamps at zero: with a total of 100, decrementing by 150 leaves 0 rather than -50.
        /// </summary>
        public void DecrementQueueSizeBy(long value)
        {
            lock (this._sizeSyncLock)
            {
                long refined = this._inMemorySize - value;
                if (refined < 0)
                    refined = 0;
                this._inMemorySize = refined;
            }
        }
        public long IndexInMemorySize
        {
            get
            {
                lock (_sizeSyncLock)
                {
                    return _inMemorySize;
                }
            }
        }

        /// <summary>
        /// Locked flag checked by the loading paths and StopThreads. Dispose sets it for its whole
        /// run and clears it at the end.
        /// </summary>
        bool IsDisposing
        {
            get
            {
                lock (_disposeMutex)
                {
                    return _isDisposing;
                }
            }

            set
            {
                lock (_disposeMutex)
                {
                    _isDisposing = value;
                }
            }
        }

        /// <summary>
        /// Serializes DataExistsInPersistenceStore, so only the first caller queries the store and
        /// the others read the cached result.
        /// </summary>
        private object _dataExistsTransactionMutex = new object();


    }
}
