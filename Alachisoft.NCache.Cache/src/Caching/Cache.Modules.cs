using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Extensibility.Module;

namespace Alachisoft.NCache.Caching
{
    public partial class Cache
    {
        /// <summary>Loads the caching modules the configuration names (see Config.Dom.Modules).</summary>
        private void StartModules()
        {
            _context.TimeSched = new TimeScheduler();
            _context.TimeSched.Start();
            // A clustered cache's statistics: its own refreshed each second (the counters are read so), and told to the other members.
            if (_context.CacheImpl is ClusterCacheBase clustered)
            {
                _context.TimeSched.AddTask(new PeriodicStatsUpdater(clustered, 1000));
                _context.TimeSched.AddTask(new PeriodicPresenceAnnouncer(clustered));
            }
            _context.CachingModuleManager = new CachingModuleManager();
            if (_configuration.Modules.ExternalModules?.Length > 0)
                _context.CachingModuleManager.LoadModules(new CacheInfo { Name = Name, Configuration = _configuration }, _context);
            // A module of a clustered cache installs its bucket map once the cache has joined.
            if (_context.IsClusteredImpl)
                foreach (CachingModule module in LoadedModules())
                {
                    module.OnJoinedRunningCluster();
                    module.Initialize();
                }
        }

        private void StopModules()
        {
            _context.CachingModuleManager?.Dispose();
            _context.TimeSched?.Dispose();
        }

        /// <summary>The partition this node serves of a partitioned cache; a local cache serves none.</summary>
        internal string GetCurrentParitionId()
        {
            return string.Empty;
        }
    }
}
