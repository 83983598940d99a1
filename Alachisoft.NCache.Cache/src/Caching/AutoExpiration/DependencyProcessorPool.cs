/*
 * Owns a fixed array of DependencyProcessor workers that share this pool's Mutex and pull work
 * through it from the ExtensibleDependencyManager. GetDependency and GetBulkDepdendencies only
 * forward to the manager. QueueUpdated wakes every sleeping worker after new entries are enqueued.
 * ManageWork logs any worker whose last batch took longer than the configured limit, and the
 * nested AutoExpirationTask is a scheduler task that calls it. Start creates and launches the
 * workers once, Stop interrupts them and cancels the task, and Dispose only calls Stop.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using Task = Alachisoft.NCache.Common.Threading.TimeScheduler.Task;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    internal class DependencyProcessorPool<DependencyType>:IDisposable where DependencyType:ExpirationHint, ISizable
    {
        private readonly int _maxProcessors;
        /// <summary>
        /// Sized to the processor count at construction; entries stay null until Start fills them.
        /// </summary>
        private readonly DependencyProcessor<DependencyType>[] _workers;
        private IDepdendencyProcessor _processDependency;
        private CacheRuntimeContext _context;
        private ExtensibleDependencyManager<DependencyType> _parent;
        /// <summary>
        /// Lock object shared with every worker: workers take queue entries and wait while holding
        /// it, and QueueUpdated pulses it.
        /// </summary>
        public readonly object Mutex = new object();
        private object _workers_mutex = new object();
        /// <summary>
        /// Batch duration above which ManageWork logs a worker; the constructor replaces this
        /// default.
        /// </summary>
        private int _workersMaxTime = 1500;
        private int _checkPeriod = 300;
        private AutoExpirationTask _taskExpiry;
        private ILogger _ncacheLogger;
        /// <summary>
        /// Reference to the dependency processor.
        /// To be used if dependency nedds to be processed dirrectly without
        /// adding it to the expiration monitor.
        /// </summary>
        public IDepdendencyProcessor ProcessDependency
        {
            get { return _processDependency; }
            set { _processDependency = value; }
        }
        /// <summary>
        /// Reference to the expiration manager.
        /// </summary>
        public ExpirationManager ExpirationManager { get; }
        /// <summary>
        /// Reference to the cache runtime context.
        /// </summary>
        public CacheRuntimeContext Context
        {
            get { return _context; }
        }
        /// <summary>
        /// Returns if the processor pool has started or not.
        /// </summary>
        private bool _isStarted;
        public bool IsStarted {
            get { return _isStarted; }
        }

        public DependencyProcessorPool(int processors, CacheRuntimeContext context, ExtensibleDependencyManager<DependencyType> parent,int maxWorkerTime)
        {
            _maxProcessors =processors ;
            _context = context;
            _workersMaxTime = maxWorkerTime;
            _workers = new DependencyProcessor<DependencyType>[processors];
            // Workers pass this manager, together with Context, to their
            // ExtensibleDependencyProcessor.
            this.ExpirationManager = context.ExpiryMgr;
            _parent = parent;
            _ncacheLogger = context.NCacheLog;
        }

        /// <summary>
        /// Wake all the tasks entries in the dependency queue are scanned and ready to be evaluated for current co relation.
        /// </summary>
        public void QueueUpdated()
        {
            lock (Mutex)
            {
                // PulseAll wakes every waiting worker. Each one rechecks both queues under the
                // lock, and any that finds nothing waits again.
                Monitor.PulseAll(Mutex);
            }
        }
        /// <summary>
        /// Called by workers while they hold Mutex; the manager then takes its own lock as well.
        /// </summary>
        public bool GetDependency(out object key, out DependencyType hint)
        {
            return _parent.GetDependency(out key,out hint );
        }
        public bool GetBulkDepdendencies(ref IDictionary<object,DependencyType> dependencies)
        {
            return _parent.GetBulkDependencies(ref dependencies);
        }
        /// <summary>
        /// Every dependency is reassesed and checks for the time taken to re evaluate expiration is being checked.
        /// If it has taken more time an alert is WARNED.
        /// </summary>
        public void ManageWork()
        {
            // Expects Start to have run, since the worker entries are created there.
            lock (_workers_mutex)
            {
                for (int i = 0; i < _maxProcessors; i++)
                {
                    // ProcessingTime is the worker's most recent sample; with a limit of 1500, a
                    // worker whose last batch measured 2000 is logged.
                    if (_workers[i].ProcessingTime > _workersMaxTime)
                    {
                        // Non-string keys become null through the as cast and appear as empty text
                        // in the message.
                        _ncacheLogger.CriticalInfo(_workers[i].Name, "Process is taking more time than the expected to determine expiration for Key " + (_workers[i].CurrentKeyProcessing as string));
                    }

                }
            }
        }

        /// <summary>
        /// Start the dependency processors.
        /// </summary>
        public void Start()
        {
            // The flag is checked and set before locking, so a repeated call returns at once and
            // workers are only created on the first call.
            if (_isStarted) return;
            _isStarted = true;
            // Locking the pool serializes Start with Stop.
            lock (this)
            {
                for (int i = 0; i < _maxProcessors; i++)
                {

                    // Intialize creates the thread and Start runs it, in that order; each worker
                    // uses this pool for its queues and Mutex.
                    _workers[i] = new DependencyProcessor<DependencyType>(this, _ncacheLogger);
                    _workers[i].Intialize();
                    _workers[i].Start();
                }
                _ncacheLogger.CriticalInfo("ExtensibleDependencPool", $"Extensible Dependency Manager has started {_maxProcessors} workers");
            }
        }

        /// <summary>
        /// Stop the dependency processors.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                for (int i = 0; i < _maxProcessors; i++)
                {
                    // The null check covers Stop being called before Start.
                    if (_workers[i] != null) _workers[i].Stop();
                }
                if (_taskExpiry != null)
                {
                    // Cancel clears the task's parent, so the scheduler sees it as cancelled and
                    // any later Run returns at once.
                    _taskExpiry.Cancel();
                    _taskExpiry = null;
                }
            }
        }

        /// <summary>
        /// Dispose the Pool of dependency processors being used.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Scheduler task: the scheduler asks IsCancelled and GetNextInterval, and calls Run, which
        /// invokes ManageWork until the task is cancelled.
        /// </summary>
        private class AutoExpirationTask : Task
        {
            private DependencyProcessorPool<DependencyType> _parent;
            private bool _isInProgress;
            private long _interval = 1000;

            internal AutoExpirationTask(DependencyProcessorPool<DependencyType> parent, long interval)
            {
                _parent = parent;
                _interval = interval;
            }

            public long Interval
            {
                get
                {
                    // Reads and writes of the interval lock the task itself, as Cancel and the
                    // Task members do.
                    lock (this)
                    {
                        return _interval;
                    }
                }
                set
                {
                    lock (this)
                    {
                        _interval = value;
                    }
                }
            }

            public void Cancel()
            {
                lock (this)
                {
                    _parent = null;
                }
            }

            public bool IsCancelled
            {
                // Becomes true once Cancel has cleared the parent.
                get { return _parent == null; }
            }

            #region [Task]

            bool Task.IsCancelled()
            {
                lock (this)
                {
                    return _parent == null;
                }
            }

            long Task.GetNextInterval()
            {
                lock (this)
                {
                    return _interval;
                }
            }

            void Task.Run()
            {
                if (_parent == null) return;
                try
                {
                    // Skips a run while the previous ManageWork call has not finished; exceptions
                    // from ManageWork are caught and discarded.
                    if (!_isInProgress)
                    {
                        _isInProgress = true;
                        _parent.ManageWork();
                        _isInProgress = false;
                    }
                }
                catch (Exception)
                {
                }
            }
            #endregion
        }
    }    
}
