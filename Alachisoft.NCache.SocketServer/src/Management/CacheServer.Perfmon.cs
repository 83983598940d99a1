using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Management
{
    public partial class CacheServer
    {
        private IPerfmonLogger _perfmonLogger;

        /// <summary>The service's cache server; null in a process that hosts no service.</summary>
        public static CacheServer Instance { get; set; }

        /// <summary>The caches configured on this node, or only those running.</summary>
        public List<string> GetCaches(bool runningOnly)
        {
            if (runningOnly)
                return RunningCaches.ToList();
            return CacheConfigManager.GetConfiguredCaches().Select(config => config.Name).ToList();
        }

        /// <summary>The configured cache of this name; null when none is.</summary>
        public CacheInfo GetCacheInfo(string cacheId)
        {
            Config.Dom.CacheServerConfig config = GetCacheConfiguration(cacheId);
            if (config == null)
                return null;
            if (config.Cluster != null)
                config.Cluster.Topology = config.Topology;
            return new CacheInfo { CacheName = config.Name, CacheProps = config, CacheProcessId = GetCacheProcessID(cacheId) };
        }

        /// <summary>
        /// With NCacheServer.PerfmonEnable set, starts the perfmon logger: it takes over the data
        /// collector sets of running caches and keeps their log folders; each cache started from
        /// now on gets its set, stopped with the cache.
        /// </summary>
        public void StartPerfmonLogger()
        {
            if (!ServiceConfiguration.PerfmonEnable || _perfmonLogger != null)
                return;
            _perfmonLogger = new PerfmonLogger();
            _perfmonLogger.ManagerServiceRestart();
            _perfmonLogger.ManagementThreadTasks();
        }

        /// <summary>
        /// The perfmon settings applied while the service runs: a logger starts once they enable it,
        /// and a running one starts the running caches' sets, or stops them all when disabled.
        /// </summary>
        private void ApplyPerfmonSettings()
        {
            if (_perfmonLogger == null)
                StartPerfmonLogger();
            else
                _perfmonLogger.ManageHotApplicable();
        }

        public void StopPerfmonLogger()
        {
            IPerfmonLogger logger = _perfmonLogger;
            _perfmonLogger = null;
            logger?.Dispose();
        }

        private void StartPerfmonCollector(string cacheName)
        {
            CacheInfo cacheInfo = _perfmonLogger == null ? null : GetCacheInfo(cacheName);
            if (cacheInfo == null || cacheInfo.CacheProps.InProc)
                return;
            _perfmonLogger.StartCollector(null, cacheName, cacheInfo.CacheProcessId, false, null,
                cacheInfo.CacheProps.Cluster != null && cacheInfo.CacheProps.Cluster.Topology == "partitioned-replicas-server");
        }

        /// <summary>Stops the cache's set. The logger keeps no sets on Linux (it turns itself off there), so there is none to stop.</summary>
        private void StopPerfmonCollector(string cacheName)
        {
            if (_perfmonLogger == null || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return;
            _perfmonLogger.StopCollector(cacheName, false, null);
        }
    }
}
