using System.Collections.Generic;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Runtime.CacheLoader;

namespace Alachisoft.NCache.SocketServer.CacheLoader
{
    /// <summary>
    /// The loader service's remote object: runs one startup loader per cache for the cache
    /// servers that call it through RemoteLoaderServer.
    /// </summary>
    public class LoaderServer
    {
        private readonly Dictionary<string, ICacheStartupLoader> _loaders = new Dictionary<string, ICacheStartupLoader>();
        private readonly ILogger _logger;

        public LoaderServer(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>Starts the configured loader for the cache, in place of one still running for it.</summary>
        public object StartLoader(string cacheId, LoaderConfig config)
        {
            ICacheStartupLoader loader = new CacheStartupLoader(config, cacheId, _logger);
            lock (_loaders)
            {
                if (_loaders.TryGetValue(cacheId, out ICacheStartupLoader running)) running.Stop();
                _loaders[cacheId] = loader;
            }
            loader.Start();
            return null;
        }

        public object StopLoader(string cacheId)
        {
            ICacheStartupLoader loader;
            lock (_loaders)
            {
                if (!_loaders.Remove(cacheId, out loader)) return null;
            }
            loader.Stop();
            return null;
        }

        /// <summary>Null when no loader was started for the cache.</summary>
        public LoaderStatusInfo TaskCompletedStatus(string cacheId)
        {
            ICacheStartupLoader loader;
            lock (_loaders)
            {
                if (!_loaders.TryGetValue(cacheId, out loader)) return null;
            }
            bool completed = loader.IsCacheLoaderTaskCompleted;
            return new LoaderStatusInfo { IsCompleted = completed, LoaderStatus = completed ? LoaderStatus.Completed : loader.LoaderStatus, UserContext = loader.UserContext };
        }

        public bool IsRunning()
        {
            return true;
        }

        /// <summary>Asks the cache's loader, made from the configuration, which datasets to refresh.</summary>
        public IDictionary<string, RefreshPreference> GetRefreshedDatasets(string cacheId, LoaderConfig config)
        {
            ICacheStartupLoader loader = new CacheStartupLoader(config, cacheId, _logger);
            try
            {
                return loader.GetDatasetsToRefresh();
            }
            finally
            {
                loader.Stop();
            }
        }

        public bool IsServiceAlive()
        {
            return true;
        }
    }
}
