/*
 * Runs the loading of persisted bucket data on one background thread, while LoadBucketDataTask
 * just wraps an action for an async processor. DataloadingJob creates its thread on the first
 * Start or LoadData. The thread waits on a manual-reset event, and each time LoadData sets it the
 * thread makes one pass that logs bucket loading status and loads persisted data for the cache's
 * functional buckets. Stop marks the job disposed and sets the event so a waiting thread wakes and
 * exits. LoadFromStoreResult pairs a cache entry with a flag saying the cache was full.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Monitoring;
using System.Diagnostics.Tracing;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Common.Threading.AsyncProcessor;


namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// Represents a task which tell to a cache to load particular bucket data form storage
    /// </summary>
    internal class LoadBucketDataTask : IAsyncTask
    {
        /// <summary>
        /// Action which needs to be performed.
        /// </summary>
        private Action _loadingAction;

        public LoadBucketDataTask(Action action)
        {
            _loadingAction = action;
        }

        /// <summary>
        /// Runs the data loading action.
        /// </summary>
        public void Process()
        {
            // A null action makes Process do nothing.
            _loadingAction?.Invoke();
        }
    }


    internal class DataloadingJob
    {
        /// <summary>
        /// Thread used for Loading Data.
        /// </summary>
        private Thread _loaderThread;

        /// <summary>
        /// Used to synchronize starting and stopping of the loader thread.
        /// </summary>
        private object _mutex;

        /// <summary>
        /// Provides access and caches the runtime context instance.
        /// </summary>
        private CacheRuntimeContext _cacheRuntimeContext;

        private IStorageLogicUnit _storageLogicUnit;

        private TimeSpan _waitingInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Set under the lock by Stop and checked by the loader thread before and after each wait;
        /// once true the thread leaves its loop.
        /// </summary>
        private bool _disposed;

        private bool _isStartDelayConfigured;
        /// <summary>
        /// Minutes to sleep after each signal before loading. It is set only by the three-argument
        /// constructor and applies on every pass, not just the first.
        /// </summary>
        private int _threadStartDelayInterval;

        private ManualResetEvent _startThread = new ManualResetEvent(false);
        public DataloadingJob(CacheRuntimeContext context, IStorageLogicUnit storageLogicUnit)
        {
            _mutex = new object();

            _cacheRuntimeContext = context;
            _storageLogicUnit = storageLogicUnit;
        }

        public DataloadingJob(CacheRuntimeContext context, IStorageLogicUnit storageLogicUnit, int threadStartDelay)
        {
            _mutex = new object();

            _cacheRuntimeContext = context;
            _storageLogicUnit = storageLogicUnit;

            _isStartDelayConfigured = true;
            _threadStartDelayInterval = threadStartDelay;
        }

        public void Start()
        {
            // The lock keeps concurrent callers from creating two loader threads.
            lock (_mutex)
            {
                if (_loaderThread == null)
                {
                    _loaderThread = new Thread(Run);
                    _loaderThread.Name = "PersistenceLoadingJob";
                    _loaderThread.IsBackground = true;
                    _loaderThread.Start();
                }
            }
        }

        public void Stop()
        {
            lock (_mutex)
            {
                // A job that was never started has nothing to stop, and _disposed stays false.
                if (_loaderThread == null)
                    return;
                _disposed = true;
            }

            // Set outside the lock to wake a thread blocked in WaitOne, so it sees _disposed and
            // exits.
            _startThread.Set();

            // Waits up to five seconds. A thread still sleeping or loading by then is interrupted,
            // and Run leaves its loop on ThreadInterruptedException.
            _loaderThread.Join(5000);

            if (_loaderThread.IsAlive)
            {
                _loaderThread.Interrupt();
            }
            _loaderThread = null;
        }

        public void LoadData()
        {
            // Checked without the lock; Start repeats the check under the lock, so racing calls
            // still create one thread.
            if (_loaderThread == null)
            {
                Start();
            }
            _startThread.Set();
        }

        private void Run()
        {
            while (true)
            {
                try
                {
                    if (_disposed)
                        break;

                    _startThread.WaitOne();

                    if (_disposed)
                        break;

                    if (_isStartDelayConfigured)
                        Thread.Sleep(TimeSpan.FromMinutes(_threadStartDelayInterval));

                    // Reset comes after the start delay, so LoadData calls made during the delay
                    // fold into this pass. A call made during loading leaves the event set and
                    // triggers another pass.
                    _startThread.Reset();

                    if (_cacheRuntimeContext.NCacheLog.IsInfoEnabled)
                        _cacheRuntimeContext.NCacheLog.Info("DataloadingJob.Run", "Loading thread started.");

                    // With no cache implementation the pass does nothing and the thread goes back
                    // to waiting.
                    if (_cacheRuntimeContext.CacheImpl != null)
                    {
                        _cacheRuntimeContext?.CacheImpl?.InternalCache?.LogLoadingStatusOfBuckets();
                        _cacheRuntimeContext.CacheImpl.LoadPersistedBucketsData(_cacheRuntimeContext.CacheImpl.GetFunctionalBuckets());
                    }
                }


                //continue through exceptions due to resource unavailibility, network problems
                //re-throw thread exceptions(aborted, interrupted) to allow graceful exit

                catch (ThreadAbortException)
                {
                    break;
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (Exception)
                {

                }
            }
        }

    }

    class LoadFromStoreResult
    {
        private bool _isCacheFull;
        CacheEntry _cacheEntry;

        public bool IsCacheFull { get { return _isCacheFull; } set { _isCacheFull = value; } }
        public CacheEntry CacheEntry { get { return _cacheEntry; } set { _cacheEntry = value; } }

        public LoadFromStoreResult(bool isCacheFull, CacheEntry cacheEntry)
        {
            _isCacheFull = isCacheFull;
            _cacheEntry = cacheEntry;
        }
    }
}
