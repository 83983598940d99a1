/*
 * Holds StorageLogicUnit's persistence state bits and builds its counter, a
 * PersistenceCustomStatsCollector named after the cache.
 */
using Alachisoft.NCache.Cache.DataPersistence.Statistics;
using Alachisoft.NCache.Caching.Util;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    partial class StorageLogicUnit
    {
        /// <summary>The states of the store's persistence, one bit each, as its latch holds them.</summary>
        private static class State
        {
            /// <summary>
            /// Each state is a distinct power of two, so several can be held together in one byte
            /// and tested with a mask.
            /// </summary>
            public const byte PersistenceStarted = 1;
            public const byte PersistenceSuspendRequested = 2;
            public const byte PersistenceSuspended = 4;
            public const byte PersistenceResumeRequested = 8;
        }

        /// <summary>
        /// This counter is named in its constructor, and no InstanceName is set here.
        /// </summary>
        private IPersistenceStatisticsCounter InitializeCounters(CacheInfo cacheInfo, bool inProc, bool isStartingAsMirror)
        {
            IPersistenceStatisticsCounter counter = new PersistenceCustomStatsCollector(cacheInfo.Name, inProc);
            counter.NCacheLog = _logger;
            counter.IsPORReplica = isStartingAsMirror;
            counter.InitializePersistencePerfCounters(inProc);
            return counter;
        }
    }
}
