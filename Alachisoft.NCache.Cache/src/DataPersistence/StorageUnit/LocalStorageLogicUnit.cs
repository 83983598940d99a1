/*
 * Persists cache data for one cache through a single bucket, always numbered 0, and loads it back.
 * The constructor builds the configuration, the data handler, the counters and the loading
 * processor. Initialize then creates the bucket persister, starts two background threads, checks
 * store ownership and writes meta entries. AddOperation queues work in the persister and signals
 * the persister thread, which runs one batch at a time and re-signals itself after a failed or
 * paused batch. The pause and resume calls move a shared latch that the persister thread waits on
 * before each batch. Loading requests run on an async processor, and a failed load starts a retry
 * job.
 */
using System;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.ProcessingQueue;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Cache.DataPersistence.StorageLogicUnit.Indexing;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceBatch;
using Alachisoft.NCache.Cache.DataPersistence.Statistics;
using Newtonsoft.Json;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.DataPersistence;
using Exception = System.Exception;
namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    internal partial class LocalStorageLogicUnit : IStorageLogicUnit, IDisposable, ISizableIndex, IPersistenceQueueSizeObserver
    {


        #region[Fields]

        /// <summary>
        /// The only bucket this unit uses: the persister is built for it and AddOperation rewrites
        /// every operation's bucket to it.
        /// </summary>
        private const int Bucket_Id = 0;
        /// <summary>
        /// Logger 
        /// </summary>
        private ILogger _logger;

        /// <summary>
        /// Periodic persistence thread
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Thread responsible for soft removing of rows
        /// </summary>
        private Thread _removalThread;
        /// <summary>
        /// State bits for the persister thread. The constructor sets it to ThreadStarted, and pause
        /// and resume move it through Pausing, Paused and Resuming. PersistData waits for
        /// ThreadStarted before each batch.
        /// </summary>
        private Latch _persistenceThreadState;
        /// <summary>
        /// Created by Start, cancelled by Stop, then disposed and set to null by Clear. Each worker
        /// thread keeps a local copy of the source it was started with.
        /// </summary>
        private CancellationTokenSource _token = null;

        /// <summary>
        /// Indicates whether the logic unit has been started or not.
        /// </summary>
        private bool _started = false;

        /// <summary>
        /// Name of the cache
        /// </summary>
        private string _cacheName;

        private CacheRuntimeContext _context;

        /// <summary>
        /// The handler to store and retrive NCache items from one data source
        /// </summary>
        private ICacheDataHandler _cacheHandler;

        /// <summary>
        /// The persistence configuration
        /// </summary>
        private PersistenceConfiguration _configuration;

        /// <summary>
        /// Handler responsible for loading/persisting all the data
        /// </summary>
        private IBucketPersistenceHandler _dataPersister;

        /// <summary>
        /// Set only when the constructor's properties contain an "encryption" entry. It is passed
        /// to PersistedDataIndicesGenerator.
        /// </summary>
        public bool _isEncryptionEnabled = false;

        /// <summary>
        /// Non-null only when encryption is configured; StoreEncryptionInfo writes it to the store
        /// as JSON.
        /// </summary>
        private EncryptionConfiguration _encryptionConfiguration;

        /// <summary>
        /// This would be used to dynamically alter the persistence inter
        /// </summary>
        private BatchIntervalHandler _batchIntervalHandler;
        /// <summary>
        /// Auto-reset signal that PersistData waits on in each loop iteration. AddOperation sets it
        /// after a successful queue, and OnBatchApplied sets it after a failed or paused batch.
        /// Several sets before the wait count as one wake-up.
        /// </summary>
        private AutoResetEvent _startPersistenceThread = new AutoResetEvent(false);

        public bool IsPersistenceThreadPaused
        {
            get
            {
                // True only once a pause has finished, not while it is still in the Pausing state.
                return _persistenceThreadState.IsAnyBitsSet(PersistenceThreadState.ThreadPaused);
            }
        }

        /// <summary>
        /// Null until DataExistsInPersistenceStore first succeeds. From then on that call returns
        /// the cached answer without reading the store.
        /// </summary>
        private bool? _isDataPresentInStore;

        /// <summary>
        /// Started by Start and stopped by Stop. It runs the tasks queued by LoadBucketData.
        /// </summary>
        private AsyncProcessor _loadingtaskProcessor;

        private IPersistenceStatisticsCounter _persistenceStatsCounter;
        public IPersistenceStatisticsCounter PersistenceStatsCounter { get => _persistenceStatsCounter; }

        /// <summary>
        /// Flag indicating whether persistence is enabled or disabled
        /// </summary>
        public bool IsPersistenceEnabled { get; }

        /// <summary>
        /// Read and written only through IsDisposing, under _disposeMutex.
        /// </summary>
        private bool _isDisposing = false;
        private object _disposeMutex = new object();

        /// <summary>
        /// Keeps track whether the cache is being disposed or not
        /// </summary>
        private bool IsDisposing
        {
            get
            {
                lock (_disposeMutex)
                    return _isDisposing;
            }
            set
            {
                lock (_disposeMutex)
                    _isDisposing = value;
            }
        }

        /// <summary>
        /// Uses the same lock as IncrementQueueSizeBy and DecrementQueueSizeBy, so a reader never
        /// sees a half-applied change.
        /// </summary>
        public long IndexInMemorySize
        {
            get
            {
                lock (_sizeSyncObject)
                    return _inMemorySize;
            }
        }

        private object _pausePersistenceMutex = new object();
        private readonly object _pausePulseKey = new object();

        /// <summary>
        /// Guarded by _loadingFailureLock through IsAnyBucketFailedDuetoCacheFull.
        /// </summary>
        private bool _isLoadingFailedDuetoCacheFull = false;

        /// <summary>
        /// This is true when some buckets were requested before data persistence started and now Operation Queue is about to receive these buckets
        /// </summary>
        public bool IsAnyBucketRequestedForLoading
        {
            get
            {
                // This unit never reports buckets waiting for loading.
                return false;
            }
        }

        /// <summary>
        /// LoadBucketDataInternal sets this to true when the persister's load returns false and
        /// back to false after a successful load.
        /// </summary>
        public bool IsAnyBucketFailedDuetoCacheFull
        {
            get
            {
                lock (_loadingFailureLock)
                    return _isLoadingFailedDuetoCacheFull;
            }
            set
            {
                lock (_loadingFailureLock)
                    _isLoadingFailedDuetoCacheFull = value;
            }
        }

        private object _loadingFailureLock = new object();

        private long _inMemorySize;
        private object _sizeSyncObject = new object();
        /// <summary>
        /// The cache implementation from the runtime context. It is handed to the persister, told
        /// when loading completes, and asked by ClearData for its functional buckets.
        /// </summary>
        private IDataPersistenceObserver PersistenceObserver { get => _context.CacheImpl; }

        /// <summary>
        /// A fixed value; it is not read from the configuration.
        /// </summary>
        public double BucketsLoadWaitTimeoutInterval => 85d;

        /// <summary>
        /// Created and started once by StartReloadFailedBucketsJob under _loadingJobLock, and
        /// stopped by Stop.
        /// </summary>
        private DataloadingJob _reloadFailedBucketsJob;
        private object _loadingJobLock = new object();

        /// <summary>
        /// Lets only one caller at a time check or fill the cached data-exists flag.
        /// </summary>
        private object _dataExistsTransactionMutex = new object();

        public IPersistedDataIndicesGenerator PersistedDataIndicesGenerator { get; }
        #endregion

        /// <summary>
        /// Sets up configuration, handler and counters only; the persister and threads do not exist
        /// until Initialize runs. The counters are created before the handler's Initialize because
        /// the handler receives them. The encryption flag is set before
        /// PersistedDataIndicesGenerator, which is built from it.
        /// </summary>
        public LocalStorageLogicUnit(string cacheName, CacheRuntimeContext context, IDictionary properties, CacheInfo cacheInfo)
        {
            _persistenceThreadState = new Latch(PersistenceThreadState.ThreadStarted);
            PersistenceConfiguration persistenceConfiguration = new PersistenceConfiguration(cacheName, (IDictionary)properties["cache"]);
            if( properties.Contains("encryption"))
            {
                _encryptionConfiguration = new EncryptionConfiguration(cacheName, properties);
                _isEncryptionEnabled = true;
            }
            _configuration = persistenceConfiguration;
            IsPersistenceEnabled = persistenceConfiguration.IsPersistenceEnabled;
            // Copies the cache's storage size from the cache root configuration into the
            // persistence configuration.
            persistenceConfiguration.CacheSize= context.CacheRoot.Configuration.Storage.Size;


            _cacheName = cacheName;
            _context = context;
            _logger = context.NCacheLog;
            
            //Initializing the cache handler
            _cacheHandler = new NCacheDataHandler();

            var counter = InitializeCounters(cacheInfo, context.InProc, false);
            _cacheHandler.Initialize(_cacheName, _configuration,counter,  _logger);
            _persistenceStatsCounter = counter;


            _loadingtaskProcessor = new AsyncProcessor();
            PersistedDataIndicesGenerator = new PersistedDataIndicesGenerator(_cacheName, _isEncryptionEnabled);

            _batchIntervalHandler = new BatchIntervalHandler(persistenceConfiguration);
        }


        /// <summary>
        /// Needs Initialize to have run first, because it calls into _dataPersister. It acts only
        /// from the ThreadStarted state, so a second call while pausing or paused does nothing. The
        /// state becomes Paused only after the persister has both paused and validated the pause.
        /// </summary>
        public void PausePersistence()
        {
            if (_persistenceThreadState.IsAnyBitsSet(PersistenceThreadState.ThreadStarted))
            {
                // Once the state leaves ThreadStarted, PersistData holds back before its next
                // batch at its wait for that state.
                _persistenceThreadState.SetStatusBit(PersistenceThreadState.ThreadPausing, PersistenceThreadState.ThreadStarted);
                  
                this._dataPersister.PausePersistence();
                this._dataPersister.ValidatePause();

                _persistenceThreadState.SetStatusBit(PersistenceThreadState.ThreadPaused, PersistenceThreadState.ThreadPausing);
                
                // The null-conditional keeps logging optional here.
                this._logger?.CriticalInfo("SuspendPersistence()", "Data persistence has been suspended for all buckets");
            }
        }

        /// <summary>
        /// Acts only from the Paused state, so a call during an unfinished pause, or with no pause
        /// at all, does nothing.
        /// </summary>
        public void ResumePersistence()
        {
            if (_persistenceThreadState.IsAnyBitsSet(PersistenceThreadState.ThreadPaused))
            {
                _persistenceThreadState.SetStatusBit(PersistenceThreadState.ThreadResuming, PersistenceThreadState.ThreadPaused);
               

                this._dataPersister.ResumePersistence();

                // Restoring ThreadStarted releases PersistData from its wait so batches continue.
                _persistenceThreadState.SetStatusBit(PersistenceThreadState.ThreadStarted, PersistenceThreadState.ThreadResuming);
                _logger?.CriticalInfo("ResumePersistence()", "Data persistence has been resumed for all suspended buckets");
            }
        }

        /// <summary>
        /// Initializes the queues and threads for periodic and operational persistence
        /// </summary>
        public void Initialize()
        {
            try
            {
                // A new persister is created on every call, including when the threads are already
                // running.
                this._dataPersister = new BucketDataPersister(Bucket_Id, this._configuration, this._cacheHandler, this.PersistenceObserver, this, _persistenceStatsCounter, false,_logger);

                if (_started == false)
                {
                    // Start and the flag run only on the first call or after Stop. The threads
                    // call into _dataPersister, which was created just above.
                    Start();
                    _started = true;

                    if (_logger.IsDebugEnabled) _logger.Debug(_cacheName + " constructed StorageLogicUnit");
                }


                // Runs before StoreMetaInfo, so a store owned by another cache throws before any
                // meta entry is written.
                ValidateOwnershipInfo();

                // Store meta information before beginning
                StoreMetaInfo();

                // With a cache loader enabled, Loader-Job-Completed is written when the loader
                // reports completion. Otherwise it is written right away through
                // OnLoaderTaskCompleted(null, null).
                if (_context.CRMgr != null && _context.CRMgr.CacheLoaderManager != null)
                {
                    if (_context.CRMgr.CacheLoaderManager.IsCacheloaderEnabled)
                        _context.CRMgr.CacheLoaderManager.OnLoaderTaskCompleted += OnLoaderTaskCompleted;
                    else
                        OnLoaderTaskCompleted(null, null);
                }
                else
                    OnLoaderTaskCompleted(null, null);
            }
            catch (Exception exc)
            {
                _logger?.Error("LocalStorageLogicUnit.Initialize", $"Persistence store could not be initialized due to: {exc}");
                // The error is logged and then rethrown unchanged to the caller.
                throw;
            }
        }

        #region[Private Methods]

        /// <summary>
        /// Body of the PersistenceCleaner thread. It sleeps for the configured cleanup interval,
        /// then asks the persister to permanently remove soft-deleted rows. An interrupt from Clear
        /// ends the loop. Any other error is logged and the loop goes on.
        /// </summary>
        private void RemoveSafeDeletedRows()
        {
            // A local copy, because Clear sets the field to null while this loop may still be
            // running.
            CancellationTokenSource token = _token;
            _logger.CriticalInfo("RemoveSafeDeletedRows", "Thread responsible for data persistence softly removed rows to permanently remove.");
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // TimeSpan(0, n, 0) is n minutes; for example, 5 gives a five-minute pause
                    // between cleanups.
                    Thread.Sleep(new TimeSpan(0, ServiceConfiguration.MSSQLStoreCleanupInterval, 0));

                    _dataPersister.RemoveSafeDeletedRows();
                }
                catch (ThreadInterruptedException)
                {
                    // Clear interrupts the thread during its sleep, and that exception ends the
                    // loop.
                    break;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception exc)
                {
                    _logger.Error("RemoveSafeDeletedRows", "SLU Persistence safe delete thread, Error: " + exc.ToString());
                }
            }
            _logger.Info("RemoveSafeDeletedRows", "Thread responsible for persistence soft remove has stopped");
        }
        #endregion

        #region IStorageLogicUnit Members
        /// <summary>
        /// The loading processor is started on every call. The two worker threads are created only
        /// when no persister thread is alive and no token exists.
        /// </summary>
        public void Start()
        {
            this._loadingtaskProcessor.Start();

            if (_logger.IsInfoEnabled) _logger.Info("SLU(Start)", "Persistecne and loading threads initilized");
            if (_thread == null || !_thread.IsAlive)
            {
                // A non-null token means the threads were started before and Stop has not run, so
                // no second pair of threads is created. Clear disposes the token and resets the
                // field.
                if (_token == null)
                {
                    if (_logger.IsDebugEnabled) _logger.Debug("SLU: Start().");
                  
                    _token =new CancellationTokenSource();
                    // Both threads are background threads, so they do not keep the process
                    // running.
                    _thread = new Thread(new ThreadStart(PersistData));
                    _thread.IsBackground = true;
                    _thread.Name = "Cache Data Persister";
                    _thread.Start();

                    //Start softly removing rows
                    _removalThread = new Thread(new ThreadStart(RemoveSafeDeletedRows));
                    _removalThread.IsBackground = true;
                    _removalThread.Name = "PersistenceCleaner";
                    _removalThread.Start();
                }
            }
        }

        /// <summary>
        /// Does the shutdown work only while started. The token is cancelled before Clear, because
        /// Clear disposes it and sets the field to null. The loading processor and the retry job
        /// are stopped afterwards.
        /// </summary>
        public void Stop()
        {
            if(_started)
            {
                this._token?.Cancel();

                Clear();

                this._loadingtaskProcessor?.Stop();
                this._reloadFailedBucketsJob?.Stop();
                this._started = false;
            }
            if (_logger.IsInfoEnabled) _logger.Info("SLU: Stop().", "Persistence thread stopped.");   
        }




        #region [IStorageLogic implementation]

        /// <summary>
        /// The bucket id is not used, because the persister holds only bucket 0.
        /// </summary>
        public LoadFromStoreResult LoadCacheEntry(string key, int bucketId)
        {
            return _dataPersister.LoadCacheEntry(key);
        }

        /// <summary>
        /// Returns null when the persister has not been created yet. Otherwise returns the
        /// persister's result, and wakes the persister thread only when queuing succeeded.
        /// </summary>
        public QueuePersistenceOpResult AddOperation(AbstractPersistenceOperation operation)
        {
            QueuePersistenceOpResult opeInfo = null;
            if (this._logger.IsInfoEnabled) this._logger.Info("AddOperation", "Persistence operation received for key: " + operation.Key + ".");

            if (_dataPersister != null)
            {
                // The local store keeps every key in its one bucket, where an operation reads what it builds on.
                operation.BucketId = Bucket_Id;
                opeInfo = _dataPersister.AddOperation(operation);

                if (opeInfo != null && opeInfo.IsOperationSuccessful)
                {
                    _startPersistenceThread.Set();
                }
            }
            return opeInfo;
        }

        /// <summary>
        /// Builds one clear operation for each functional bucket the cache reports. AddOperation
        /// rewrites each one to bucket 0, so three functional buckets give three clear operations
        /// on bucket 0, with results in bucket order.
        /// </summary>
        public IList<QueuePersistenceOpResult> ClearData()
        {
            // create result list
            IList<QueuePersistenceOpResult> resultlist = new List<QueuePersistenceOpResult>();
            // get buckets 
            foreach (int bucketId in PersistenceObserver.GetFunctionalBuckets())
            {
                ClearBucketDataOperation operation = new ClearBucketDataOperation(bucketId);
                resultlist.Add(AddOperation(operation));
            }
            return resultlist;

        }

        /// <summary>
        /// Returns false while disposing or when the persister refuses the load request. Otherwise
        /// it queues the load and returns true before any data has been read. The bucket id is not
        /// used.
        /// </summary>
        public bool LoadBucketData(int bucketId)
        {
            if (IsDisposing)
                return false;

            if (_dataPersister.RequestLoading(out _))
            {
                this._loadingtaskProcessor.Enqueue(new LoadBucketDataTask(() => LoadBucketDataInternal()));
                return true;
            }

            return false;
        }

        /// <summary>
        /// The disposing flag makes LoadBucketData and any queued load skip their work. The
        /// persister and the counters are disposed before Stop ends the threads, and the flag is
        /// cleared at the end.
        /// </summary>
        public void Dispose()
        {

            IsDisposing = true;

            this._dataPersister?.Dispose();

            this._persistenceStatsCounter?.Dispose();

            Stop();


            IsDisposing = false;
            if (this._logger != null && this._logger.IsInfoEnabled)
                this._logger?.Info("DataPersistenceStore", $"Disposed.");

        }

        /// <summary>
        /// The coordinator asks the persister directly and records the answer as the Data-Exists
        /// meta entry. Other nodes read that entry instead. After a success the answer is cached;
        /// on an exception the cache stays empty and the error is rethrown, so the next call tries
        /// again.
        /// </summary>
        public bool DataExistsInPersistenceStore(bool isCoordinatorNode)
        {
            lock (_dataExistsTransactionMutex)
            {
                try
                {
                    // if field _isDataPresentInStore has value, no need to retrieve metadata from db
                    if (_isDataPresentInStore.HasValue)
                        return _isDataPresentInStore.Value;
                    bool dataExistsInStore = false;
                    if (isCoordinatorNode)
                    {
                        dataExistsInStore = this.PersistedDataExists();

                        PersistenceStoreUtil.StoreMetaInfo("Data-Exists", dataExistsInStore, _cacheHandler);
                    }
                    else
                        dataExistsInStore = PersistenceStoreUtil.FetchMetaInfo<bool>($"Data-Exists", _cacheHandler);

                    _isDataPresentInStore = dataExistsInStore;
                    return dataExistsInStore;
                }
                catch (Exception exc)
                {
                    this._logger?.Error("IsDataPresentInStore", $"Unable to read metadata from store due to: {exc}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns false only when data exists and the Loader-Job-Completed entry is true. For
        /// example, data present but the loader flag false gives true. The check runs as
        /// coordinator, so on its first call it may write the Data-Exists entry.
        /// </summary>
        public bool IsLoaderStartRequired
        {
            get
            {
                bool res = true;
                bool needToClearStoreData = DataExistsInPersistenceStore(isCoordinatorNode: true);
                bool isPreviousJobCompleted = PersistenceStoreUtil.FetchMetaInfo<bool>($"Loader-Job-Completed", _cacheHandler);

                if (needToClearStoreData && isPreviousJobCompleted)
                    res = false;

                return res;
            }
        }

        private bool PersistedDataExists()
        {
            return _dataPersister.IsDataPresent;
        }

        /// <summary>
        /// Passes the wind-up straight to the loading processor and logs before and after.
        /// </summary>
        public void WindUpTask()
        {
            this._logger?.CriticalInfo("DataPersistenceStore", "WindUp Task Started.");
            this._loadingtaskProcessor?.WindUpTask();
            this._logger?.CriticalInfo("DataPersistenceStore", "WindUp Task Ended.");
        }

        /// <summary>
        /// Waits for pending tasks completion. Task whose interval is greater than value of <paramref name="interval"/> is aborted.
        /// </summary>
        /// <param name="interval">Timeout interval.</param>
        public void WaitForShutdown(long interval)
        {
            this._logger?.CriticalInfo("DataPersistenceStore", "Waiting for Persistence and Loading shutdown tasks completion.");
            this._loadingtaskProcessor?.WaitForShutDown(interval);
            this._logger?.CriticalInfo("DataPersistenceStore", "Shutdown task completed.");
        }

        /// <summary>
        /// Copies the persister's current queue count into the persistence counter.
        /// </summary>
        public void SetPersistenceCounterValues()
        {
            this._persistenceStatsCounter.SetPersistenceQueueCounter(this._dataPersister.PersistenceQueueCount);
        }

        /// <summary>
        /// Reads the OwnerCacheName meta entry. A missing value passes. A stored name that differs,
        /// ignoring case, throws; so "MyCache" against "mycache" passes, while any other name fails
        /// Initialize.
        /// </summary>
        private void ValidateOwnershipInfo()
        {
            KeyValuePair<string,string> loadCacheItemResult = this._cacheHandler.LoadCacheItem(1, "OwnerCacheName", PersistedDataType.Meta);
            if (loadCacheItemResult.Value != null && !(Convert.ToString(loadCacheItemResult.Value).Equals(_cacheName, StringComparison.InvariantCultureIgnoreCase)))
            {
                throw new Exception($"Persistence store is in ownership of another Cache \"{Convert.ToString(loadCacheItemResult.Value)}\".");
            }
        }


        /// <summary>
        /// Runs on the loading processor. A true result clears the cache-full flag and tells the
        /// cache that all buckets are loaded. A false result only sets that flag. Only an exception
        /// starts the retry job.
        /// </summary>
        private void LoadBucketDataInternal()
        {
            if (IsDisposing)
                return;

            try
            {
                if (this._dataPersister != null)
                {
                    if (this._dataPersister.LoadBucketData())
                    {
                        IsAnyBucketFailedDuetoCacheFull = false;

                        this.PersistenceObserver?.OnAllBucketsDataLoaded();
                    }
                    else
                        IsAnyBucketFailedDuetoCacheFull = true;
                }
            }
            catch(Exception ex)
            {
                StartReloadFailedBucketsJob();
                this._logger?.Error($"Data loading failed for due to: {ex}");
            }
        }

        /// <summary>
        /// The job is created and started once, under the lock. LoadData is then called outside the
        /// lock on every call, including the first.
        /// </summary>
        private void StartReloadFailedBucketsJob()
        {
            lock (this._loadingJobLock)
            {
                if (this._logger.IsInfoEnabled)
                    this._logger?.Info("SLU(StartReloadFailedBucketsJob)", $"Reload Job initiated");

                if (this._reloadFailedBucketsJob == null)
                {
                    this._reloadFailedBucketsJob = new DataloadingJob(_context, _context.DataPersistenceStore, ServiceConfiguration.LoadingFailureRetryJobInterval);
                    this._reloadFailedBucketsJob.Start();
                }
            }

            this._reloadFailedBucketsJob.LoadData();
        }

        /// <summary>
        /// Cancels Loading of bucket data
        /// </summary>
        public void CancelBucketLoadingTask(int bucketId)
        {
            this._dataPersister?.CancelBucketLoadingTask();
        }

    
        #endregion


        #region Changes in Persistence for queue

        /// <summary>
        /// Body of the persister thread. Each iteration sleeps for the current batch interval in
        /// milliseconds, waits for the signal, then waits for the running state. It then blocks
        /// until the batch and OnBatchApplied finish, so batches never overlap. After an error it
        /// logs and sleeps for the configured BatchInterval read as seconds.
        /// </summary>
        private void PersistData()
        {
            // A local copy, because Clear sets the field to null while this loop may still be
            // running.
            CancellationTokenSource token = _token;
            _persistenceThreadState.WaitForAny(PersistenceThreadState.ThreadStarted);
            _logger.CriticalInfo("Data Persistence Store Run()", "Thread responsible for data persistence has started.");
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The interval comes from BatchIntervalHandler, which OnBatchApplied updates
                    // after each batch.
                    Thread.Sleep(TimeSpan.FromMilliseconds(this._batchIntervalHandler.BatchInterval));

                    _startPersistenceThread.WaitOne();

                    _persistenceThreadState.WaitForAny(PersistenceThreadState.ThreadStarted);

                    if (this._dataPersister != null)
                    {
                        var task = this._dataPersister.PersistData();
                        // A null task means the persister has no batch to run this time.
                        if (task != null)
                        {
                            // The persister returns a task that has not been started, and this
                            // loop starts it; Task.Start throws on a task that is already running.
                            task.Start();
                            // Waiting on the continuation makes the loop wait for OnBatchApplied
                            // too. If that throws, Wait raises an AggregateException, which the
                            // general handler below logs before sleeping.
                            task.ContinueWith(info =>
                            {
                                this.OnBatchApplied(info);
                            }).Wait();
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (Exception exc)
                {
                    _logger.Error($"SLU Persistence Thread, Error: " + exc.Message) ;
                    Thread.Sleep(TimeSpan.FromSeconds(_configuration.PersistenceOperationSetting.BatchInterval));
                }
            }
            if (_logger.IsInfoEnabled) _logger.Info("Data Persistence Store Run()", "Thread responsible for persistence has stopped");
        }

        /// <summary>
        /// With no result info nothing is signalled, so the thread stays idle until the next
        /// AddOperation. A failed batch re-signals the thread so it retries without new work, and
        /// passes the exception to the interval handler. A paused result also re-signals. Whatever
        /// the outcome, the handler then receives a null list.
        /// </summary>
        private void OnBatchApplied(Task<PersistedOperationsInfo> taskResult)
        {
            PersistedOperationsInfo persistedOperationsInfo = taskResult.Result;
            if (persistedOperationsInfo != null)
            {
                if (persistedOperationsInfo.Exception!=null)
                {
                    this._startPersistenceThread.Set();
                    this._logger.Error("PersistenceBatchApplied", $"Persistence failed due to: {persistedOperationsInfo.Exception}");
                    _batchIntervalHandler?.OnBatchApplied(new List<Exception>() { persistedOperationsInfo.Exception });
                }
                else if (persistedOperationsInfo.IsPersistencePaused)
                    _startPersistenceThread.Set();

                _batchIntervalHandler?.OnBatchApplied(null);
            }
        }
        #endregion


        #region[Changes for bucket/database ownership]

        /// <summary>
        /// clear this;s worker threads
        /// </summary>
        private void Clear()
        {
            if (_logger.IsDebugEnabled) _logger.Debug("SLU: Clear().");           
            if (_thread != null) _thread.Interrupt();
            if (_removalThread != null) _removalThread.Interrupt();

            // The token is disposed here and its field reset, so a later Start creates new
            // threads.
            this._token.Dispose();
            this._token = null;
            _thread = null;
        }
        #endregion

        
        /// <summary>
        /// Writes Loader-Job-Completed as true; IsLoaderStartRequired reads this entry.
        /// </summary>
        private void OnLoaderTaskCompleted(object sender, EventArgs e)
        {
            PersistenceStoreUtil.StoreMetaInfo("Loader-Job-Completed", true, _cacheHandler);

        }

        /// <summary>
        /// Writes a default version entry only when none is stored; a stored version is never
        /// replaced.
        /// </summary>
        private void StoreVersionInfo()
        {
            string tag = $"Version-Info";
            var dataVersionInfo = PersistenceStoreUtil.FetchMetaInfo<PersistedDataVersionInfo>(tag, _cacheHandler);
            if (dataVersionInfo == null)
            {
                // default version information
                 dataVersionInfo = new PersistedDataVersionInfo();
                // store it to datasource
                PersistenceStoreUtil.StoreMetaInfo(tag, dataVersionInfo, _cacheHandler);
            }
        }

        /// <summary>
        /// Runs during Initialize after the ownership check, so the meta entries go only into a
        /// store this cache owns.
        /// </summary>
        private void StoreMetaInfo()
        {
            //version info
            StoreVersionInfo();

            //storeEncryption info
            StoreEncryptionInfo();
        }

        /// <summary>
        /// Writes the encryption settings as JSON only when no entry exists and encryption is
        /// configured. An existing entry is never overwritten, even when the current settings
        /// differ.
        /// </summary>
        void StoreEncryptionInfo()
        {
            string tag = $"Encryption-Info";
            KeyValuePair<string, string> data = this._cacheHandler.LoadCacheItem(1, tag, PersistedDataType.Meta);
            if (data.Value == null)
            {
                if(this._encryptionConfiguration != null)
                {
                    // store new encryption configuration to datasource
                    StorageEntryInfo storageEntryInfo = new StorageEntryInfo();
                    storageEntryInfo.Data = JsonConvert.SerializeObject(this._encryptionConfiguration);
                    this._cacheHandler.StoreCacheItem(1, tag, storageEntryInfo, PersistedDataType.Meta);
                }
            }
        }


        /// <summary>
        /// Negative values are ignored, so -10 leaves the size as it was.
        /// </summary>
        public void IncrementQueueSizeBy(long value)
        {

            if (value < 0)
                return;
            lock (_sizeSyncObject)
            {
                this._inMemorySize += value;
            }
        }

        /// <summary>
        /// The result never goes below zero: 100 minus 150 stores 0.
        /// </summary>
        public void DecrementQueueSizeBy(long value)
        {
            lock (_sizeSyncObject)
            {
                var newQueueSize = this._inMemorySize - value;
                if (newQueueSize < 0)
                    newQueueSize = 0;

                this._inMemorySize = newQueueSize;
            }
        }

        #region [Not Required]
        /// <summary>
        /// Returns null both as the result and through keysList.
        /// </summary>
        public ArrayList GetOperationsToBePersisted(int bucketId, bool removeOperationsInQueue, out ArrayList keysList)
        {
            keysList = null;
            return null;
        }

        /// <summary>
        /// This and the following bucket callbacks have empty bodies in this unit, which works only
        /// with bucket 0.
        /// </summary>
        public void AddOperations(int bucketId, ArrayList operations)
        {
            
        }

        public void OnBucketReceived(int bucketId)
        {
            
        }

        public void OnBucketReceiveStarted(int bucketId)
        {
            
        }

        public void RemoveOperations(IDictionary successfullyPersistedOperations)
        {
            
        }

        public void DisposeConnection(int bucketId)
        {
            
        }

        public void Dispose(int bucketId)
        {
            
        }

        public void AddQueueMark(PersistenceQueueMark persistenceQueueMark)
        {
            
        }

        public void AddSyncToken(AggregateSyncToken persistenceSyncToken)
        {
           
        }

        #endregion

        /// <summary>
        /// Empty: this unit keeps no extra buckets to remove.
        /// </summary>
        public void RemoveExtraBuckets(IList<int> myOwnedBuckets)
        {
            
        }

        /// <summary>
        /// Empty: a cache-full load failure is tracked through IsAnyBucketFailedDuetoCacheFull
        /// instead.
        /// </summary>
        public void OnBucketFailedDuetoCacheFull(int bucketId)
        {
            
        }
        #endregion
    }

    
    /// <summary>
    /// Stores the configuration, logger, data handler and callback given to its constructor in
    /// private fields.
    /// </summary>
    internal class OperationQueue
    {
        private PersistenceConfiguration persistenceConfig;
        private ILogger logger;
        private ICacheDataHandler cacheHandler;
        private Action action;

        public OperationQueue(PersistenceConfiguration persistenceConfig, ILogger logger, ICacheDataHandler cacheHandler, Action action)
        {
            this.persistenceConfig = persistenceConfig;
            this.logger = logger;
            this.cacheHandler = cacheHandler;
            this.action = action;
        }
    }
}
