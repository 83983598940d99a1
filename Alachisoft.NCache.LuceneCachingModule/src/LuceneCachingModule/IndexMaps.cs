/*
 * Keeps one IndexMap per index name in a synchronized Hashtable, next to a shared module-wide map
 * list. The indexer returns null for an unknown name and adds or replaces an entry on set.
 * PersistIndexMap writes a registered map through IndexMapPersister and returns false when no map
 * exists for that name. RemoveIndexMap deletes the persisted file only for a registered map, then
 * removes the entry.
 */
using System;
using System.Collections;

namespace LuceneCachingModule
{
    class IndexMaps
    {
        ArrayList _hashMap;

        /// <summary>
        /// Passing null gives a new, empty synchronized list.
        /// </summary>
        internal IndexMaps() : this(null) { }

        private Hashtable _indexMaps = Hashtable.Synchronized(new Hashtable());

        internal IndexMaps(ArrayList hashMap)
        {
            // An unsynchronized list is wrapped, and one that is already synchronized is used as
            // is, so callers holding it see the same list.
            if (hashMap != null)
                _hashMap = !hashMap.IsSynchronized ? ArrayList.Synchronized(hashMap) : hashMap;
            else
                _hashMap = ArrayList.Synchronized(new ArrayList());
        }

        internal ArrayList ModuleMap
        {
            get
            {
                return _hashMap;
            }
        }

        internal IndexMap this[string indexName]
        {
            get
            {
                lock (_indexMaps.SyncRoot)
                {
                    if (_indexMaps.ContainsKey(indexName))
                    {
                        return _indexMaps[indexName] as IndexMap;
                    }
                    else
                        return null;
                }
            }
            set
            {
                lock (_indexMaps.SyncRoot)
                {
                    _indexMaps[indexName] = value;
                }
            }
        }

        internal bool PersistIndexMap(string indexPath, string indexName)
        {
            try
            {
                IndexMap indexMap = (IndexMap)_indexMaps[indexName];
                if (indexMap != null)
                {
                    IndexMapPersister indexMapPersister = new IndexMapPersister(indexPath, indexName);
                    return indexMapPersister.PersistIndexMap(indexMap);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return false;
        }

        internal void RemoveIndexMap(string indexPath, string indexName)
        {
            try
            {
                // With no map registered for the name, no file is touched, but the entry is still
                // removed. Removing a name that is absent does nothing.
                if ((IndexMap)_indexMaps[indexName] != null)
                {
                    IndexMapPersister indexMapPersister = new IndexMapPersister(indexPath, indexName);
                    indexMapPersister.RemovePersistedMap();
                }

                _indexMaps.Remove(indexName);

            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
