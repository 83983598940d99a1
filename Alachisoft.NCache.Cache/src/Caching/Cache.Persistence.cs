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

        /// <summary>
        /// The persistence store of a clustered cache whose configuration names one, made before
        /// the topology so that its stores find it.
        /// </summary>
        private void CreateClusteredPersistenceStore(string topology)
        {
            if (_configuration.DataPersistence == null)
                return;
            Hashtable cache = new Hashtable();
            cache["data-persistence"] = _configuration.DataPersistence.GetProperties();
            Hashtable properties = new Hashtable();
            properties["cache"] = cache;
            _context.DataPersistenceStore = PersistenceStoreFactory.CreateStoreInstance(topology, Name, false, _context, properties, new CacheInfo { Name = Name });
        }

        /// <summary>Starts the persistence store once the topology is up and has it load the stored data.</summary>
        private void StartPersistence()
        {
            if (_context.DataPersistenceStore == null)
                return;
            _context.DataPersistenceStore.Initialize();
            _context.CacheImpl.LoadDataFromPersistenceStore();
        }

        /// <summary>Holds back the writes to the persistence store; the changes wait in its queue until <see cref="ResumePersistence"/>.</summary>
        public void PausePersistence()
        {
            PersistenceStore().PausePersistence();
        }

        public void ResumePersistence()
        {
            PersistenceStore().ResumePersistence();
        }

        private IStorageLogicUnit PersistenceStore()
        {
            IStorageLogicUnit store = _context.DataPersistenceStore;
            if (store == null)
                throw new System.InvalidOperationException("Cache '" + Name + "' keeps no persistence store.");
            return store;
        }

        private void StopPersistence()
        {
            IStorageLogicUnit store = _context.DataPersistenceStore;
            _context.DataPersistenceStore = null;
            store?.Dispose();
        }
    }
}
