using System.Collections;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Caching.Topologies.Persistence;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.DataPersistence.StorageUnit;

namespace Alachisoft.NCache.Caching
{
    public partial class Cache
    {
        /// <summary>
        /// The local store of a cache whose configuration names a persistence store: its changes go
        /// to that store, and while the stored data loads, reads look in the store first.
        /// </summary>
        private IndexedLocalCache CreatePersistenceLocalCache(IDictionary cacheClasses, IDictionary cacheClass)
        {
            Hashtable cache = new Hashtable();
            cache["data-persistence"] = _configuration.DataPersistence.GetProperties();
            Hashtable properties = new Hashtable();
            properties["cache"] = cache;

            _context.DataPersistenceStore = new LocalStorageLogicUnit(Name, _context, properties, new CacheInfo { Name = Name });
            return new PersistenceInternalLocalCache(cacheClasses, null, cacheClass, null, _context, null);
        }

        /// <summary>Starts the persistence store once the topology is up and has it load the stored data.</summary>
        private void StartPersistence()
        {
            if (_context.DataPersistenceStore == null)
                return;
            _context.DataPersistenceStore.Initialize();
            _context.CacheImpl.LoadPersistedBucketsData(_context.CacheImpl.GetFunctionalBuckets());
        }

        private void StopPersistence()
        {
            IStorageLogicUnit store = _context.DataPersistenceStore;
            _context.DataPersistenceStore = null;
            store?.Dispose();
        }
    }
}
