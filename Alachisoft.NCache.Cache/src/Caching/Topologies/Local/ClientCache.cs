/*
 * Keeps a local store in front of a backing source reached through Context.DsMgr, sending writes
 * outward and filling local misses from it. Adds and inserts clone each entry and hand the clone
 * to write-through. They then stamp the returned version on the original and store it locally with
 * PRESERVE_VERSION. Removes act locally first, then send the removal out. Reads check locally,
 * resync through read-thru on a miss or on request, then apply version and lock checks through an
 * IClientCacheReadThru provider. In full-data mode only entries of synced dataset types are
 * stored.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Common.Locking;

using Alachisoft.NCache.Common.DataStructures.Clustered;

using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Caching.Topologies.Local;

using Alachisoft.NCache.Common;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.DataSource;
using Alachisoft.NCache.Caching.DatasourceProviders;
using System.Linq;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Events;
using System.Linq.Expressions;

namespace Alachisoft.NCache.Caching.Topologies.Local
{
    internal partial class ClientCache : LocalCacheImpl
    {
        /// <summary>
        /// Read by PerformWriteThru and EnqueueRetryOperations. While false, a non-success
        /// write-through result carrying an exception is rethrown, and a bulk non-success status
        /// throws a generic exception. The retry-queue branch of PerformWriteThru is reached only
        /// when it is true.
        /// </summary>
        private bool _allowDisconnection = false;
        /// <summary>
        /// Provider name given to every DsMgr.WriteThru call in this class, so writes from this
        /// layer go to the provider registered under it.
        /// </summary>
        const string ClientCacheWriteThru = "ClientCacheWriteThru";
        /// <summary>
        /// Provider name for every ResyncCacheItem call; ClientCacheReadThruProvider looks it up in
        /// lower case.
        /// </summary>
        const string ClientCacheReadThru = "ClientCacheReadThru";
        /// <summary>
        /// Compared with ClientCacheSettings?.Type. A null settings object yields null, which never
        /// equals this value, so missing settings mean the normal, non-full-data mode.
        /// </summary>
        const string fullDataClientCache = "full-data";

        /// <summary>
        /// Constructor
        /// </summary>
        internal ClientCache(bool allowDisconnection, string strategy)
        {
            _allowDisconnection = allowDisconnection;
            _allowDisconnection = false;
        }
        /// <summary>
        /// Write-through comes first, then the local store. A pooled deep clone carrying the
        /// notifications goes to PerformWriteThru and is not touched again here. The original loses
        /// its notifications, receives the version the backing source returned and is stored
        /// through base.Insert. An exception from the write-through propagates before anything is
        /// stored locally. Success is reported whether or not ShouldAddToClientCache let the entry
        /// in.
        /// </summary>
        public override CacheAddResult Add(object key, CacheEntry cacheEntry, bool notify, OperationContext operationContext)
        {
            CacheEntry entryClone = null;
            CacheInsResultWithEntry result = null;
            try
            {
                // The clone is taken before Notifications is cleared on the next line, so the
                // write-through handlers still get the callbacks to register; reversing the two
                // would send them an entry with none.
                entryClone = cacheEntry.DeepClone(Context.TransactionalPoolManager, false);
                cacheEntry.Notifications = null;
                UInt64 insertedItemVersion = 0;

                // Bulk adds skip write-through here, so the version stays 0. Because the clone
                // never reached PerformWriteThru, which would otherwise dispose of it, it is
                // released to the pool directly.
                if (!operationContext.Contains(OperationContextFieldName.AddBulkOperation))
                {
                    insertedItemVersion = PerformWriteThru(key, operationContext, entryClone, OpCode.Add);
                    SetVersion(cacheEntry, insertedItemVersion);
                }
                else
                {
                    MiscUtil.ReturnEntryToPool(entryClone, Context.TransactionalPoolManager);
                }

                if (ShouldAddToClientCache(cacheEntry))
                {
                    // insertedItemVersion is passed as the version with PRESERVE_VERSION, so the
                    // local copy carries the backing source's version. When write-through is off,
                    // or fails without an exception, that value is 0.
                    result = base.Insert(key, ConvertExpiration(cacheEntry), notify, null, insertedItemVersion, LockAccessType.PRESERVE_VERSION, operationContext);
                }

                return CacheAddResult.Success;
            }
            finally
            {
                // result is null when the entry was not stored locally. Otherwise both the insert
                // result and the entry it holds go back to the transactional pool, so this
                // overload hands no local result to its caller.
                if (result != null)
                {
                    MiscUtil.ReturnEntryToPool(result.Entry, Context.TransactionalPoolManager);
                    MiscUtil.ReturnCacheInsResultToPool(result, Context.TransactionalPoolManager);
                }
            }

        }

        /// <summary>
        /// Same sequence as the pooled overload, but the clone is a shallow Clone() and there is no
        /// finally block, so the base insert result is simply dropped.
        /// </summary>
        public override CacheAddResult Add(object key, CacheEntry cacheEntry, bool notify, bool isUserOperation, OperationContext operationContext)
        {
            CacheEntry entryClone = null;

            entryClone = (CacheEntry)cacheEntry.Clone();
            // disable duplicate events originated from different layers.
            cacheEntry.Notifications = null;

            UInt64 insertedItemVersion = 0;
            // With AddBulkOperation set, write-through is skipped, the clone is left as is and 0
            // is passed as the local version.
            if (!operationContext.Contains(OperationContextFieldName.AddBulkOperation))
            {
                insertedItemVersion = PerformWriteThru(key, operationContext, entryClone, OpCode.Add);
                SetVersion(cacheEntry, insertedItemVersion);
            }
            if (ShouldAddToClientCache(cacheEntry))
            {
                base.Insert(key, ConvertExpiration(cacheEntry), notify, isUserOperation, null, insertedItemVersion, LockAccessType.PRESERVE_VERSION, operationContext);
            }
            return CacheAddResult.Success;
        }

        /// <summary>
        /// taskId overload with the same flow as the other single-item adds. Here Notifications is
        /// cleared before the shallow clone is taken, so the clone reaches AddCallbackToContext
        /// with no notifications and no callback fields are added to the context.
        /// </summary>
        public override CacheAddResult Add(object key, CacheEntry cacheEntry, bool notify, string taskId, OperationContext operationContext)
        {
            CacheEntry entryClone = null;

            // disable duplicate events originated from different layers.
            cacheEntry.Notifications = null;

            // Perform store operation at ds..

            entryClone = (CacheEntry)cacheEntry.Clone();

            UInt64 insertedItemVersion = 0;
            if (!operationContext.Contains(OperationContextFieldName.AddBulkOperation))
            {
                insertedItemVersion = PerformWriteThru(key, operationContext, entryClone, OpCode.Add);
                SetVersion(cacheEntry, insertedItemVersion);
            }
            if (ShouldAddToClientCache(cacheEntry))
            {
                base.Insert(key, ConvertExpiration(cacheEntry), notify, null, insertedItemVersion, LockAccessType.PRESERVE_VERSION, operationContext);
            }
            return CacheAddResult.Success;
        }

        /// <summary>
        /// Bulk add. Every entry is deep-cloned from the pool and loses its notifications. The
        /// clones go to the data source in one WriteThru call, and versions from successful results
        /// are copied back. The entries, or the full-data subset, are then added locally. The
        /// caller receives per-key write-through failures, not the local add results, which are
        /// discarded.
        /// </summary>
        public override Hashtable Add(object[] keys, CacheEntry[] cacheEntries, bool notify, OperationContext operationContext)
        {
            CacheEntry[] entryClone = new CacheEntry[cacheEntries.Length];
            List<CacheEntry> clientCacheEntries = new List<CacheEntry>();
            List<object> clientCacheKeys = new List<object>();

            //Make clone of the CacheEntries before Applying Writethru. Needed for Notification Callbacks
            for (int i = 0; i < cacheEntries.Length; i++)
            {
                entryClone[i] = cacheEntries[i].DeepClone(Context.TransactionalPoolManager, false);

                cacheEntries[i].Notifications = null;
            }

            // Passed to DsMgr.WriteThru and then filled with key to exception for each failed
            // result. It is the value returned, and is empty when every write succeeded or
            // write-through was skipped.
            Hashtable cloneHashTable = new Hashtable();
            //Write operations directly to data source, bypassing the Async WriteThru operations queue
            if (!operationContext.Contains(OperationContextFieldName.AddBulkOperation))
            {
                // Callbacks from every clone are put into the same operationContext before the
                // single bulk call.
                if (Context != null && Context.DsMgr != null && Context.DsMgr.IsWriteThruEnabled)
                {
                    foreach (CacheEntry entry in entryClone)
                    {
                        AddCallbackToContext(operationContext, entry);
                    }
                    // The cast needs keys to be a string[] at run time; an object[] that merely
                    // holds strings fails it. Results are matched to entries by index, so result i
                    // is taken to belong to cacheEntries[i].
                    OperationResult[] operationResults = Context.DsMgr.WriteThru((string[])keys, entryClone, cloneHashTable, OpCode.Add, ClientCacheWriteThru, operationContext);

                    // All clones are released right after the call returns, whatever each write's
                    // outcome.
                    if (entryClone != null && entryClone.Length > 0)
                        MiscUtil.ReturnEntriesToPool(entryClone, Context.TransactionalPoolManager);

                    if (operationResults != null)
                    {
                        for (int i = 0; i < operationResults.Length; i++)
                        {
                            InternalOperationResult internalResult = operationResults[i] as InternalOperationResult;
                            if (internalResult != null)
                            {
                                if (internalResult.OperationStatus != OperationResult.Status.Success)
                                {
                                    cloneHashTable[internalResult.Operation.Key] = internalResult.Exception;

                                }
                                else
                                {
                                    // Only successful writes set a version. Failed keys keep the
                                    // version the entry already had and are still added locally
                                    // below.
                                    cacheEntries[i].Version = internalResult.ItemVersion;
                                }
                            }
                        }
                    }
                }
                else if (entryClone != null && entryClone.Length > 0)
                    MiscUtil.ReturnEntriesToPool(entryClone, Context.TransactionalPoolManager);
            }
            else if (entryClone != null && entryClone.Length > 0)
                MiscUtil.ReturnEntriesToPool(entryClone, Context.TransactionalPoolManager);

            // In full-data mode this picks only entries whose ObjectType is in a synced dataset;
            // in normal mode it adds nothing. Example: full-data with entries 0 and 2 of three
            // qualifying gives [k0, k2]. Full-data with none qualifying stores nothing, while in
            // normal mode the empty list sends all three keys to base.Add.
            GetBulkKeysToAddInClientCache(keys, cacheEntries, ref clientCacheKeys, ref clientCacheEntries);

            if (clientCacheKeys.Count > 0)
                base.Add(clientCacheKeys.ToArray(), ConvertExpiration(clientCacheEntries.ToArray()), notify, operationContext);
            else if (_context.CacheRoot.Configuration.ClientCacheSettings?.Type != fullDataClientCache)
                base.Add(keys, ConvertExpiration(cacheEntries), notify, operationContext);

            return cloneHashTable;
        }

        /// <summary>
        /// taskId variant of the bulk add. It uses shallow clones, does not return them to the pool
        /// after WriteThru, and handles failures and versions like the other bulk add.
        /// </summary>
        public override Hashtable Add(object[] keys, CacheEntry[] cacheEntries, bool notify, string taskId, OperationContext operationContext)
        {
            CacheEntry[] entryClone = new CacheEntry[cacheEntries.Length];
            List<CacheEntry> clientCacheEntries = new List<CacheEntry>();
            List<object> clientCacheKeys = new List<object>();

            //Make clone of the CacheEntries before Applying Writethru. Needed for Notification Callbacks
            for (int i = 0; i < cacheEntries.Length; i++)
            {
                entryClone[i] = (CacheEntry)cacheEntries[i].Clone();

                cacheEntries[i].Notifications = null;
            }

            Hashtable cloneHashTable = new Hashtable();
            //Write operations directly to data source, bypassing the Async WriteThru operations queue
            if (!operationContext.Contains(OperationContextFieldName.AddBulkOperation))
                if (Context != null && Context.DsMgr != null && Context.DsMgr.IsWriteThruEnabled)
                {
                    foreach (CacheEntry entry in entryClone)
                    {
                        AddCallbackToContext(operationContext, entry);
                    }
                    OperationResult[] operationResults = Context.DsMgr.WriteThru((string[])keys, entryClone, cloneHashTable, OpCode.Add, ClientCacheWriteThru, operationContext);
                    if (operationResults != null)
                    {
                        for (int i = 0; i < operationResults.Length; i++)
                        {

                            InternalOperationResult internalResult = operationResults[i] as InternalOperationResult;
                            if (internalResult != null)
                            {
                                if (internalResult.OperationStatus != OperationResult.Status.Success)
                                {
                                    cloneHashTable[internalResult.Operation.Key] = internalResult.Exception;

                                }
                                else
                                {
                                    cacheEntries[i].Version = internalResult.ItemVersion;
                                }
                            }
                        }
                    }
                }

            GetBulkKeysToAddInClientCache(keys, cacheEntries, ref clientCacheKeys, ref clientCacheEntries);
            if (clientCacheKeys.Count > 0)
            {
                base.Add(clientCacheKeys.ToArray(), ConvertExpiration(clientCacheEntries.ToArray()), notify, taskId, operationContext);
            }
            else if (_context.CacheRoot.Configuration.ClientCacheSettings?.Type != fullDataClientCache)
            {
                base.Add(keys, ConvertExpiration(cacheEntries), notify, taskId, operationContext);
            }
            return cloneHashTable;
        }

        /// <summary>
        /// Insert with lock arguments. The caller's lockId and accessType are copied onto the clone
        /// so write-through handlers see the lock state. version is then overwritten with the
        /// backing source's version for the local insert. If ShouldAddToClientCache refuses the
        /// entry, a new result wrapping the caller's entry is returned with Result left at its
        /// default.
        /// </summary>
        public override CacheInsResultWithEntry Insert(object key, CacheEntry cacheEntry, bool notify, bool isUserOperation, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry entryClone = null;
            entryClone = (CacheEntry)cacheEntry.Clone();

            // disable duplicate events originated from different layers.
            cacheEntry.Notifications = null;

            // Perform store operation at ds..
            UInt64 insertedItemVersion = 0;
            if (!operationContext.Contains(OperationContextFieldName.AddBulkOperation))
            {
                entryClone.LockId = lockId;
                entryClone.LockAccessType = accessType;
                insertedItemVersion = PerformWriteThru(key, operationContext, entryClone, OpCode.Insert);
                // From here the caller's version is no longer used: a write-through that returned
                // 0 makes the local insert use 0. Under AddBulkOperation this block is skipped and
                // the caller's version goes to the local insert unchanged.
                version = insertedItemVersion;
                SetVersion(cacheEntry, insertedItemVersion);
            }

            CacheInsResultWithEntry result = new CacheInsResultWithEntry();
            if (ShouldAddToClientCache(cacheEntry))
            {
                result = base.Insert(key, ConvertExpiration(cacheEntry), notify, isUserOperation, lockId, version, LockAccessType.PRESERVE_VERSION, operationContext);
            }
            else
            {
                result = new CacheInsResultWithEntry();
                result.Entry = cacheEntry;
            }
            return result;
        }

        /// <summary>
        /// Called after each single-item write-through. It puts the returned version on the entry
        /// and marks it PRESERVE_VERSION, the access type the local insert calls also pass.
        /// Example: a write-through returning 12 gives the entry Version 12, while write-through
        /// switched off gives 0.
        /// </summary>
        private static void SetVersion(CacheEntry cacheEntry, ulong insertedItemVersion)
        {
            cacheEntry.Version = insertedItemVersion;
            cacheEntry.LockAccessType = LockAccessType.PRESERVE_VERSION;
        }

        /// <summary>
        /// Pooled variant of the lock-aware insert. Entries arriving with IgnoreCacheSizeLimits are
        /// treated like those with AddBulkOperation: stored locally only, with their clone released
        /// and the caller's version kept.
        /// </summary>
        public override CacheInsResultWithEntry Insert(object key, CacheEntry cacheEntry, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry entryClone = null;
            entryClone = cacheEntry.DeepClone(Context.TransactionalPoolManager, false);

            UInt64 insertedItemVersion = 0;

            // disable duplicate events originated from different layers.
            cacheEntry.Notifications = null;

            // Perform store operation at ds..
            if (!operationContext.Contains(OperationContextFieldName.AddBulkOperation) && !operationContext.Contains(OperationContextFieldName.IgnoreCacheSizeLimits)) // not for the dataset sync's own copies
            {
                entryClone.LockId = lockId;
                entryClone.LockAccessType = accessType;
                insertedItemVersion = PerformWriteThru(key, operationContext, entryClone, OpCode.Insert);
                version = insertedItemVersion;

                SetVersion(cacheEntry, insertedItemVersion);
            }
            else
            {
                MiscUtil.ReturnEntryToPool(entryClone, Context.TransactionalPoolManager);
            }

            CacheInsResultWithEntry result = new CacheInsResultWithEntry();

            if (ShouldAddToClientCache(cacheEntry))
            {
                result = base.Insert(key, ConvertExpiration(cacheEntry), notify, lockId, version, LockAccessType.PRESERVE_VERSION, operationContext);
            }
            else
            {
                result = new CacheInsResultWithEntry();
                result.Entry = cacheEntry;
            }
            return result;
        }

        /// <summary>
        /// taskId variant of the lock-aware insert. The shallow Clone() is taken before
        /// notifications are cleared, so write-through still sees them.
        /// </summary>
        public override CacheInsResultWithEntry Insert(object key, CacheEntry cacheEntry, bool notify, string taskId, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry entryClone = null;
            entryClone = (CacheEntry)cacheEntry.Clone();

            UInt64 insertedItemVersion = 0;

            // disable duplicate events originated from different layers.
            cacheEntry.Notifications = null;

            // Perform store operation at ds..
            if (!operationContext.Contains(OperationContextFieldName.AddBulkOperation))
            {
                entryClone.LockId = lockId;
                entryClone.LockAccessType = accessType;
                insertedItemVersion = PerformWriteThru(key, operationContext, entryClone, OpCode.Insert);
                version = insertedItemVersion;

                SetVersion(cacheEntry, insertedItemVersion);
            }

            CacheInsResultWithEntry result = new CacheInsResultWithEntry();

            if (ShouldAddToClientCache(cacheEntry))
            {
                result = base.Insert(key, ConvertExpiration(cacheEntry), notify, taskId, lockId, version, LockAccessType.PRESERVE_VERSION, operationContext);
            }
            else
            {
                result = new CacheInsResultWithEntry();
                result.Entry = cacheEntry;
            }
            return result;
        }

        /// <summary>
        /// Bulk insert, shaped like the bulk add. Each successful write gets a pooled
        /// CacheInsResultWithEntry holding its clone, stored in the returned table, so those clones
        /// pass to the caller. The clone of each failed or unrecognised result, and of each entry
        /// beyond the result count, is released here. The local insert results are released in the
        /// finally block and never reach the caller.
        /// </summary>
        public override Hashtable Insert(object[] keys, CacheEntry[] cacheEntries, bool notify, OperationContext operationContext)
        {
            Hashtable resultHash = null;

            CacheEntry[] entryClone = new CacheEntry[cacheEntries.Length];
            List<CacheEntry> clientCacheEntries = new List<CacheEntry>();
            List<object> clientCacheKeys = new List<object>();

            try
            {
                //Make clone of the CacheEntries before Applying Writethru. Needed for Notification Callbacks
                for (int i = 0; i < cacheEntries.Length; i++)
                {
                    entryClone[i] = cacheEntries[i].DeepClone(Context.TransactionalPoolManager, false);
                    cacheEntries[i].Notifications = null;
                }

                Hashtable cloneHashTable = new Hashtable();

                // Perform store operation at ds..
                if (!operationContext.Contains(OperationContextFieldName.AddBulkOperation))
                {
                    if (Context != null && Context.DsMgr != null && Context.DsMgr.IsWriteThruEnabled)
                    {
                        foreach (CacheEntry entry in entryClone)
                        {
                            AddCallbackToContext(operationContext, entry);
                        }
                        OperationResult[] operationResults = Context.DsMgr.WriteThru((string[])keys, entryClone, cloneHashTable, OpCode.Insert, ClientCacheWriteThru, operationContext);

                        if (operationResults != null)
                        {
                            for (int i = 0; i < operationResults.Length; i++)
                            {
                                InternalOperationResult internalResult = operationResults[i] as InternalOperationResult;
                                if (internalResult != null)
                                {
                                    if (internalResult.OperationStatus == OperationResult.Status.Success)
                                    {
                                        CacheInsResultWithEntry result = CacheInsResultWithEntry.CreateCacheInsResultWithEntry(_context.TransactionalPoolManager);
                                        result.Entry = entryClone[i];
                                        result.Result = CacheInsResult.Success;

                                        cloneHashTable[internalResult.Operation.Key] = result;
                                        cacheEntries[i].Version = internalResult.ItemVersion;
                                    }
                                    else
                                    {
                                        MiscUtil.ReturnEntryToPool(entryClone[i], Context.TransactionalPoolManager); //If write-through was unsuccessful return the clone-entry to pool
                                        cloneHashTable[internalResult.Operation.Key] = internalResult.Exception;

                                    }
                                }
                                else
                                {
                                    // A result that is not an InternalOperationResult carries no
                                    // status to use, so its clone is released and nothing is
                                    // recorded for that key.
                                    MiscUtil.ReturnEntryToPool(entryClone[i], Context.TransactionalPoolManager); //If write-through was unsuccessful return the clone-entry to pool
                                }
                            }
                            // Covers a result array shorter than the entry array. Example: 5
                            // clones and 3 results release clones 3 and 4 here.
                            for (int i = operationResults.Length; i < entryClone.Length; i++)
                            {
                                MiscUtil.ReturnEntryToPool(entryClone[i], Context.TransactionalPoolManager); //return unprocessed clone entries to pool
                            }
                        }
                        else if (entryClone != null && entryClone.Length > 0)
                            MiscUtil.ReturnEntriesToPool(entryClone, Context.TransactionalPoolManager);
                    }
                    else if (entryClone != null && entryClone.Length > 0)
                        MiscUtil.ReturnEntriesToPool(entryClone, Context.TransactionalPoolManager);
                }
                else if (entryClone != null && entryClone.Length > 0)
                    MiscUtil.ReturnEntriesToPool(entryClone, Context.TransactionalPoolManager);

                GetBulkKeysToAddInClientCache(keys, cacheEntries, ref clientCacheKeys, ref clientCacheEntries);

                // Keys stored locally follow the same full-data rule as the bulk add, and failed
                // write-throughs are still inserted locally.
                if (clientCacheKeys.Count > 0)
                {
                    resultHash = base.Insert(clientCacheKeys.ToArray(), ConvertExpiration(clientCacheEntries.ToArray()), notify, operationContext);
                }
                else if (_context.CacheRoot.Configuration.ClientCacheSettings?.Type != fullDataClientCache)
                {
                    resultHash = base.Insert(keys, ConvertExpiration(cacheEntries), notify, operationContext);
                }

                return cloneHashTable;
            }
            finally
            {
                // Only the local insert results are released here; cloneHashTable and the clones
                // it holds go back to the caller untouched.
                if (resultHash != null && resultHash.Count > 0)
                {
                    foreach (DictionaryEntry entry in resultHash)
                    {
                        CacheInsResultWithEntry result = entry.Value as CacheInsResultWithEntry;
                        if (result != null)
                        {
                            MiscUtil.ReturnEntryToPool(result.Entry, Context.TransactionalPoolManager);
                            MiscUtil.ReturnCacheInsResultToPool(result, Context.TransactionalPoolManager);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// taskId variant of the bulk insert. It uses shallow clones and takes success results from
        /// FakeObjectPool. No clone or local result is released here.
        /// </summary>
        public override Hashtable Insert(object[] keys, CacheEntry[] cacheEntries, bool notify, string taskId, OperationContext operationContext)
        {
            CacheEntry[] entryClone = new CacheEntry[cacheEntries.Length];
            List<CacheEntry> clientCacheEntries = new List<CacheEntry>();
            List<object> clientCacheKeys = new List<object>();

            //Make clone of the CacheEntries before Applying Writethru. Needed for Notification Callbacks
            for (int i = 0; i < cacheEntries.Length; i++)
            {
                entryClone[i] = (CacheEntry)cacheEntries[i].Clone();
                cacheEntries[i].Notifications = null;
            }

            Hashtable cloneHashTable = new Hashtable();
            // Perform store operation at ds..
            if (!operationContext.Contains(OperationContextFieldName.AddBulkOperation))
                if (Context != null && Context.DsMgr != null && Context.DsMgr.IsWriteThruEnabled)
                {
                    foreach (CacheEntry entry in entryClone)
                    {
                        AddCallbackToContext(operationContext, entry);
                    }
                    OperationResult[] operationResults = Context.DsMgr.WriteThru((string[])keys, entryClone, cloneHashTable, OpCode.Insert, ClientCacheWriteThru, operationContext);


                    if (operationResults != null)
                    {
                        for (int i = 0; i < operationResults.Length; i++)
                        {
                            InternalOperationResult internalResult = operationResults[i] as InternalOperationResult;
                            if (internalResult != null)
                            {
                                if (internalResult.OperationStatus == OperationResult.Status.Success)
                                {
                                    CacheInsResultWithEntry result = CacheInsResultWithEntry.CreateCacheInsResultWithEntry(_context.FakeObjectPool);
                                    result.Entry = entryClone[i];
                                    result.Result = CacheInsResult.Success;

                                    cloneHashTable[internalResult.Operation.Key] = result;
                                    cacheEntries[i].Version = internalResult.ItemVersion;
                                }
                                else
                                {
                                    cloneHashTable[internalResult.Operation.Key] = internalResult.Exception;

                                }
                            }
                        }
                    }
                }



            GetBulkKeysToAddInClientCache(keys, cacheEntries, ref clientCacheKeys, ref clientCacheEntries);

            if (clientCacheKeys.Count > 0)
            {
                base.Insert(clientCacheKeys.ToArray(), ConvertExpiration(clientCacheEntries.ToArray()), notify, taskId, operationContext);
            }
            else if (_context.CacheRoot.Configuration.ClientCacheSettings?.Type != fullDataClientCache)
            {
                base.Insert(keys, ConvertExpiration(cacheEntries), notify, taskId, operationContext);
            }
            return cloneHashTable;
        }

        /// <summary>
        /// Bulk remove: local removal first, then one RemoveRange write-through covering every
        /// requested key. Keys removed locally go out with a deep clone of the removed entry,
        /// stamped with the current time. Keys not removed locally go out with a null entry, so the
        /// backing source still receives them. The clones are released afterwards, and the caller
        /// gets the local removal result.
        /// </summary>
        public override Hashtable Remove(System.Collections.IList keys, ItemRemoveReason ir, bool notify, OperationContext operationContext)
        {
            Hashtable result = base.Remove(keys, ir, notify, operationContext);

            CacheEntry[] e = null;
            if (!operationContext.Contains(OperationContextFieldName.RemoveBulkOperation))
            {
                string[] resultKeys = new string[keys.Count];
                // Copying into a string[] requires every key to be a string; any other key type
                // makes the copy throw.
                keys.CopyTo(resultKeys, 0);

                e = new CacheEntry[keys.Count];
                // e has one slot per key, in key order, so its index matches resultKeys.
                if (result != null && result.Count > 0)
                {
                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (result.ContainsKey(keys[i]) && result[keys[i]] is CacheEntry)
                        {
                            e[i] = result[keys[i]] as CacheEntry;
                            // The time is set on the removed entry itself before cloning, so the
                            // entry returned to the caller carries it too.
                            e[i].LastModifiedTime = DateTime.Now;
                            e[i] = e[i].DeepClone(Context.TransactionalPoolManager, false);
                        }
                    }
                }

                if (Context != null && Context.DsMgr != null && Context.DsMgr.IsWriteThruEnabled)
                {
                    Hashtable operationResults = new Hashtable();
                    Context.DsMgr.WriteThru(resultKeys, e, operationResults, OpCode.RemoveRange, ClientCacheWriteThru, operationContext);
                }

                // Return the clone back to the pool
                foreach (CacheEntry entry in e)
                {
                    if (entry != null)
                    {
                        MiscUtil.ReturnEntryToPool(entry, Context.TransactionalPoolManager);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same as the previous bulk remove, except the removed entries themselves, not clones, are
        /// stamped and handed to WriteThru, and nothing is released.
        /// </summary>
        public override Hashtable Remove(System.Collections.IList keys, ItemRemoveReason removalReason, bool notify, bool isUserOperation, OperationContext operationContext)
        {
            Hashtable result = base.Remove(keys, removalReason, notify, isUserOperation, operationContext);

            CacheEntry[] e = null;
            if (!operationContext.Contains(OperationContextFieldName.RemoveBulkOperation))
            {

                string[] resultKeys = new string[keys.Count];
                keys.CopyTo(resultKeys, 0);

                e = new CacheEntry[keys.Count];
                if (result != null && result.Count > 0)
                {
                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (result.ContainsKey(keys[i]) && result[keys[i]] is CacheEntry)
                        {
                            e[i] = result[keys[i]] as CacheEntry;
                            e[i].LastModifiedTime = DateTime.Now;
                        }
                    }
                }

                if (Context != null && Context.DsMgr != null && Context.DsMgr.IsWriteThruEnabled)
                {
                    Hashtable operationResults = new Hashtable();
                    Context.DsMgr.WriteThru(resultKeys, e, operationResults, OpCode.RemoveRange, ClientCacheWriteThru, operationContext);
                }
            }
            return result;
        }

        /// <summary>
        /// taskId variant; taskId goes only to the local removal, and write-through runs as in the
        /// other bulk removes.
        /// </summary>
        public override Hashtable Remove(System.Collections.IList keys, ItemRemoveReason removalReason, bool notify, string taskId, OperationContext operationContext)
        {
            CacheEntry[] e = null;
            Hashtable result = base.Remove(keys, removalReason, notify, taskId, operationContext);

            if (!operationContext.Contains(OperationContextFieldName.RemoveBulkOperation))
            {

                string[] resultKeys = new string[keys.Count];
                keys.CopyTo(resultKeys, 0);

                e = new CacheEntry[keys.Count];
                if (result != null && result.Count > 0)
                {
                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (result.ContainsKey(keys[i]) && result[keys[i]] is CacheEntry)
                        {
                            e[i] = result[keys[i]] as CacheEntry;
                            e[i].LastModifiedTime = DateTime.Now;
                        }
                    }
                }
                if (Context != null && Context.DsMgr != null && Context.DsMgr.IsWriteThruEnabled)
                {
                    Hashtable operationResults = new Hashtable();
                    Context.DsMgr.WriteThru(resultKeys, e, operationResults, OpCode.RemoveRange, ClientCacheWriteThru, operationContext);
                }
            }
            return result;
        }

        /// <summary>
        /// Group variant: group is passed only to the local removal. Keys the local removal did not
        /// return still go to the RemoveRange write-through with null entries.
        /// </summary>
        public override Hashtable Remove(System.Collections.IList keys, string group, ItemRemoveReason removalReason, bool notify, OperationContext operationContext)
        {
            CacheEntry[] e = null;
            Hashtable result = base.Remove(keys, group, removalReason, notify, operationContext);

            if (!operationContext.Contains(OperationContextFieldName.RemoveBulkOperation))
            {

                string[] resultKeys = new string[keys.Count];
                keys.CopyTo(resultKeys, 0);

                e = new CacheEntry[keys.Count];
                if (result != null && result.Count > 0)
                {
                    for (int i = 0; i < keys.Count; i++)
                    {
                        if (result.ContainsKey(keys[i]) && result[keys[i]] is CacheEntry)
                        {
                            e[i] = result[keys[i]] as CacheEntry;
                            e[i].LastModifiedTime = DateTime.Now;
                        }
                    }
                }
                if (Context != null && Context.DsMgr != null && Context.DsMgr.IsWriteThruEnabled)
                {
                    Hashtable operationResults = new Hashtable();
                    Context.DsMgr.WriteThru(resultKeys, e, operationResults, OpCode.RemoveRange, ClientCacheWriteThru, operationContext);
                }
            }
            return result;
        }

        /// <summary>
        /// Single remove. The key is removed locally first, then the lock arguments go into the
        /// context for the write-through handlers and a RemoveRange write-through runs for the key.
        /// If nothing was removed locally, an empty entry from FakeObjectPool is sent instead so
        /// the backing source still gets the removal. The returned version is ignored, and no
        /// callbacks are registered since the op code is not Add or Insert.
        /// </summary>
        public override CacheEntry Remove(object key, ItemRemoveReason removalReason, bool notify, bool isUserOperation, object lockId, UInt64 version, LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry e = base.Remove(key, removalReason, notify, isUserOperation, lockId, version, accessType, operationContext);
            if (!operationContext.Contains(OperationContextFieldName.RemoveBulkOperation))
            {
                if (e != null)
                {
                    e.LastModifiedTime = DateTime.Now;
                }

                operationContext.Add(OperationContextFieldName.LockId, lockId);//Needed by writethru handlers to know state of entry 
                operationContext.Add(OperationContextFieldName.LockAccessType, accessType); //Needed by writethru handlers to know state of entry 
                operationContext.Add(OperationContextFieldName.ShouldReleaseAfterOperation, true);//Needed by writethru handlers to know state of entry 

                CacheEntry cacheEntry = null;
                cacheEntry = CacheEntry.CreateCacheEntry(Context.FakeObjectPool);
                PerformWriteThru(key, operationContext, e == null ? cacheEntry : e, OpCode.RemoveRange);

            }
            return e;
        }

        public override CacheEntry Remove(object key, ItemRemoveReason ir, bool notify, object lockId, UInt64 version, LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry e = null;
            e = base.Remove(key, ir, notify, lockId, version, accessType, operationContext);
            // IgnoreCacheSizeLimits makes this a local-only removal, just as RemoveBulkOperation
            // does.
            if (!operationContext.Contains(OperationContextFieldName.RemoveBulkOperation) && !operationContext.Contains(OperationContextFieldName.IgnoreCacheSizeLimits)) // not for the dataset sync's own copies
            {
                if (e != null)
                {
                    e.LastModifiedTime = DateTime.Now;
                }

                operationContext.Add(OperationContextFieldName.LockId, lockId);//Needed by writethru handlers to know state of entry 
                operationContext.Add(OperationContextFieldName.LockAccessType, accessType); //Needed by writethru handlers to know state of entry 
                operationContext.Add(OperationContextFieldName.ShouldReleaseAfterOperation, true);//Needed by writethru handlers to know state of entry 

                CacheEntry cacheEntry = null;
                // A pooled copy, or a new pooled empty entry, is sent because PerformWriteThru
                // returns the entry it is given to the pool on success, while e is still returned
                // to the caller.
                if (e == null)
                    cacheEntry = CacheEntry.CreateCacheEntry(Context.TransactionalPoolManager);
                else
                    cacheEntry = e.DeepClone(Context.TransactionalPoolManager, false);

                PerformWriteThru(key, operationContext, cacheEntry, OpCode.RemoveRange);
            }
            return e;
        }

        /// <summary>
        /// taskId variant of the single remove; taskId goes only to the local removal.
        /// </summary>
        public override CacheEntry Remove(object key, ItemRemoveReason removalReason, bool notify, string taskId, object lockId, UInt64 version, LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry e = null;
            e = base.Remove(key, removalReason, notify, taskId, lockId, version, accessType, operationContext);
            if (!operationContext.Contains(OperationContextFieldName.RemoveBulkOperation))
            {
                if (e != null)
                {
                    e.LastModifiedTime = DateTime.Now;
                }

                operationContext.Add(OperationContextFieldName.LockId, lockId);//Needed by writethru handlers to know state of entry 
                operationContext.Add(OperationContextFieldName.LockAccessType, accessType); //Needed by writethru handlers to know state of entry 
                operationContext.Add(OperationContextFieldName.ShouldReleaseAfterOperation, true);//Needed by writethru handlers to know state of entry 

                CacheEntry cacheEntry = null;
                cacheEntry = CacheEntry.CreateCacheEntry(Context.FakeObjectPool);
                PerformWriteThru(key, operationContext, e == null ? cacheEntry : e, OpCode.RemoveRange);
            }
            return e;
        }

        /// <summary>
        /// Group variant. Group and lock arguments apply only to the local removal; the
        /// write-through receives the key plus the context lock fields.
        /// </summary>
        public override CacheEntry Remove(object key, string group, ItemRemoveReason removalReason, bool notify, object lockId, UInt64 version, LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry e = null;
            e = base.Remove(key, group, removalReason, notify, lockId, version, accessType, operationContext);
            if (!operationContext.Contains(OperationContextFieldName.RemoveBulkOperation))
            {
                if (e != null)
                {
                    e.LastModifiedTime = DateTime.Now;
                }

                operationContext.Add(OperationContextFieldName.LockId, lockId);//Needed by writethru handlers to know state of entry 
                operationContext.Add(OperationContextFieldName.LockAccessType, accessType); //Needed by writethru handlers to know state of entry 
                operationContext.Add(OperationContextFieldName.ShouldReleaseAfterOperation, true);//Needed by writethru handlers to know state of entry 

                CacheEntry cacheEntry = null;
                cacheEntry = CacheEntry.CreateCacheEntry(Context.FakeObjectPool);
                PerformWriteThru(key, operationContext, e == null ? cacheEntry : e, OpCode.RemoveRange);
            }
            return e;
        }

        /// <summary>
        /// With ReadMode.ReadThru and read-thru enabled, the local copy is skipped and
        /// ResyncCacheItem loads the item. Otherwise a local miss triggers the same resync when
        /// ShouldAllowGetCallToL2 allows it. With no ReadthruOptions in the context the mode is
        /// None, so only the miss path can reach the backing source.
        /// </summary>
        public override CacheEntry Get(object key, OperationContext operationContext)
        {
            CacheEntry entry;

            BitSet queryInfo = null;
            // Handed by ref to ResyncCacheItem on either resync path.
            queryInfo = BitSet.CreateAndMarkInUse(Context.FakeObjectPool, 7);

            Runtime.Caching.ReadThruOptions readthruOptions;
            if (operationContext.Contains(OperationContextFieldName.ReadthruOptions))
            {
                readthruOptions = operationContext.GetValueByField(OperationContextFieldName.ReadthruOptions) as Runtime.Caching.ReadThruOptions;
            }
            else
            {
                readthruOptions = new Runtime.Caching.ReadThruOptions(Runtime.Caching.ReadMode.None, null);
            }

            // If read-thru is disabled or DsMgr is null, a ReadThru request falls back to the
            // plain local path below. A miss there then returns null.
            if (readthruOptions.Mode == Runtime.Caching.ReadMode.ReadThru && Context.DsMgr != null && Context.DsMgr.IsReadThruEnabled)
            {
                Context.DsMgr.ResyncCacheItem(key as string, out entry, ref queryInfo, null, null, ClientCacheReadThru, operationContext);
            }
            else
            {
                entry = base.Get(key, operationContext);

                if (entry == null && Context.DsMgr != null && Context.DsMgr.IsReadThruEnabled)
                {
                    if (this.ShouldAllowGetCallToL2())
                    {
                        Context.DsMgr.ResyncCacheItem(key as string, out entry, ref queryInfo, null, null, ClientCacheReadThru, operationContext);
                    }
                }
            }
            return entry;
        }

        /// <summary>
        /// Group-aware read that follows Get's rules. The local path passes the group and lock
        /// arguments to base.GetGroup. Before each resync, a GroupInfo for group and subGroup is
        /// added to the context, alongside the same values passed directly.
        /// </summary>
        public override CacheEntry GetGroup(object key, string group, string subGroup, ref UInt64 version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry entry;

            BitSet queryInfo = null;
            queryInfo = BitSet.CreateAndMarkInUse(Context.FakeObjectPool, 7);

            Runtime.Caching.ReadThruOptions readthruOptions;
            if (operationContext.Contains(OperationContextFieldName.ReadthruOptions))
            {
                readthruOptions = operationContext.GetValueByField(OperationContextFieldName.ReadthruOptions) as Runtime.Caching.ReadThruOptions;
            }
            else
            {
                readthruOptions = new Runtime.Caching.ReadThruOptions(Runtime.Caching.ReadMode.None, null);
            }

            if (readthruOptions.Mode == Runtime.Caching.ReadMode.ReadThru && Context.DsMgr != null && Context.DsMgr.IsReadThruEnabled)
            {
                operationContext.Add(OperationContextFieldName.GroupInfo, new GroupInfo(group, subGroup, null));
                Context.DsMgr.ResyncCacheItem(key as string, out entry, ref queryInfo, group, subGroup, ClientCacheReadThru, operationContext);
            }
            else
            {
                entry = base.GetGroup(key, group, subGroup, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);

                if (entry == null && Context.DsMgr != null && Context.DsMgr.IsReadThruEnabled)
                {
                    if (this.ShouldAllowGetCallToL2())
                    {
                        operationContext.Add(OperationContextFieldName.GroupInfo, new GroupInfo(group, subGroup, null));
                        Context.DsMgr.ResyncCacheItem(key as string, out entry, ref queryInfo, group, subGroup, ClientCacheReadThru, operationContext);
                    }
                }
            }
            return entry;
        }

        /// <summary>
        /// isUserOperation variant of Get, with the same read-thru and miss rules.
        /// </summary>
        public override CacheEntry Get(object key, bool isUserOperation, OperationContext operationContext)
        {
            CacheEntry entry;

            BitSet queryInfo = null;
            queryInfo = BitSet.CreateAndMarkInUse(Context.FakeObjectPool, 7);

            Runtime.Caching.ReadThruOptions readthruOptions;
            if (operationContext.Contains(OperationContextFieldName.ReadthruOptions))
            {
                readthruOptions = operationContext.GetValueByField(OperationContextFieldName.ReadthruOptions) as Runtime.Caching.ReadThruOptions;
            }
            else
            {
                readthruOptions = new Runtime.Caching.ReadThruOptions(Runtime.Caching.ReadMode.None, null);
            }

            if (readthruOptions.Mode == Runtime.Caching.ReadMode.ReadThru && Context.DsMgr != null && Context.DsMgr.IsReadThruEnabled)
            {
                Context.DsMgr.ResyncCacheItem(key as string, out entry, ref queryInfo, null, null, ClientCacheReadThru, operationContext);
            }
            else
            {
                entry = base.Get(key, isUserOperation, operationContext);

                if (entry == null && Context.DsMgr != null && Context.DsMgr.IsReadThruEnabled)
                {
                    if (this.ShouldAllowGetCallToL2())
                    {
                        Context.DsMgr.ResyncCacheItem(key as string, out entry, ref queryInfo, null, null, ClientCacheReadThru, operationContext);
                    }
                }
            }
            return entry;
        }

        /// <summary>
        /// Versioned, locked read. The local lookup never takes a local lock: it uses throwaway
        /// lock date and expiration and passes only MATCH_VERSION or DONT_ACQUIRE. After a hit, a
        /// MATCH_VERSION mismatch discards the entry and the caller's version is set to the
        /// entry's. Locking then goes to the IClientCacheReadThru provider when one is configured;
        /// with no provider the entry is returned unchecked.
        /// </summary>
        public override CacheEntry Get(object key, bool isUserOperation, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext)
        {
            object value = null;
            DateTime tmpLockDate = new DateTime();
            LockExpiration tmpLockExpiration = new LockExpiration();

            CacheEntry result = null;

            BitSet queryInfo = null;
            queryInfo = BitSet.CreateAndMarkInUse(Context.FakeObjectPool, 7);

            Runtime.Caching.ReadThruOptions readthruOptions;
            if (operationContext.Contains(OperationContextFieldName.ReadthruOptions))
            {
                readthruOptions = operationContext.GetValueByField(OperationContextFieldName.ReadthruOptions) as Runtime.Caching.ReadThruOptions;
            }
            else
            {
                readthruOptions = new Runtime.Caching.ReadThruOptions(Runtime.Caching.ReadMode.None, null);
            }

            if (readthruOptions.Mode == Runtime.Caching.ReadMode.ReadThru && Context.DsMgr != null && Context.DsMgr.IsReadThruEnabled)
            {
                Context.DsMgr.ResyncCacheItem(key as string, out result, ref queryInfo, null, null, ClientCacheReadThru, operationContext);
            }
            else
            {
                // Any accessType other than MATCH_VERSION, ACQUIRE included, reads locally as
                // DONT_ACQUIRE; ACQUIRE is served by the provider below.
                if (accessType == LockAccessType.MATCH_VERSION)
                    result = base.Get(key, ref version, ref value, ref tmpLockDate, tmpLockExpiration, LockAccessType.MATCH_VERSION, operationContext);
                else
                    result = base.Get(key, ref version, ref value, ref tmpLockDate, tmpLockExpiration, LockAccessType.DONT_ACQUIRE, operationContext);

                if (result == null && Context.DsMgr != null && Context.DsMgr.IsReadThruEnabled)
                {
                    if (this.ShouldAllowGetCallToL2())
                    {
                        Context.DsMgr.ResyncCacheItem(key as string, out result, ref queryInfo, null, null, ClientCacheReadThru, operationContext);
                    }
                }
            }

            //Set the version to the version returned from resync
            if (result != null)
            {
                // Captured before the mismatch check can null result, so the caller learns the
                // current version even when the read is refused. Example: a MATCH_VERSION read for
                // version 4 of an entry at version 5 gives result null and version 5.
                UInt64 resyncedVersion = result.Version;
                if (accessType == LockAccessType.MATCH_VERSION)
                {
                    if (version != result.Version)
                    {
                        MiscUtil.ReturnEntryToPool(result, _context.TransactionalPoolManager);
                        result = null;
                    }
                }
                version = resyncedVersion;
            }
            if (result != null)
            {
                bool locked = false;
                // Each access of ClientCacheReadThruProvider looks the provider up again through
                // DsMgr.
                if (ClientCacheReadThruProvider != null)
                {
                    if (accessType == LockAccessType.ACQUIRE)
                    {
                        // A null lockExpiration is passed to the provider as a zero TimeSpan.
                        if (lockExpiration != null)
                        {
                            locked = ClientCacheReadThruProvider.Lock(key, ref lockId, ref lockDate, lockExpiration.TTL);
                        }
                        else
                        {
                            locked = ClientCacheReadThruProvider.Lock(key, ref lockId, ref lockDate, new TimeSpan());
                        }
                        if (!locked)
                        {
                            // A lock the provider refused withholds the entry from the caller.
                            result = null;
                        }
                    }
                    else if (accessType == LockAccessType.DONT_ACQUIRE)
                    {
                        locked = ClientCacheReadThruProvider.IsLocked(key, ref lockId, ref lockDate);
                    }
                }

                // When the provider reports a lock held by another caller, the entry is withheld.
                if (locked && accessType != LockAccessType.ACQUIRE)
                {
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Versioned, locked read like the previous overload, with three differences.
        /// ReadThruForced also goes straight to resync, and withheld entries are returned to the
        /// transactional pool. A MATCH_VERSION mismatch discards the entry only when the mode is
        /// None; in ReadThru or ReadThruForced modes it is kept, and the caller's version still
        /// becomes the entry's.
        /// </summary>
        public override CacheEntry Get(object key, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext)
        {
            object value = null;
            DateTime tmpLockDate = new DateTime();
            LockExpiration tmpLockExpiration = new LockExpiration();

            CacheEntry result = null;
            Runtime.Caching.ReadThruOptions readthruOptions;

            BitSet queryInfo = null;
            queryInfo = BitSet.CreateAndMarkInUse(Context.FakeObjectPool, 7);
            if (operationContext.Contains(OperationContextFieldName.ReadthruOptions))
            {
                readthruOptions = operationContext.GetValueByField(OperationContextFieldName.ReadthruOptions) as Runtime.Caching.ReadThruOptions;
            }
            else
            {
                readthruOptions = new Runtime.Caching.ReadThruOptions(Runtime.Caching.ReadMode.None, null);
            }

            // A forced read is asked of the cache behind even when a local copy is held.
            if ((readthruOptions.Mode == Runtime.Caching.ReadMode.ReadThru || readthruOptions.Mode == Runtime.Caching.ReadMode.ReadThruForced) && Context.DsMgr != null && Context.DsMgr.IsReadThruEnabled)
            {
                Context.DsMgr.ResyncCacheItem(key as string, out result, ref queryInfo, null, null, ClientCacheReadThru, operationContext);
            }
            else
            {
                if (accessType == LockAccessType.MATCH_VERSION)
                    result = base.Get(key, ref version, ref value, ref tmpLockDate, tmpLockExpiration, LockAccessType.MATCH_VERSION, operationContext);
                else
                    result = base.Get(key, ref version, ref value, ref tmpLockDate, tmpLockExpiration, LockAccessType.DONT_ACQUIRE, operationContext);

                if (result == null && Context.DsMgr != null && Context.DsMgr.IsReadThruEnabled)
                {
                    if (this.ShouldAllowGetCallToL2())
                    {
                        Context.DsMgr.ResyncCacheItem(key as string, out result, ref queryInfo, null, null, ClientCacheReadThru, operationContext);
                    }
                }
            }

            //Set the version to the version returned from resync
            if (result != null)
            {
                UInt64 resyncedVersion = result.Version;
                if (accessType == LockAccessType.MATCH_VERSION)
                {
                    if (version != result.Version)
                    {
                        // Example: ReadThru mode with read-thru disabled takes the local path, and
                        // a mismatched local entry then survives because the mode is not None.
                        if (readthruOptions.Mode == Runtime.Caching.ReadMode.None)
                        {
                            MiscUtil.ReturnEntryToPool(result, _context.TransactionalPoolManager);
                            result = null;
                        }
                    }
                }
                version = resyncedVersion;
            }
            if (result != null)
            {
                bool locked = false;
                if (ClientCacheReadThruProvider != null)
                {
                    if (accessType == LockAccessType.ACQUIRE)
                    {
                        if (lockExpiration != null)
                        {
                            locked = ClientCacheReadThruProvider.Lock(key, ref lockId, ref lockDate, lockExpiration.TTL);
                        }
                        else
                        {
                            locked = ClientCacheReadThruProvider.Lock(key, ref lockId, ref lockDate, new TimeSpan());
                        }
                        if (!locked)
                        {
                            MiscUtil.ReturnEntryToPool(result, _context.TransactionalPoolManager);
                            result = null;
                        }
                    }
                    else if (accessType == LockAccessType.DONT_ACQUIRE)
                    {
                        // Under DONT_ACQUIRE, a lock held at the provider withholds the entry.
                        // lockId and lockDate are passed by ref so the provider can report that
                        // lock.
                        locked = ClientCacheReadThruProvider.IsLocked(key, ref lockId, ref lockDate);

                        if (locked)
                        {
                            MiscUtil.ReturnEntryToPool(result, _context.TransactionalPoolManager);
                            result = null;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Bulk read. In ReadThru mode every key is resynced into a fresh HashVector with no local
        /// lookup. Otherwise local hits are rewritten as pooled CompressedValueEntry objects
        /// holding only value, flag and type. Keys missing from the local result are collected and
        /// resynced in one call when ShouldAllowGetCallToL2 permits.
        /// </summary>
        public override IDictionary Get(object[] keys, OperationContext operationContext)
        {
            HashVector values = null;
            CacheEntry[] entries = null;

            Runtime.Caching.ReadThruOptions readthruOptions;
            if (operationContext.Contains(OperationContextFieldName.ReadthruOptions))
            {
                readthruOptions = operationContext.GetValueByField(OperationContextFieldName.ReadthruOptions) as Runtime.Caching.ReadThruOptions;
            }
            else
            {
                readthruOptions = new Runtime.Caching.ReadThruOptions(Runtime.Caching.ReadMode.None, null);
            }

            // entries has one slot per requested key, but on the miss path only the first j slots
            // are used, filled in missing-key order.
            entries = new CacheEntry[keys.Length];
            //Perform Readthru only in case of ReadMode.ReadThru
            if (readthruOptions.Mode == Runtime.Caching.ReadMode.ReadThru)
            {
                BitSet[] queryInfo = new BitSet[keys.Length];

                values = new HashVector();
                // (string[])keys needs a string[] at run time, and queryInfo is passed with every
                // slot null.
                _context.DsMgr.ResyncCacheItem(values, (string[])keys, entries, queryInfo, ClientCacheReadThru, operationContext);
            }
            else
            {
                // The local result table is edited in place and is the value returned, resynced
                // items included.
                values = (HashVector)base.Get(keys, operationContext);
                // Holds, in order, the indices into keys of the local misses, j of them. Example:
                // keys [a, b, c] with b absent gives keysNotFound starting [1], j = 1 and
                // missingKeys [b].
                int[] keysNotFound = new int[keys.Length];
                int j = 0;
                for (int i = 0; i < keys.Length; i++)
                {
                    if (values.ContainsKey(keys[i]))
                    {
                        if (values[keys[i]] != null) //In case of Bulk get if req keys is a subset of cacheItems keys then this null value is added in the values
                        {
                            CacheEntry entry = values[keys[i]] as CacheEntry;
                            CompressedValueEntry compressedEntry = CompressedValueEntryFactory.CreateCompressedCacheEntry(Context.FakeObjectPool);
                            compressedEntry.Value = entry.Value;
                            compressedEntry.Flag = entry.Flag;
                            compressedEntry.Type = entry.Type;
                            // The CacheEntry in the table is replaced, so callers receive value,
                            // flag and type without the entry's other metadata.
                            values[keys[i]] = compressedEntry;
                        }
                    }
                    else
                    {
                        keysNotFound[j++] = i;
                    }
                }

                if (j > 0 && readthruOptions.Mode != Runtime.Caching.ReadMode.ReadThru)
                {
                    if (this.ShouldAllowGetCallToL2())
                    {
                        string[] missingKeys = new string[j];
                        BitSet[] queryInfo = new BitSet[j];

                        for (int i = 0; i < j; i++)
                        {
                            int n = keysNotFound[i];
                            missingKeys[i] = keys[n] as string;
                            entries[i] = values[keys[n]] as CacheEntry;
                            // A missing key's slot takes its entry's flag when an entry is found,
                            // otherwise a fresh pooled BitSet.
                            queryInfo[i] = entries[i] == null ? BitSet.CreateAndMarkInUse(Context.FakeObjectPool, 7) : entries[i].Flag;
                        }
                        _context.DsMgr.ResyncCacheItem(values, missingKeys, entries, queryInfo, ClientCacheReadThru, operationContext);
                    }

                }
            }

            return values;
        }

        /// <summary>
        /// Recomputed on every access. It fetches the read-thru provider manager registered under
        /// the lower-cased ClientCacheReadThru name and returns its reader only if it implements
        /// IClientCacheReadThru, otherwise null. A null result turns off the lock checks in the
        /// versioned Get overloads.
        /// </summary>
        private Common.DataSource.IClientCacheReadThru ClientCacheReadThruProvider
        {
            get
            {
                ReadThruProviderMgr readThruMgrForReading = Context.DsMgr.GetReadThruProviderMgr(ClientCacheReadThru.ToLower());
                if (readThruMgrForReading.DSReader is Common.DataSource.IClientCacheReadThru)
                {
                    return readThruMgrForReading.DSReader as Common.DataSource.IClientCacheReadThru;
                }
                return null;
            }
        }

        /// <summary>
        /// Performs Write-through operation on the backing source.
        /// </summary>
        /// <returns></returns>
        private UInt64 PerformWriteThru(object key, OperationContext operationContext, CacheEntry entryClone, OpCode opCode)
        {
            // Returns the version the backing source assigned, or 0 when write-through is off, the
            // result is null or the write did not succeed. Callers do not use entryClone
            // afterwards. It goes back to the pool on success, on a failure with an exception, on
            // Enqueued and when write-through is off, or becomes part of a queued write-behind
            // retry.
            UInt64 insertedItemVersion = 0;

            if (Context != null && Context.DsMgr != null && Context.DsMgr.IsWriteThruEnabled)
            {
                // A new GUID per call, used only as the task id of a queued retry.
                string groupName = Guid.NewGuid().ToString();

                // Only Add and Insert register the entry's callbacks; removals arrive here without
                // any callback fields added.
                if (opCode == OpCode.Add || opCode == OpCode.Insert)
                {
                    AddCallbackToContext(operationContext, entryClone);
                }

                OperationResult operationResult = Context.DsMgr.WriteThru((string)key, entryClone, opCode, ClientCacheWriteThru, operationContext);

                if (operationResult != null && operationResult.OperationStatus == OperationResult.Status.Success)
                {
                    // The cast takes a successful result to carry an InternalWriteOperation, whose
                    // L2CacheItemVersion becomes the return value.
                    insertedItemVersion = ((InternalWriteOperation)operationResult.Operation).L2CacheItemVersion;
                    MiscUtil.ReturnEntryToPool(entryClone, Context.TransactionalPoolManager); //return in case of success
                }

                // With _allowDisconnection false, every non-success status lands here. A result
                // with an exception throws after releasing the clone; one without returns 0 with
                // nothing queued. The retry branch below is reached only when _allowDisconnection
                // is true.
                if (operationResult != null && operationResult.OperationStatus != OperationResult.Status.Success && !_allowDisconnection)
                {
                    if (operationResult.Exception != null)
                    {
                        MiscUtil.ReturnEntryToPool(entryClone, Context.TransactionalPoolManager); //If write-through was unsuccessful return the clone-entry to pool
                        throw operationResult.Exception;
                    }
                }
                else if (operationResult?.OperationStatus == OperationResult.Status.RetryOperation)
                {
                    // The retry is queued as a write-behind operation marked AddedInSecondaryQueue
                    // and flagged ClientCacheImplementations, and it holds entryClone from here
                    // on.
                    WriteOperation writeOperation = operationResult.Operation;
                    if (writeOperation != null)
                    {
                        DSWriteOperation dsWriteOperation = new DSWriteOperation(_context, writeOperation.Key, entryClone, opCode, ClientCacheWriteThru, null);
                        DSWriteBehindOperation dsWBOperation = new DSWriteBehindOperation(_context, writeOperation.Key, dsWriteOperation, entryClone, opCode, ClientCacheWriteThru, 0, groupName, null, WriteBehindAsyncProcessor.TaskState.AddedInSecondaryQueue);

                        dsWBOperation.DsWriteOperation.ClientCacheImplementations = true;

                        _context.CacheImpl.EnqueueDSOperation(dsWBOperation);
                    }
                }


                // A separate check from the branches above, so an Enqueued result without an
                // exception reaches it whatever _allowDisconnection is.
                if (operationResult != null && operationResult.OperationStatus == OperationResult.Status.Enqueued)
                {
                    MiscUtil.ReturnEntryToPool(entryClone, Context.TransactionalPoolManager); // In case of write behind, async processor enqueue new dscacheentry and clone non-required
                    _context.NCacheLog.CriticalInfo("Operation returened failureeeeee = " + (operationResult.Exception != null ? operationResult.Exception.ToString() : null));
                }
            }
            else
            {
                MiscUtil.ReturnEntryToPool(entryClone, Context.TransactionalPoolManager);
            }
            return insertedItemVersion;
        }

        internal partial class OutprocDataFormatService : IDataFormatService
        {
            /// <summary>
            /// Converts cache values between the ClientCacheItem form and the stored binary form,
            /// using the runtime context's in-proc flag, data format, encryption and compression
            /// settings. Data of any other type passes through both directions unchanged.
            /// </summary>
            private CacheRuntimeContext _context;

            public OutprocDataFormatService(CacheRuntimeContext context)
            {
                _context = context;
            }

            /// <summary>
            /// Binary conversion happens when the cache is out of proc or stores a non-Object
            /// format. Two flag bits are copied from the item, the bytes are encrypted when out of
            /// proc, compressed when enabled, and wrapped in a UserBinaryObject. An in-proc
            /// Object-format cache gets the raw value instead.
            /// </summary>
            public object GetClientData(object data, ref BitSet flag, IBackingSourceEnvironment backingSourceEnvironment = null)
            {
                if (data is ClientCacheItem)
                {
                    ClientCacheItem ccItem = data as ClientCacheItem;
                    if (!_context.InProc || _context.InMemoryDataFormat != DataFormat.Object)
                    {
                        //copy the flags...
                        if (ccItem.Flags.IsAnyBitSet(128))
                        {
                            flag.SetBit(128);
                        }
                        if (ccItem.Flags.IsAnyBitSet(32))
                        {
                            flag.SetBit(32);
                        }
                        // encrypt, ccItem.Value is byte[]
                        if (ccItem != null && ccItem.Value != null && !_context.InProc)
                        {
                            ccItem.Value = EncryptionUtil.EncryptData(ccItem.Value as byte[], _context.SerializationContext);
                        }
                        // compress ccItem.Value is byte[]
                        if (_context.CompressionEnabled)
                        {
                            // Compression runs after encryption, may update flag through ref, and
                            // applies the context's compression threshold.
                            ccItem.Value = CompressionUtil.Compress(ccItem.Value as byte[], ref flag, _context.CompressionThreshold);
                        }
                        return UserBinaryObject.CreateUserBinaryObject(ccItem.Value as byte[]);
                    }
                    else
                    {
                        return ccItem.Value;
                    }
                }

                return data;
            }
            /// <summary>
            /// Reverses GetClientData. Bytes are decompressed when flag has bit 2 set, then
            /// decrypted when out of proc, undoing encrypt-then-compress in the opposite order.
            /// Only UserBinaryObject input is converted, and the result is a byte array, not a
            /// ClientCacheItem.
            /// </summary>
            public object GetCacheData(object data, BitSet flag)
            {
                if (data is UserBinaryObject)
                {
                    byte[] buffer = (data as UserBinaryObject).GetFullObject();
                    if (flag.IsAnyBitSet(2))
                    {
                        buffer = CompressionUtil.Decompress(buffer, flag);
                    }
                    if (!_context.InProc)
                    {
                        buffer = EncryptionUtil.DecryptData(buffer, _context.SerializationContext);
                    }

                    return buffer;
                }
                return data;
            }

            /// <summary>
            /// Both non-generic wrappers forward to the two methods above with the same flag.
            /// </summary>
            public object GetWrappedData(object val, ref BitSet flag, IBackingSourceEnvironment backingSourceEnvironment)
            {
                return GetClientData(val, ref flag, backingSourceEnvironment);
            }

            public object GetDeserilizedData(object value, BitSet flag)
            {
                return GetCacheData(value, flag);
            }

            /// <summary>
            /// The generic forms forward every argument to the generic GetCacheData&lt;T&gt; and
            /// cast its result to T.
            /// </summary>
            public T GetWrappedData<T>(object data, BitSet flag, UserObjectType userObjectType, IBackingSourceEnvironment backingSourceEnvironment = null)
            {
                return (T)GetCacheData<T>(data, flag, userObjectType, backingSourceEnvironment);
            }

            public T GetWrappedCacheData<T>(object data, BitSet flags, UserObjectType distributedDataType, IBackingSourceEnvironment backingSourceEnvironment = null)
            {
                return (T)GetCacheData<T>(data, flags, distributedDataType, backingSourceEnvironment);
            }
        }
        /// <summary>
        /// Copies the entry's callback registrations into the operation context for write-through
        /// handlers. Null notifications add nothing, and an id of -1 means no callback of that
        /// kind. Example: UpdateCallbackId 3 with the other two at -1 adds the update id, its data
        /// filter and CallbackEntry. CallbackEntry is added even when all three ids are -1, then
        /// with a null client.
        /// </summary>
        private void AddCallbackToContext(OperationContext operationContext, CacheEntry entry)
        {
            if (entry != null && entry.Notifications != null)
            {
                Caching.Notifications notifications = entry.Notifications;

                short updateCallbacks = -1;
                EventDataFilter updateCallbackDatafilter = EventDataFilter.None;
                short removeCallbacks = -1;
                EventDataFilter removeCallbackDatafilter = EventDataFilter.None;
                String client = null;
                short writebehindCallbacks = -1;

                if (notifications.UpdateCallbackId != -1)
                {
                    updateCallbacks = (short)notifications.UpdateCallbackId;
                    updateCallbackDatafilter = notifications.UpdateDataFilter;
                    client = notifications.ClientId;
                    operationContext.Add(OperationContextFieldName.UpdateCallbackForOperation, updateCallbacks);
                    operationContext.Add(OperationContextFieldName.UpdateCallbackDataFilter, updateCallbackDatafilter);
                }

                if (notifications.RemoveCallbackId != -1)
                {
                    removeCallbacks = (short)notifications.RemoveCallbackId;
                    removeCallbackDatafilter = notifications.RemoveDataFilter;
                    client = notifications.ClientId;
                    operationContext.Add(OperationContextFieldName.RemoveCallbackForOperation, removeCallbacks);
                    operationContext.Add(OperationContextFieldName.RemoveCallbackDataFilter, removeCallbackDatafilter);
                }

                if (notifications.DataSourceWriteCallbackId != -1)
                {
                    writebehindCallbacks = notifications.DataSourceWriteCallbackId;
                    client = notifications.ClientId;
                    operationContext.Add(OperationContextFieldName.WriteBehindAysncCallbackForOperation, writebehindCallbacks);
                }

                operationContext.Add(OperationContextFieldName.CallbackEntry, client);
            }
        }
        /// <summary>
        /// Looks only at keys whose value in returnSet is an OperationResult.Status. With
        /// _allowDisconnection false, the first non-success status throws a generic exception, so
        /// retries are queued only when it is true. Each RetryOperation key then becomes a
        /// write-behind operation in the secondary queue, all sent in one EnqueueDSOperation call.
        /// </summary>
        private void EnqueueRetryOperations(string[] keys, CacheEntry[] entries, Hashtable returnSet, OpCode opCode, string providerName, string taskId, OperationContext operationContext)
        {
            ArrayList list = new ArrayList();
            for (int i = 0; i < keys.Length; i++)
            {
                if (returnSet.Contains(keys[i]) && returnSet[keys[i]] is OperationResult.Status)
                {
                    OperationResult.Status result = (OperationResult.Status)returnSet[keys[i]];

                    if (result != OperationResult.Status.Success && !_allowDisconnection)
                    {
                        throw new Exception("Operation failed: Could not perform operation.");
                    }
                    if (result == OperationResult.Status.RetryOperation)
                    {
                        _context.NCacheLog.Info("Retrying Write Operation: " + opCode.ToString() + " for key:" + keys[i]);
                        DSWriteOperation dsWriteOperation = new DSWriteOperation(_context, keys[i], entries[i], opCode, providerName, null);
                        DSWriteBehindOperation dsWBOperation = new DSWriteBehindOperation(_context, keys[i], dsWriteOperation, entries[i], opCode, providerName, 0, taskId, null, WriteBehindAsyncProcessor.TaskState.AddedInSecondaryQueue);
                        dsWBOperation.DsWriteOperation.ClientCacheImplementations = true;
                        list.Add(dsWBOperation);
                    }
                }
            }

            if (list.Count > 0)
            {
                Context.CacheImpl.EnqueueDSOperation(list);
            }
        }
        /// <summary>
        /// Replaces the entry's expiration hint in place with the converted one and returns the
        /// same entry, so it can be used inline in the insert calls.
        /// </summary>
        private CacheEntry ConvertExpiration(CacheEntry entry)
        {
            entry.ExpirationHint = ConvHelper.ConvertExpirationHint(entry.ExpirationHint, Context.TransactionalPoolManager);
            return entry;
        }

        /// <summary>
        /// Converts each entry in place; the array returned is the array given.
        /// </summary>
        private CacheEntry[] ConvertExpiration(CacheEntry[] entries)
        {
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i] = ConvertExpiration(entries[i]);
            }

            return entries;
        }

        /// <summary>
        /// Normal mode stores every entry. Full-data mode stores an entry only when the dataset
        /// sync manager exists and its synced client reference datasets contain the entry's
        /// ObjectType; a null manager or dataset list refuses every entry.
        /// </summary>
        internal bool ShouldAddToClientCache(CacheEntry cacheEntry)
        {
            if (_context.CacheRoot.Configuration.ClientCacheSettings?.Type == fullDataClientCache) // full-data client cache scenario 
            {
                var syncImpl = _context.DatasetSyncManager;
                var datasets = syncImpl?.GetSyncCacheClientRefDatasets();
                if (datasets != null && datasets.Contains(cacheEntry.ObjectType))
                    return true;
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether a local miss may be resynced from the backing source. Outside full-data
        /// mode it always may. In full-data mode it may unless a dataset sync manager exists with
        /// DisableL2FallbackOnMiss set.
        /// </summary>
        private bool ShouldAllowGetCallToL2()
        {
            if (_context.CacheRoot.Configuration.ClientCacheSettings?.Type == fullDataClientCache) // full-data client cache scenario 
            {
                var syncImpl = _context.DatasetSyncManager;
                return syncImpl == null || syncImpl.DisableL2FallbackOnMiss == false;
            }
            return true;
        }

        /// <summary>
        /// Fills the two lists in parallel with the keys and entries whose ObjectType is in the
        /// synced datasets, and only in full-data mode. In other modes the lists stay empty, which
        /// the bulk callers read as store every key. keys and cacheEntries are indexed together, so
        /// cacheEntries must be at least as long as keys.
        /// </summary>
        private void GetBulkKeysToAddInClientCache(object[] keys, CacheEntry[] cacheEntries, ref List<object> clientCacheKeys, ref List<CacheEntry> clientCacheEntries)
        {
            if (_context.CacheRoot.Configuration.ClientCacheSettings?.Type == fullDataClientCache)
            {
                var syncImpl = _context.DatasetSyncManager;
                var datasets = syncImpl?.GetSyncCacheClientRefDatasets();

                for (int i = 0; i < keys.Length; ++i)
                {
                    if (datasets != null && datasets.Contains(cacheEntries[i].ObjectType))
                    {
                        clientCacheKeys.Add(keys[i]);
                        clientCacheEntries.Add(cacheEntries[i]);
                    }
                }
            }
        }
    }
}
