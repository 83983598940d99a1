using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>
    /// Keeps one atomic queue and one queue per bulk dependency type, keyed by the type's full
    /// name, and hands work to the processor pool.
    /// </summary>
    internal class ExtensibleDependencyManager<DependencyType>:IDisposable where DependencyType : ExpirationHint, ISizable
    {
        private ILogger _ncacheLogger;
        private DependencyProcessorPool<DependencyType> _dependencyProcessorPool;
        private ExpirationManager _parent;
        private CacheRuntimeContext _context;
        private bool _isStarted;
        private OptimizedQueue<object, DependencyType> _atomicDependencyIndex = new OptimizedQueue<object, DependencyType>();
        private IDictionary<string, OptimizedQueue<object, DependencyType>> _bulkDependencyIndex = new Dictionary<string, OptimizedQueue<object, DependencyType>>();
        private RoundRobinLoadbalancer<string> _dependencySelector = new RoundRobinLoadbalancer<string>();
        private object _mutex=new object();
        /// <summary>
        /// Scan up to this many items from each bulk queue
        /// </summary>
        private int _thresholdBulk = 50;

        public ExtensibleDependencyManager(ExpirationManager parent, CacheRuntimeContext context,ILogger logger)
        {
            _parent = parent;
            _context = context;
            _ncacheLogger = logger;
        }
        /// <summary>
        /// Updates/Initializes an expiration index.
        /// Expiration Index is consulted to check for expired objects from the cache.
        /// </summary>
        /// <param name="key">Cache key</param>
        /// <param name="dependency">Expiration hint associated with key</param>
        public void UpdateIndex(object key, DependencyType dependency)
        {
            // these checks are important because expiration manager has different 
            // states for expiration and eviction policies. Neither of these check
            // can be removed.

            if (key == null || dependency == null) return;
            // The pool is created lazily on the first indexed dependency; _isStarted is checked
            // outside any lock.
            if (!_isStarted) Start();
            lock (_mutex)
            {
                //Extensible dependencies are to be sent out to notify the external entity.
                if (dependency is ExtensibleDependency)
                {
                    ExtensibleDependency extDependency = dependency as ExtensibleDependency;
                    // A dependency already handed to a worker is not queued again until its
                    // in-progress flag is cleared elsewhere.
                    if (extDependency.IsinProgress) return;
                    if (extDependency.IsBulk)
                    {
                        //Create a new implementation of abstract dependency
                        string extenalQualifiedAssemblyName = extDependency._extDependency.GetType().FullName;
                        // The selector gets the name on every call; whether it removes duplicates
                        // depends on RoundRobinLoadbalancer.
                        _dependencySelector.Add(extenalQualifiedAssemblyName);
                        if (!_bulkDependencyIndex.ContainsKey(extenalQualifiedAssemblyName))
                        {
                            _bulkDependencyIndex.Add(extenalQualifiedAssemblyName, new OptimizedQueue<object, DependencyType>());
                        }
                        _bulkDependencyIndex[extenalQualifiedAssemblyName].Enqueue(key, dependency);
                    }
                    else _atomicDependencyIndex.Enqueue(key, dependency);
                }
            }

            // Called outside _mutex so waking workers, which then take this lock, does not nest
            // the two locks.
            _dependencyProcessorPool.QueueUpdated();
        }
        /// <summary>
        /// Remove the given key from the current mainetance index.
        /// </summary>
        /// <param name="key">Cache key to be removed</param>
        /// <param name="dependency">Expiration hint for key to be removed</param>
        public void RemoveFromIndex(object key, ExtensibleDependency dependency)
        {
            lock (_mutex)
                if (dependency != null)
                {
                    if (dependency.IsBulk)
                    {
                        //every customer source should have different name space and different name even in it's manual implementation
                        string customerQualifiedSource = dependency._extDependency.GetType().FullName;
                        // Only ExtensibleDependency values can be removed here; the group is found
                        // by the same type-name rule used when indexing.
                        if (_bulkDependencyIndex.ContainsKey(customerQualifiedSource) && _bulkDependencyIndex[customerQualifiedSource].ContainsKey(key))
                        {
                            _bulkDependencyIndex[customerQualifiedSource].Remove(key);
                        }
                    }
                    else
                    {
                        if (_atomicDependencyIndex.ContainsKey(key)) _atomicDependencyIndex.Remove(key);
                    }
                }
        }
        /// <summary>
        /// Get the next dependency that is to be reassessed.
        /// </summary>
        /// <param name="key">Cache key of the dependency</param>
        /// <param name="dependency">Dependency to be reassessed</param>
        /// <returns>true if there is an element to be re evaluated,false otherwise</returns>
        public bool GetDependency(out object key, out DependencyType dependency)
        {
            lock (_mutex)
            {
                _atomicDependencyIndex.Dequeue(out key, out dependency);
                // An empty queue is detected through null outputs, so a queued null key or
                // dependency would look like an empty queue.
                if (key == null || dependency == null) return false;
                (dependency as ExtensibleDependency).IsinProgress = true;
                return true;
            }
        }
        /// <summary>
        /// Get bulk dependencies.
        /// </summary>
        /// <param name="dependencies">Expiration hint for keys</param>
        /// <returns>true if there is an element to be re evaluated,false otherwise</returns>
        public bool GetBulkDependencies(ref IDictionary<object, DependencyType> dependencies)
        {

            lock (_mutex)
            {
                int count = 0;
                //Clear buffer if not null
                if (dependencies != null)
                    dependencies.Clear();
                else
                    dependencies = new Dictionary<object, DependencyType>();
                string nextDependency = _dependencySelector.GetNext();
                if (!string.IsNullOrEmpty(nextDependency))
                {
                    string starting = nextDependency;
                    // Rotates through type names until a non-empty queue is found or the selector
                    // returns to the starting name; if every queue is empty, the check below
                    // yields nothing.
                    while (!_bulkDependencyIndex.ContainsKey(nextDependency) || _bulkDependencyIndex.ContainsKey(nextDependency) && _bulkDependencyIndex[nextDependency].Count <= 0)
                    {
                        nextDependency = _dependencySelector.GetNext();
                        if (nextDependency.Equals(starting)) break;
                    }
                    if (_bulkDependencyIndex.ContainsKey(nextDependency) && _bulkDependencyIndex[nextDependency].Count > 0)
                    {
                        // At most _thresholdBulk (50) items are taken from one type per call; the
                        // rest wait for later rotations.
                        while (count < _thresholdBulk && _bulkDependencyIndex[nextDependency].Count > 0)
                        {
                            object key;
                            DependencyType dependency;
                            _bulkDependencyIndex[nextDependency].Dequeue(out key, out dependency);
                            (dependency as ExtensibleDependency).IsinProgress = true;
                            // Add throws on a duplicate key; this relies on each queue holding a
                            // key only once.
                            dependencies.Add(key, dependency);
                            count++;
                        }
                    }
                }
                // dependencies is never null at this point, so the result is just whether any item
                // was taken.
                return dependencies == null ? false : dependencies.Count > 0;
            }
        }
        /// <summary>
        /// Removes all cache items from dependency index.
        /// </summary>
        public void Clear()
        {
            lock (_mutex)
            {
                _atomicDependencyIndex.Clear();
                _bulkDependencyIndex.Clear();
            }
        }
        /// <summary>
        /// Start the dependency processor pool.
        /// </summary>
        public void Start()
        {
            // Every call creates and starts a new pool; the earlier pool and its threads are not
            // stopped here.
            _isStarted = true;
            _dependencyProcessorPool = new DependencyProcessorPool<DependencyType>(ServiceConfiguration.ExtensibleDependencyMgrWorkers,
                                                                               _context, this, ServiceConfiguration.ExtensibleDependencyMgrMaxWorkerTime);
            _dependencyProcessorPool.Start();
        }

        /// <summary>
        /// Stop the dependency processor pool.
        /// </summary>
        public void Stop()
        {
            if (_dependencyProcessorPool != null)
                _dependencyProcessorPool.Dispose();
        }

        /// <summary>
        /// Disposing the extensible expiration.
        /// </summary>
        public void Dispose()
        {
            if (_atomicDependencyIndex != null)
            {
                _atomicDependencyIndex.Clear();
            }
            Stop();
        }
    }
}
