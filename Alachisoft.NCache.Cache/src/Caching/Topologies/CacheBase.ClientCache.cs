/*
 * Gives every cache default forms of the call overloads that carry a user-call flag, a
 * write-behind task id, a group or many keys. Each single-key form drops its extra argument and
 * calls the plain overload. Each many-key form loops over the plain single-key call and gathers
 * per-key results in a table, but each reports something different: Add reports failures, Insert
 * reports only exceptions, Remove reports the entries taken out, and Get reports the entries
 * found. EnqueueDSOperation passes writes straight to the context's data-source manager.
 */
using System;
using System.Collections;
using System.Linq;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Locking;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>
    /// The call forms a layer over another cache (the client cache) overrides: with a user-call
    /// flag, a write-behind task id or a group, one key or many. A cache that tells none of these
    /// apart answers them with its plain Add, Insert, Remove and Get; entries keep no group here.
    /// </summary>
    public abstract partial class CacheBase
    {
        public virtual CacheAddResult Add(object key, CacheEntry cacheEntry, bool notify, bool isUserOperation, OperationContext operationContext)
        {
            return Add(key, cacheEntry, notify, operationContext);
        }

        /// <summary>
        /// The task id is dropped; nothing here keeps it.
        /// </summary>
        public virtual CacheAddResult Add(object key, CacheEntry cacheEntry, bool notify, string taskId, OperationContext operationContext)
        {
            return Add(key, cacheEntry, notify, operationContext);
        }

        /// <summary>Adds each item; the table holds, by key, the result of each add that did not succeed, or its exception.</summary>
        public virtual Hashtable Add(object[] keys, CacheEntry[] cacheEntries, bool notify, OperationContext operationContext)
        {
            // Keys and entries are paired by index. The table maps a key to either a
            // CacheAddResult or an Exception, so callers must check the value's type. An empty
            // keys array returns an empty table.
            Hashtable failed = new Hashtable();
            for (int i = 0; i < keys.Length; i++)
            {
                try
                {
                    CacheAddResult result = Add(keys[i], cacheEntries[i], notify, operationContext);
                    // For example, with keys a, b and c, suppose b's add returns a non-Success
                    // result and c throws. The table is then {b: that result, c: the exception},
                    // and a is absent. An empty table means every add succeeded.
                    if (result != CacheAddResult.Success)
                        failed[keys[i]] = result;
                }
                catch (Exception e)
                {
                    // One failure does not stop the loop. An entries array shorter than keys also
                    // lands here, because cacheEntries[i] is read inside the try.
                    failed[keys[i]] = e;
                }
            }
            return failed;
        }

        public virtual Hashtable Add(object[] keys, CacheEntry[] cacheEntries, bool notify, string taskId, OperationContext operationContext)
        {
            return Add(keys, cacheEntries, notify, operationContext);
        }

        /// <summary>
        /// The task id is dropped and the insert runs with the caller's lock and version.
        /// </summary>
        public virtual CacheInsResultWithEntry Insert(object key, CacheEntry cacheEntry, bool notify, string taskId, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            return Insert(key, cacheEntry, notify, lockId, version, accessType, operationContext);
        }

        /// <summary>Inserts each item; the table holds, by key, the exception of each insert that failed.</summary>
        public virtual Hashtable Insert(object[] keys, CacheEntry[] cacheEntries, bool notify, OperationContext operationContext)
        {
            // The result of each Insert is not examined, so only a thrown exception puts a key in
            // this table.
            Hashtable failed = new Hashtable();
            for (int i = 0; i < keys.Length; i++)
            {
                try
                {
                    // A null lock id, version 0 and IGNORE_LOCK make each insert disregard locks
                    // and item versions.
                    Insert(keys[i], cacheEntries[i], notify, null, 0, LockAccessType.IGNORE_LOCK, operationContext);
                }
                catch (Exception e)
                {
                    failed[keys[i]] = e;
                }
            }
            return failed;
        }

        public virtual Hashtable Insert(object[] keys, CacheEntry[] cacheEntries, bool notify, string taskId, OperationContext operationContext)
        {
            return Insert(keys, cacheEntries, notify, operationContext);
        }

        /// <summary>Removes each key; the table holds, by key, the entry each removal took out.</summary>
        public virtual Hashtable Remove(IList keys, ItemRemoveReason ir, bool notify, OperationContext operationContext)
        {
            // There is no try here, so an exception from one removal ends the loop and propagates.
            // Keys already removed stay removed and later keys are untouched. Keys not found
            // return null and are left out of the table.
            Hashtable removed = new Hashtable();
            foreach (object key in keys)
            {
                // Locks and versions are ignored, as in the bulk Insert.
                CacheEntry entry = Remove(key, ir, notify, null, 0, LockAccessType.IGNORE_LOCK, operationContext);
                if (entry != null)
                    removed[key] = entry;
            }
            return removed;
        }

        public virtual Hashtable Remove(IList keys, ItemRemoveReason ir, bool notify, bool isUserOperation, OperationContext operationContext)
        {
            return Remove(keys, ir, notify, operationContext);
        }

        public virtual Hashtable Remove(IList keys, ItemRemoveReason ir, bool notify, string taskId, OperationContext operationContext)
        {
            return Remove(keys, ir, notify, operationContext);
        }

        /// <summary>
        /// The group is ignored; keys are removed whatever group they belong to.
        /// </summary>
        public virtual Hashtable Remove(IList keys, string group, ItemRemoveReason ir, bool notify, OperationContext operationContext)
        {
            return Remove(keys, ir, notify, operationContext);
        }

        public virtual CacheEntry Remove(object key, ItemRemoveReason ir, bool notify, bool isUserOperation, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            return Remove(key, ir, notify, lockId, version, accessType, operationContext);
        }

        public virtual CacheEntry Remove(object key, ItemRemoveReason ir, bool notify, string taskId, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            return Remove(key, ir, notify, lockId, version, accessType, operationContext);
        }

        /// <summary>
        /// The group is ignored, but the caller's lock id, version and access type are passed on.
        /// </summary>
        public virtual CacheEntry Remove(object key, string group, ItemRemoveReason ir, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            return Remove(key, ir, notify, lockId, version, accessType, operationContext);
        }

        /// <summary>
        /// The group and subgroup are ignored, so the key's entry is returned even when it belongs
        /// to another group.
        /// </summary>
        public virtual CacheEntry GetGroup(object key, string group, string subGroup, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext)
        {
            return Get(key, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);
        }

        public virtual CacheEntry Get(object key, bool isUserOperation, OperationContext operationContext)
        {
            return Get(key, operationContext);
        }

        public virtual CacheEntry Get(object key, bool isUserOperation, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext)
        {
            return Get(key, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);
        }

        /// <summary>Hands a write to the data source to the background writer, to be retried until it is taken.</summary>
        internal void EnqueueDSOperation(DSWriteBehindOperation operation)
        {
            // The single operation is wrapped in a one-element array to use the same WriteBehind
            // call as the list form.
            _context.DsMgr.WriteBehind(new[] { operation });
        }

        internal void EnqueueDSOperation(ArrayList operations)
        {
            // Cast is lazy, so elements are converted only as WriteBehind enumerates them. An
            // element that is not a DSWriteBehindOperation throws InvalidCastException at that
            // point.
            _context.DsMgr.WriteBehind(operations.Cast<DSWriteBehindOperation>());
        }

        /// <summary>The entries of the keys found, by key.</summary>
        public virtual IDictionary Get(object[] keys, OperationContext operationContext)
        {
            // Missing keys are left out. A key given twice is read twice and stored once.
            HashVector found = new HashVector();
            foreach (object key in keys)
            {
                CacheEntry entry = Get(key, operationContext);
                if (entry != null)
                    found[key] = entry;
            }
            return found;
        }
    }
}
