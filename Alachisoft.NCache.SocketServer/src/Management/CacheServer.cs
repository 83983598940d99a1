using System;
using System.Collections.Generic;
using System.Diagnostics;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Management
{
    using Cache = Alachisoft.NCache.Caching.Cache; // Alachisoft.NCache.Cache is also a namespace
    /// <summary>
    /// The caches this service runs, by name (case ignored): started from a configuration file,
    /// looked up by the servers that serve them, and stopped.
    /// </summary>
    public partial class CacheServer
    {
        private readonly Dictionary<string, Cache> _caches = new Dictionary<string, Cache>(StringComparer.OrdinalIgnoreCase);
        private readonly object _sync = new object();

        /// <summary>Why billing or the licence has stopped the caches for good; while set, every start of a cache here is refused with it.</summary>
        public string StopReason { get; private set; }

        /// <summary>Raised with the name of each cache started here, at the service's start or later.</summary>
        public event Action<string> CacheStarted;

        /// <summary>Names of the caches that are running now.</summary>
        public IList<string> RunningCaches
        {
            get
            {
                lock (_sync)
                {
                    List<string> names = new List<string>();
                    foreach (KeyValuePair<string, Cache> entry in _caches)
                        if (entry.Value.IsRunning) names.Add(entry.Key);
                    return names;
                }
            }
        }

        /// <summary>Starts the named cache as the configuration file defines it; a running cache of that name is kept.</summary>
        public Cache StartCache(string configFile, string cacheName)
        {
            if (StopReason != null)
                throw new ManagementException("Cache '" + cacheName + "' is not started: " + StopReason);
            lock (_sync)
            {
                Cache cache;
                if (_caches.TryGetValue(cacheName, out cache) && cache.IsRunning)
                    return cache;

                cache = Cache.CreateFromConfigFile(configFile, cacheName);
                cache.Context.Render = new SocketServer.Statistics.SocketServerRenderer();
                cache.Start();
                _caches[cacheName] = cache;
                StartPerfmonCollector(cacheName);
                CacheStarted?.Invoke(cache.Name);
                AppUtil.LogEvent("NCacheSvc", "Cache '" + cacheName + "' started.", EventLogEntryType.Information, EventCategories.Information, EventID.NCacheStart);
                return cache;
            }
        }

        /// <summary>Stops the named cache; false when no such cache runs.</summary>
        public bool StopCache(string cacheName)
        {
            Cache cache;
            lock (_sync)
            {
                if (!_caches.TryGetValue(cacheName, out cache)) return false;
                _caches.Remove(cacheName);
            }
            bool wasRunning = cache.IsRunning;
            cache.Stop();
            StopPerfmonCollector(cacheName);
            AppUtil.LogEvent("NCacheSvc", "Cache '" + cacheName + "' stopped.", EventLogEntryType.Information, EventCategories.Information, EventID.NCacheGeneral);
            return wasRunning;
        }

        /// <summary>Stops every cache; with a reason, for good: every later start is refused with it.</summary>
        public void StopAllCaches(string reason = null)
        {
            StopReason = reason ?? StopReason;
            string[] names;
            lock (_sync)
            {
                names = new string[_caches.Count];
                _caches.Keys.CopyTo(names, 0);
            }
            foreach (string name in names)
            {
                try { StopCache(name); }
                catch (Exception e)
                {
                    AppUtil.LogEvent("NCacheSvc", "CacheServer.StopAllCaches: cache '" + name + "': " + e.Message, EventLogEntryType.Error, EventCategories.Error, EventID.NCacheGeneral);
                }
            }
        }

        /// <summary>
        /// The cache this node holds under the name; null when it holds none. This node keeps no
        /// replicas, so there is none to pass over; the credentials are the caller's to check.
        /// </summary>
        public Cache GetCacheInstanceIgnoreReplica(string cacheId, byte[] userId, byte[] password, bool isDotNetClient,
            bool isJavaClient, bool isRespClient, string clientId, bool isSecure)
        {
            if (string.IsNullOrEmpty(cacheId)) return null;
            lock (_sync)
            {
                Cache cache;
                return _caches.TryGetValue(cacheId, out cache) ? cache : null;
            }
        }
    }
}
