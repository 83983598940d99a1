using System;
using System.Collections;
using System.Collections.Generic;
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
        private readonly int _cleanInterval;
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
        }

        /// <summary>Set on the member that holds a partition's data, whose cleanups its replica follows.</summary>
        public bool IsSubCoordinatorNode { get; set; }

        /// <summary>Seconds between two cleanups.</summary>
        public int CleanInterval
        {
            get { return _cleanInterval; }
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
            lock (_index)
            {
                if (entry.ExpirationHint != null)
                    _index.Add(key);
                else
                    _index.Remove(key);
            }
        }

        public void RemoveFromIndex(object key)
        {
            lock (_index)
            {
                _index.Remove(key);
            }
        }

        public void Clear()
        {
            lock (_index)
            {
                _index.Clear();
            }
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
        }
    }
}
