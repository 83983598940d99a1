/*
 * Key dependencies, data groups and sync dependencies are all read from or written onto the stored
 * entry under _syncRoot. Each lookup goes through GetLiveEntry, so an entry whose expiration has
 * passed is removed, persisted as removed and announced to the listener before the operation
 * treats the key as absent. Bulk calls report per key instead of failing as a whole.
 */
using System.Collections;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Common.DataStructures.Clustered;

namespace Alachisoft.NCache.Caching.Topologies.Local
{
    /// <summary>The store's side of key dependencies, data groups and sync dependencies: each is kept on the stored entry.</summary>
    public abstract partial class LocalCacheBase
    {
        /// <summary>
        /// The table maps each key to an enumerable of KeyDependencyInfo. The result maps every key
        /// in the table to whether a live entry took its dependents. Dependents are stored by their
        /// Key, so a repeated key replaces the earlier info.
        /// </summary>
        public override Hashtable AddDepKeyList(Hashtable table, OperationContext operationContext)
        {
            Hashtable result = new Hashtable();
            lock (_syncRoot)
            {
                foreach (DictionaryEntry item in table)
                {
                    CacheEntry e = GetLiveEntry(item.Key, operationContext);
                    if (e != null)
                    {
                        // The dependents table is created only when the first dependent arrives.
                        if (e.KeysDependingOnMe == null)
                            e.KeysDependingOnMe = new HashVector();
                        foreach (KeyDependencyInfo dependent in (IEnumerable)item.Value)
                            e.KeysDependingOnMe[dependent.Key] = dependent;
                    }
                    result[item.Key] = e != null;
                }
            }
            return result;
        }

        /// <summary>
        /// Items of each value may be KeyDependencyInfo or bare keys, and both are removed by key.
        /// Emptying the table sets it back to null, the same state as an entry that never had
        /// dependents.
        /// </summary>
        public override Hashtable RemoveDepKeyList(Hashtable table, OperationContext operationContext)
        {
            Hashtable result = new Hashtable();
            lock (_syncRoot)
            {
                foreach (DictionaryEntry item in table)
                {
                    CacheEntry e = GetLiveEntry(item.Key, operationContext);
                    if (e != null && e.KeysDependingOnMe != null)
                    {
                        foreach (object dependent in (IEnumerable)item.Value)
                            e.KeysDependingOnMe.Remove(dependent is KeyDependencyInfo ? ((KeyDependencyInfo)dependent).Key : dependent);
                        if (e.KeysDependingOnMe.Count == 0)
                            e.KeysDependingOnMe = null;
                    }
                    result[item.Key] = e != null;
                }
            }
            return result;
        }

        /// <summary>
        /// Null both when the key has no live entry and when the entry has no group info.
        /// </summary>
        public override GroupInfo GetGroupInfo(object key, OperationContext operationContext)
        {
            lock (_syncRoot)
            {
                return GetLiveEntry(key, operationContext)?.GroupInfo;
            }
        }

        /// <summary>
        /// Keys without a live entry are left out of the result rather than mapped to null.
        /// </summary>
        public override Hashtable GetGroupInfoBulk(object[] keys, OperationContext operationContext)
        {
            Hashtable result = new Hashtable();
            lock (_syncRoot)
            {
                foreach (object key in keys)
                {
                    CacheEntry e = GetLiveEntry(key, operationContext);
                    if (e != null)
                        result[key] = e.GroupInfo;
                }
            }
            return result;
        }

        /// <summary>
        /// Scans every stored key and reads entries directly with GetInternal, so the scan removes
        /// nothing. Each group name is added once, checked with a linear Contains.
        /// </summary>
        public override ArrayList DataGroupList
        {
            get
            {
                ArrayList groups = new ArrayList();
                lock (_syncRoot)
                {
                    foreach (object key in GetKeysInternal())
                    {
                        GroupInfo info = GetInternal(key, false, null, false, false)?.GroupInfo;
                        if (info != null && info.Group != null && !groups.Contains(info.Group))
                            groups.Add(info.Group);
                    }
                }
                return groups;
            }
        }

        /// <summary>
        /// The dependency is set on the entry inside the lock, but it is registered with the sync
        /// manager after the lock is released, and only when one exists.
        /// </summary>
        public override bool Add(object key, CacheSyncDependency syncDependency, OperationContext operationContext)
        {
            lock (_syncRoot)
            {
                CacheEntry e = GetLiveEntry(key, operationContext);
                if (e == null)
                    return false;
                e.SyncDependency = syncDependency;
            }
            _context.SyncManager?.AddDependency(key, syncDependency);
            return true;
        }

        /// <summary>The stored entry of the key; null when there is none or it has just expired.</summary>
        private CacheEntry GetLiveEntry(object key, OperationContext operationContext)
        {
            // Removing an expired entry here also fires the removal event and queues the
            // persistence remove, all while the caller holds _syncRoot.
            CacheEntry e = GetInternal(key, false, operationContext, false, false);
            return e == null || RemoveIfExpired(key, e, operationContext) ? null : e;
        }
    }
}
