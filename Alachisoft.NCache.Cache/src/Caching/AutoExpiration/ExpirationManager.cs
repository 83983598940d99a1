using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alachisoft.NCache.Caching.Topologies.Local;

namespace Alachisoft.NCache.Caching.AutoExpiration
{
    /// <summary>
    /// Keeps the keys of the items that can expire, and removes those whose time has passed at
    /// every clean interval. Items are also checked when they are used, so an expired item is
    /// never served in between.
    /// </summary>
    public class ExpirationManager : IDisposable
    {
        private const int DefaultCleanInterval = 15;

        private readonly LocalCacheBase _cache;
        private readonly CacheRuntimeContext _context;
        private readonly HashSet<object> _index = new HashSet<object>();
        /// <summary>The items kept under users' dependencies, which the extensible dependency manager's workers evaluate, each under the item's key and its place in the item's hint.</summary>
        private readonly Dictionary<object, ExtensibleDependency[]> _extensibleIndex = new Dictionary<object, ExtensibleDependency[]>();
        private readonly ExtensibleDependencyManager<ExtensibleDependency> _extensibleDependencyMgr;
        private int _cleanInterval;
        private Timer _timer;
        private int _cleaning;

        /// <param name="properties">The local cache's properties; <c>clean-interval</c> is in seconds.</param>
        public ExpirationManager(LocalCacheBase cache, IDictionary properties, CacheRuntimeContext context)
        {
            _cache = cache;
            _context = context;
            _cleanInterval = DefaultCleanInterval;
            if (properties != null && properties.Contains("clean-interval"))
                _cleanInterval = Convert.ToInt32(properties["clean-interval"]);
            _extensibleDependencyMgr = new ExtensibleDependencyManager<ExtensibleDependency>(this, context, context.NCacheLog);
        }

        /// <summary>Set on the member that holds a partition's data, whose cleanups its replica follows.</summary>
        public bool IsSubCoordinatorNode { get; set; }

        /// <summary>Seconds between two cleanups; a running manager cleans at the new interval from now on.</summary>
        public int CleanInterval
        {
            get { return _cleanInterval; }
            set { lock (this) { _cleanInterval = value; _timer?.Change(value * 1000, value * 1000); } }
        }

        public void Start()
        {
            lock (this)
            {
                if (_timer == null && _cleanInterval > 0)
                    _timer = new Timer(OnTimer, null, _cleanInterval * 1000, _cleanInterval * 1000);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        /// <summary>Indexes the key when its entry can expire, and forgets it otherwise.</summary>
        public void UpdateIndex(object key, CacheEntry entry)
        {
            ExtensibleDependency[] dependencies = FindExtensible(entry.ExpirationHint);
            lock (_index)
            {
                if (entry.ExpirationHint != null)
                    _index.Add(key);
                else
                    _index.Remove(key);
                if (dependencies.Length > 0)
                    _extensibleIndex[key] = dependencies;
                else
                    _extensibleIndex.Remove(key);
            }
            for (int i = 0; i < dependencies.Length; i++)
                _extensibleDependencyMgr.UpdateIndex((key, i), dependencies[i]);
        }

        public void RemoveFromIndex(object key)
        {
            ExtensibleDependency[] dependencies;
            lock (_index)
            {
                _index.Remove(key);
                if (_extensibleIndex.TryGetValue(key, out dependencies))
                    _extensibleIndex.Remove(key);
            }
            for (int i = 0; dependencies != null && i < dependencies.Length; i++)
                _extensibleDependencyMgr.RemoveFromIndex((key, i), dependencies[i]);
        }

        public void Clear()
        {
            lock (_index)
            {
                _index.Clear();
                _extensibleIndex.Clear();
            }
            _extensibleDependencyMgr.Clear();
        }

        /// <summary>Removes the items whose user's dependency a worker found changed (keys as the workers hold them: the item's key and the dependency's place).</summary>
        internal void RemoveDependencyChanged(object[] keys)
        {
            foreach ((object Key, int) key in keys)
                _cache.RemoveIfExpired(key.Key, ItemRemoveReason.DependencyChanged);
        }

        private static ExtensibleDependency[] FindExtensible(ExpirationHint hint)
        {
            if (hint is AggregateExpirationHint aggregate)
                return aggregate.Hints.OfType<ExtensibleDependency>().ToArray();
            return hint is ExtensibleDependency dependency ? new[] { dependency } : new ExtensibleDependency[0];
        }

        /// <summary>Hands every item's user's dependency that no worker holds to the workers again.</summary>
        private void QueueExtensibleDependencies()
        {
            KeyValuePair<object, ExtensibleDependency[]>[] dependencies;
            lock (_index)
            {
                if (_extensibleIndex.Count == 0)
                    return;
                dependencies = new KeyValuePair<object, ExtensibleDependency[]>[_extensibleIndex.Count];
                ((ICollection<KeyValuePair<object, ExtensibleDependency[]>>)_extensibleIndex).CopyTo(dependencies, 0);
            }
            foreach (KeyValuePair<object, ExtensibleDependency[]> pair in dependencies)
                for (int i = 0; i < pair.Value.Length; i++)
                    _extensibleDependencyMgr.UpdateIndex((pair.Key, i), pair.Value[i]);
        }

        /// <summary>Removes every indexed item whose expiration has passed.</summary>
        public void Cleanup()
        {
            object[] keys;
            lock (_index)
            {
                keys = new object[_index.Count];
                _index.CopyTo(keys);
            }

            int removed = 0;
            foreach (object key in keys)
            {
                if (_cache.RemoveIfExpired(key))
                    removed++;
            }

            if (removed > 0 && _context.NCacheLog != null && _context.NCacheLog.IsInfoEnabled)
                _context.NCacheLog.Info("ExpirationManager.Cleanup", removed + " expired items removed.");
        }

        private void OnTimer(object state)
        {
            if (Interlocked.CompareExchange(ref _cleaning, 1, 0) != 0)
                return;
            try
            {
                Cleanup();
                QueueExtensibleDependencies();
            }
            catch (Exception e)
            {
                if (_context.NCacheLog != null)
                    _context.NCacheLog.Error("ExpirationManager.Cleanup", e.ToString());
            }
            finally
            {
                Interlocked.Exchange(ref _cleaning, 0);
            }
        }

        public void Dispose()
        {
            Stop();
            Clear();
            _extensibleDependencyMgr.Dispose();
        }
    }
}
