/*
 * Chooses the storage unit implementation from the topology name: the exact, case-sensitive string
 * "local-cache" yields a LocalStorageLogicUnit, and every other topology yields a
 * StorageLogicUnit, the only one given isStartingAsMirror. A null topology throws on Equals.
 */
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Util;
using System.Collections;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    internal class PersistenceStoreFactory
    {
        public static IStorageLogicUnit CreateStoreInstance(
            string topology, string cacheName,
            bool isStartingAsMirror,
            CacheRuntimeContext context,
            IDictionary properties,
            CacheInfo cacheInfo)
        {
            if (topology.Equals("local-cache"))
            {
                return new LocalStorageLogicUnit(cacheName, context, properties, cacheInfo);
            }
            return new StorageLogicUnit(cacheName, isStartingAsMirror, context, properties, cacheInfo);
        }
    }
}
