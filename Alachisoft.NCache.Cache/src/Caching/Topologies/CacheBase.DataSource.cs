using System.Collections;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>
    /// Key dependencies, data groups, sync dependencies and the writes to the data source behind
    /// the cache. A layer over another cache hands them to the cache beneath; the store that keeps
    /// the items answers them itself.
    /// </summary>
    public abstract partial class CacheBase
    {
        /// <summary>Which of the keys are in the cache: the table holds them, as a list, under "items-found".</summary>
        public virtual Hashtable Contains(IList keys, OperationContext operationContext)
        {
            ArrayList found = new ArrayList();
            foreach (object key in keys)
            {
                if (Contains(key, operationContext))
                    found.Add(key);
            }
            Hashtable result = new Hashtable();
            result["items-found"] = found;
            return result;
        }

        /// <summary>
        /// Records, on each key of the table, the items (a list of <see cref="Alachisoft.NCache.Caching.AutoExpiration.KeyDependencyInfo"/>)
        /// that depend on it; the result holds, by key, false for a key that is not in the cache.
        /// </summary>
        public virtual Hashtable AddDepKeyList(Hashtable table, OperationContext operationContext)
        {
            return IndexedCache.AddDepKeyList(table, operationContext);
        }

        /// <summary>Drops, from each key of the table, the items (their keys) that no longer depend on it.</summary>
        public virtual Hashtable RemoveDepKeyList(Hashtable table, OperationContext operationContext)
        {
            return IndexedCache.RemoveDepKeyList(table, operationContext);
        }

        /// <summary>The data group of the item; null when the key is not in the cache or the item has none.</summary>
        public virtual GroupInfo GetGroupInfo(object key, OperationContext operationContext)
        {
            return IndexedCache.GetGroupInfo(key, operationContext);
        }

        /// <summary>The data groups of the items found, by key.</summary>
        public virtual Hashtable GetGroupInfoBulk(object[] keys, OperationContext operationContext)
        {
            return IndexedCache.GetGroupInfoBulk(keys, operationContext);
        }

        /// <summary>The data groups the items of the cache belong to.</summary>
        public virtual ArrayList DataGroupList
        {
            get { return IndexedCache.DataGroupList; }
        }

        /// <summary>Ties the item of the key to the item of the cache behind a client cache; false when the key is not in the cache.</summary>
        public virtual bool Add(object key, CacheSyncDependency syncDependency, OperationContext operationContext)
        {
            return IndexedCache.Add(key, syncDependency, operationContext);
        }

        /// <summary>As <see cref="Add(object, CacheSyncDependency, OperationContext)"/>; the group decides where a key lives only where items are spread over members.</summary>
        public virtual bool Add(object key, string group, CacheSyncDependency syncDependency, OperationContext operationContext)
        {
            return Add(key, syncDependency, operationContext);
        }

        /// <summary>Copies a write-behind task to the replica; a cache with no replica has none to copy to.</summary>
        protected virtual void EnqueueWriteBehindOperation(DSWriteBehindOperation operation)
        {
        }

        /// <summary>Hands the persistence queues' sync tokens on to the cache that keeps the items; a cache on one node has no mirror to follow them.</summary>
        public virtual void EnqueueSyncToken(AggregateSyncToken syncToken)
        {
            InternalCache?.EnqueueSyncToken(syncToken);
        }
    }
}
