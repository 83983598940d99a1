/*
 * Runs bulk inserts on a node of a partitioned cluster whose partitions have replicas. Each key in
 * a batch goes to the node that owns it, inserted locally or remotely, and keys that fail because
 * a node left, a bucket moved or state transfer was running are routed again. After the loop,
 * key-dependency links are added for new items and dropped for the items they replaced; items
 * whose links cannot be recorded are removed again. Other members handle insert requests from
 * peers, do local inserts that queue write-behind tasks, pick successful keys from result tables,
 * check data-group conflicts and remove ranges synchronously.
 */
using System;
using System.Collections;

using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.ErrorHandling;

using Alachisoft.NGroups;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Common.Resources;
using Exception = System.Exception;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal partial class PartitionOfReplicasServerCache : PartitionOfReplicasCacheBase, ICacheEventsListener, Alachisoft.NCache.Cache.Caching.Topologies.Clustered.IReplicationHandler
    {
        #region Additional APIs

        /// <summary>
        /// Insert data in the cache.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="cacheEntry">Corresponding item.</param>
        /// <param name="notify">A flag that determines if the callback notifications
        /// should be fired or not</param>
        /// <param name="operationContext">Operation context</param>
        /// <returns>Key-Success/Failure pair.</returns>
        private Hashtable ClusteredInsert(object[] keys, CacheEntry[] cacheEntries, string taskId, bool notify, OperationContext operationContext)
        {
            // Maps each target Address to a Hashtable whose keys are the batch keys owned by that
            // node; it is rebuilt from the pending keys on every pass of the do-loop.
            Hashtable notInsertedKeysTable = null;
            Hashtable finalResults = new Hashtable();
            Hashtable hashmapResult = null;

            // fixedKeys and newCaheEntries keep the caller's parallel order, so a key's entry is
            // found at the index of the key; IndexOf scans linearly, so each lookup costs one pass
            // over the batch.
            ArrayList fixedKeys = new ArrayList(keys);
            // Holds the keys still to be sent: the whole batch on the first pass, and after that
            // only the keys gathered in failedKeys.
            ClusteredArrayList notInsertedKeys = new ClusteredArrayList(keys);
            ArrayList newCaheEntries = new ArrayList(cacheEntries);
            Address targetAddress = null;
            object[] targetKeys = null;
            CacheEntry[] targetCacheEntries = null;

            // insertedEntries maps each successfully inserted key to its entry, for the dependency
            // step after the loop.
            Hashtable insertedEntries = new Hashtable();
            // Both tables map a depended-on key to an ArrayList of the keys that depend on it;
            // addDependencyKeys holds links to create, removeDependency links of replaced items to
            // drop.
            Hashtable addDependencyKeys = new Hashtable();
            Hashtable removeDependency = new Hashtable();
            // itemsFound holds keys whose insert was a plain Success; overwrittenResults holds
            // SuccessOverwrite results, whose Entry is the item that was replaced.
            Hashtable itemsFound = new Hashtable();
            Hashtable overwrittenResults = new Hashtable();
            // Keys to retry on the next pass; only the keys matter, the values are always null.
            Hashtable failedKeys = new Hashtable();

            // Set when a node is suspected, so that a timeout seen later in this call causes one
            // more pass instead of aborting the batch.
            bool retryInsert = false;
            // Only the first entry's group is read, and it is used to route every key in the
            // batch; an empty batch makes this index throw before anything is routed.
            string group = cacheEntries[0].GroupInfo?.Group;

            if (_internalCache == null) throw new InvalidOperationException();

            do
            {
                // An empty, non-null table means no node can take the data, so every pending key
                // gets the same failure and the call returns at once.
                notInsertedKeysTable = (Hashtable)GetTargetNodes(notInsertedKeys, group);

                if (notInsertedKeysTable != null && notInsertedKeysTable.Count == 0)
                {
                    foreach (object key in notInsertedKeys)
                        finalResults[key] =
                            new Runtime.Exceptions.OperationFailedException(
                                "No target node available to accommodate the data.");
                    return finalResults;
                }

                IDictionaryEnumerator ide = notInsertedKeysTable.GetEnumerator();
                Hashtable keyList = null;
                while (ide.MoveNext())
                {
                    // Cancellation is checked once per target node, before any of that node's keys
                    // are sent.
                    if (operationContext.CancellationToken.IsCancellationRequested) throw new OperationCanceledException(ExceptionsResource.OperationFailed);

                    targetAddress = ide.Key as Address;
                    keyList = (Hashtable)ide.Value;
                    if (targetAddress != null && keyList != null)
                    {
                        // now the target keys are formed using the keyList for the current node.
                        targetKeys = new object[keyList.Count];
                        targetCacheEntries = new CacheEntry[keyList.Count];

                        // i advances only for keys found in the original batch, so targetKeys and
                        // targetCacheEntries stay parallel for the entries that were filled.
                        int i = 0;
                        foreach (object key in keyList.Keys)
                        {
                            int index = fixedKeys.IndexOf(key);
                            if (index != -1)
                            {
                                targetKeys[i] = fixedKeys[index];
                                targetCacheEntries[i] = newCaheEntries[index] as CacheEntry;
                                i++;
                            }
                        }

                        // filter out those keys that have been previously removed because of dependencies
                        ArrayList filteredKeyList = new ArrayList();
                        ArrayList filteredCacheEntryList = new ArrayList();

                        // An entry that depends on other keys is sent only if every one of them
                        // exists now. For example, an entry depending on "a" and "b" where only
                        // "a" exists gets one item in "items-found", 1 is not 2, so the key gets
                        // error 17512 and is not inserted.
                        for (int j = 0; j < targetCacheEntries.Length; j++)
                        {
                            object[] keysDependency = targetCacheEntries[j].KeysIAmDependingOn;

                            if (keysDependency != null)
                            {
                                Hashtable table = Contains(keysDependency, operationContext);
                                if (table.ContainsKey("items-found") && table["items-found"] != null && keysDependency.Length == ((ArrayList)table["items-found"]).Count)
                                {
                                    filteredKeyList.Add(targetKeys[j]);
                                    filteredCacheEntryList.Add(targetCacheEntries[j]);
                                }
                                else
                                {
                                    finalResults[targetKeys[j]] = new Runtime.Exceptions.OperationFailedException(17512, ErrorMessages.GetErrorMessage(17512));
                                }
                            }
                            else
                            {
                                filteredKeyList.Add(targetKeys[j]);
                                filteredCacheEntryList.Add(targetCacheEntries[j]);
                            }
                        }

                        // CopyTo into a string array needs every key to be a string; any other key
                        // type makes the copy throw.
                        string[] inputKeyList = new string[filteredKeyList.Count];
                        filteredKeyList.CopyTo(inputKeyList);

                        CacheEntry[] inputCacheList = new CacheEntry[filteredCacheEntryList.Count];
                        filteredCacheEntryList.CopyTo(inputCacheList);

                        try
                        {
                            // When this node owns the keys it inserts them directly and then calls
                            // Replicate so the replica catches up; keys owned elsewhere go to that
                            // node in one remote call.
                            if (targetAddress.Equals(Cluster.LocalAddress))
                            {
                                hashmapResult = Local_Insert(inputKeyList, inputCacheList, Cluster.LocalAddress, taskId, notify, operationContext);
                                Replicate();
                            }
                            else
                            {
                                hashmapResult = Clustered_Insert(targetAddress, inputKeyList, inputCacheList, taskId, operationContext);
                            }
                        }
                        catch (Runtime.Exceptions.SuspectedException)
                        {
                            // The target node left; after waiting _serverFailureWaitTime for
                            // membership to settle, its keys are queued for the next pass, where
                            // GetTargetNodes may route them to a new owner. continue also skips
                            // the result handling below, which would otherwise read hashmapResult
                            // left from the previous node.
                            retryInsert = true;
                            System.Threading.Thread.Sleep(_serverFailureWaitTime);
                            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedServerCache.SafeAdd", targetAddress?.ToString() + " left while addition");
                            for (int k = 0; k < inputKeyList.Length; k++)
                                failedKeys[inputKeyList[k]] = null;
                            continue;
                        }
                        catch (Runtime.Exceptions.TimeoutException te)
                        {
                            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedServerCache.SafeAdd", targetAddress?.ToString() + " operation timed out");
                            // A timeout is retried only if a node was suspected earlier in this
                            // call, and only once per suspect; otherwise it aborts the whole
                            // batch, and results already gathered are not returned.
                            if (retryInsert)
                            {
                                retryInsert = false;
                                for (int k = 0; k < inputKeyList.Length; k++)
                                    failedKeys[inputKeyList[k]] = null;
                                continue;
                            }
                            throw new Runtime.Exceptions.GeneralFailureException(te.Message, te);
                        }
                        catch (Runtime.Exceptions.BucketTransferredException)
                        {
                            // The bucket moved to another node, so its keys are routed again on
                            // the next pass with no wait and no limit on the number of passes.
                            for (int k = 0; k < inputKeyList.Length; k++)
                                failedKeys[inputKeyList[k]] = null;
                            continue;
                        }

                        // Each per-key result is sorted: a StateTransferException means retry, any
                        // other exception is the key's final result, and a CacheInsResultWithEntry
                        // is mapped by its Result value. Result values not named in the switch
                        // leave the key with no entry in finalResults.
                        if (hashmapResult != null && hashmapResult.Count > 0)
                        {
                            IDictionaryEnumerator enu = hashmapResult.GetEnumerator();
                            while (enu.MoveNext())
                            {
                                if (enu.Value is StateTransferException)
                                {
                                    failedKeys[enu.Key] = null;
                                }
                                else
                                {
                                    if (enu.Value is Exception)
                                    {
                                        finalResults[enu.Key] = enu.Value;
                                    }
                                    else if (enu.Value is CacheInsResultWithEntry)
                                    {
                                        int index;
                                        switch ((enu.Value as CacheInsResultWithEntry).Result)
                                        {
                                            case CacheInsResult.Failure:
                                                finalResults[enu.Key] = new Runtime.Exceptions.OperationFailedException("Generic operation failure; not enough information is available.");
                                                break;
                                            case CacheInsResult.NeedsEviction:
                                                finalResults[enu.Key] = new Runtime.Exceptions.OperationFailedException("The cache is full and not enough items could be evicted.");
                                                break;
                                            case CacheInsResult.IncompatibleGroup:
                                                finalResults[enu.Key] = new Runtime.Exceptions.OperationFailedException("Data group of the inserted item does not match the existing item's data group");
                                                break;
                                            case CacheInsResult.Success:
                                                // Recorded so the dependency step can link this key
                                                // to the keys its entry depends on; the caller gets
                                                // the result object itself.
                                                itemsFound[enu.Key] = null;

                                                index = fixedKeys.IndexOf(enu.Key);
                                                if (index != -1)
                                                {
                                                    insertedEntries[enu.Key] = newCaheEntries[index];
                                                    finalResults[enu.Key] = enu.Value;
                                                }
                                                break;
                                            case CacheInsResult.SuccessOverwrite:
                                                // Kept apart because its Entry is the item that was
                                                // replaced, whose own dependency links are dropped
                                                // after the loop.
                                                overwrittenResults[enu.Key] = enu.Value;

                                                index = fixedKeys.IndexOf(enu.Key);
                                                if (index != -1)
                                                {
                                                    insertedEntries[enu.Key] = newCaheEntries[index];
                                                    finalResults[enu.Key] = enu.Value;
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The next pass retries only the keys that failed in this pass. The loop has no
                // retry limit, so it ends only when a pass leaves no failed keys, or when
                // something throws.
                notInsertedKeys = new ClusteredArrayList(failedKeys.Keys);
                failedKeys.Clear();

            } while (notInsertedKeys.Count > 0);

            // For each plain success, every key its entry depends on gets a link back to the new
            // key. For example, if "x" depends on "a", then addDependencyKeys["a"] gets a
            // KeyDependencyInfo for "x" with the same dependency type.
            if (itemsFound.Count > 0)
            {
                IEnumerator ide = itemsFound.Keys.GetEnumerator();
                while (ide.MoveNext())
                {
                    if (operationContext.CancellationToken.IsCancellationRequested) throw new OperationCanceledException(ExceptionsResource.OperationFailed);

                    object key = ide.Current;

                    KeyDependencyInfo[] keysDependency = ((CacheEntry)insertedEntries[key]).KeysIAmDependingOnWithDependencyInfo;

                    if (keysDependency != null)
                    {
                        foreach (KeyDependencyInfo depInfo in keysDependency)
                        {
                            if (!addDependencyKeys.Contains(depInfo.Key))
                            {
                                addDependencyKeys.Add(depInfo.Key, new ArrayList());
                            }

                            ((ArrayList)addDependencyKeys[depInfo.Key]).Add(new KeyDependencyInfo(key.ToString(), depInfo.KeyDependencyType));
                        }
                    }
                }
            }

            // The write-behind lock handle flag is set only while the dependency lists are
            // changed, and only if the caller had not set it; it is removed afterwards only in
            // that same case, so a caller's own value is kept.
            object writeBehindQueueLockHandle = operationContext.GetValueByField(OperationContextFieldName.WriteBehindQueueLockHandle);
            if (writeBehindQueueLockHandle == null)
                operationContext.Add(OperationContextFieldName.WriteBehindQueueLockHandle, true);

            // Overwrites add links for the new entry just as plain successes do, and the replaced
            // entry's dependencies are gathered as depended-on key to list of dependents, to be
            // dropped.
            if (overwrittenResults.Count > 0)
            {
                IDictionaryEnumerator ide = overwrittenResults.GetEnumerator();
                while (ide.MoveNext())
                {
                    if (operationContext.CancellationToken.IsCancellationRequested) throw new OperationCanceledException(ExceptionsResource.OperationFailed);

                    object key = ide.Key;
                    CacheInsResultWithEntry result = ide.Value as CacheInsResultWithEntry;

                    KeyDependencyInfo[] keysDependency = ((CacheEntry)insertedEntries[key]).KeysIAmDependingOnWithDependencyInfo;

                    if (keysDependency != null)
                    {
                        foreach (KeyDependencyInfo depInfo in keysDependency)
                        {
                            if (!addDependencyKeys.Contains(depInfo.Key))
                            {
                                addDependencyKeys.Add(depInfo.Key, new ArrayList());
                            }

                            ((ArrayList)addDependencyKeys[depInfo.Key]).Add(new KeyDependencyInfo(key.ToString(), depInfo.KeyDependencyType));
                        }
                    }

                    CacheEntry tempEntry = result.Entry;
                    if (tempEntry != null)
                    {
                        //If the current item was originally overwritting some item, then that item's dependencies should be removed
                        object[] tempKeysDependency = tempEntry.KeysIAmDependingOn;
                        if (tempKeysDependency != null)
                        {
                            for (int i = 0; i < tempKeysDependency.Length; i++)
                            {
                                if (!removeDependency.Contains(tempKeysDependency[i]))
                                {
                                    removeDependency.Add(tempKeysDependency[i], new ArrayList());
                                }

                                ((ArrayList)removeDependency[tempKeysDependency[i]]).Add(key);
                            }
                        }
                    }

                }

                // The replaced items' links are removed before the new links are added in the next
                // step.
                RemoveDepKeyList(removeDependency, operationContext);
            }

            // The result maps each depended-on key to a bool; false means the links to that key
            // could not be stored.
            Hashtable insertDependencyResults = AddDepKeyList(addDependencyKeys, operationContext);

            if (writeBehindQueueLockHandle == null)
                operationContext.RemoveValueByField(OperationContextFieldName.WriteBehindQueueLockHandle);

            IDictionaryEnumerator eNum = insertDependencyResults.GetEnumerator();

            while (eNum.MoveNext())
            {
                if (operationContext.CancellationToken.IsCancellationRequested) throw new OperationCanceledException(ExceptionsResource.OperationFailed);

                // When a depended-on key's links could not be stored, every item that was just
                // linked to it is removed. For example, if "x" and "y" depend on "a" and "a"
                // reports false, then "x" and "y" are removed; their entries in finalResults are
                // not changed.
                if (!(bool)eNum.Value)
                {
                    KeyDependencyInfo[] tempKeys = (KeyDependencyInfo[])((ArrayList)addDependencyKeys[eNum.Key]).ToArray(typeof(KeyDependencyInfo));
                    string[] removeKeys = new string[tempKeys.Length];

                    for (int i = 0; i < tempKeys.Length; i++)
                    {
                        removeKeys[i] = tempKeys[i].Key;
                    }

                    Hashtable result = null;
                    try
                    {
                        object[] keyList = removeKeys;
                        result = Remove(keyList, ItemRemoveReason.Removed,
                           false, operationContext);
                    }
                    finally
                    {
                        // Runs even if Remove throws, so removed entries still go back to the
                        // transactional pool; if Remove threw, result is null and nothing is
                        // returned to the pool.
                        if (result?.Values?.Count > 0)
                        {
                            foreach (object val in result.Values)
                            {
                                if (val is CacheEntry cacheEntry)
                                    MiscUtil.ReturnEntryToPool(cacheEntry, Context.TransactionalPoolManager);
                            }
                        }
                    }
                }
            }

            return finalResults;
        }

        /// <summary>
        /// Insert data in the cache.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="cacheEntry">Corresponding item.</param>
        /// <param name="notify">A flag that determines if the callback notifications
        /// should be fired or not</param>
        /// <param name="operationContext">Operation context</param>
        /// <returns>Key-Success/Failure pair.</returns>
        public override Hashtable Insert(object[] keys, CacheEntry[] cacheEntries, bool notify, OperationContext operationContext)
        {
            // Client activity is logged only while server monitoring is on.
            if (Common.Monitoring.ServerMonitor.MonitorActivity)
                Common.Monitoring.ServerMonitor.LogClientActivity("PoRCache.InsertBlk", "");

            // blocks the current thread while the required stats have not been, completely, set-up
            _statusLatch.WaitForAny(NodeStatus.Initializing | NodeStatus.Running);

            if (_internalCache == null) throw new InvalidOperationException();

            string taskId = null;

            // Bit 8 of the first entry's Flag decides for the whole batch whether a task id is
            // made; a non-null id makes Local_Insert queue write-behind tasks. The id is the local
            // address and the next sequence number, joined by a colon.
            if (cacheEntries[0].Flag != null && cacheEntries[0].Flag.IsBitSet(8))
                taskId = Cluster.LocalAddress + ":" + NextSequence();

            return ClusteredInsert(keys, cacheEntries, taskId, notify, operationContext);
        }

        /// <summary>
        /// Insert data in the cache.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="cacheEntry">Corresponding item.</param>
        /// <param name="src">The address of the node that originated the operation.</param>
        /// <param name="taskId"></param>
        /// <param name="lockId">Identifies the current lock owner.</param>
        /// <param name="version">The version of the item formerly held in the cache (if any).</param>
        /// <param name="notify">A flag that determines if the callback notifications
        /// should be fired or not</param>
        /// <param name="operationContext">Operation context</param>
        /// <returns>Key-Success/Failure pair.</returns>
        private CacheInsResultWithEntry Local_Insert(Object key, CacheEntry cacheEntry, Address src, string taskId, bool notify,
            object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            // With a task id, a deep clone is made for the write-behind task, apart from the entry
            // given to the store; without one, both names refer to the same entry.
            CacheEntry entryClone = null;

            CacheInsResultWithEntry result = null;


            if (taskId != null)
            {
                entryClone = cacheEntry.DeepClone(Context.TransactionalPoolManager, false);
            }
            else
            {
                entryClone = cacheEntry;
            }

            if (_internalCache != null)
            {
                // The store gets the original entry and the clone is kept for write-behind; the
                // pending index update for the key is dequeued once the insert returns.
                result = _internalCache.Insert(key, cacheEntry, notify, taskId, lockId, version, accessType, operationContext);
                DequeueIndexUpdateOperation(key);
                // A null result is replaced by an empty pooled result, so callers such as
                // handleInsert can read Result and Entry without a null check. If _internalCache
                // is null, this method returns null.
                if (result == null)
                    result = CacheInsResultWithEntry.CreateCacheInsResultWithEntry(_context.TransactionalPoolManager);

                if (taskId != null && result != null)
                {
                    if (result.Result == CacheInsResult.Success || result.Result == CacheInsResult.SuccessOverwrite)
                    {
                        WriteBehindAsyncProcessor.TaskState taskState = WriteBehindAsyncProcessor.TaskState.Pending;
                        // Only the coordinator queues the task as Pending; other nodes queue it as
                        // Started.
                        if (!CurrentSubCluster.IsCoordinator)
                            taskState = WriteBehindAsyncProcessor.TaskState.Started;

                        AddWriteBehindTask(src, key as string, entryClone, taskId, OpCode.Add, taskState, operationContext);
                    }
                    //No writebehind, Mark object to be disposable
                    else
                    {
                        // On failure no task is queued, so the clone goes back to the pool; the
                        // reference check keeps the caller's own entry from being pooled.
                        if (!object.ReferenceEquals(cacheEntry, entryClone))
                            MiscUtil.ReturnEntryToPool(entryClone, Context.TransactionalPoolManager);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Insert data in the cache.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="cacheEntry">Corresponding item.</param>
        /// <param name="src">The address of the node that originated the operation.</param>
        /// <param name="notify">A flag that determines if the callback notifications
        /// should be fired or not</param>
        /// <param name="operationContext">Operation context</param>
        /// <returns>Key-Success/Failure pair.</returns>
        private Hashtable Local_Insert(object[] keys, CacheEntry[] cacheEntries, Address src, string taskId, bool notify, OperationContext operationContext)
        {
            // One clone per entry, at the same index as its key, made only when a task id is set.
            CacheEntry[] entryClones = null;
            Hashtable result = null;
            if (taskId != null)
            {
                entryClones = new CacheEntry[cacheEntries.Length];

                for (int i = 0; i < cacheEntries.Length; i++)
                {
                    entryClones[i] = cacheEntries[i].DeepClone(Context.TransactionalPoolManager, false);
                }
            }

            if (_internalCache != null)
            {
                // Bulk insert into the store; the per-key results are keyed by the same key
                // objects that are passed in.
                result = _internalCache.Insert(keys, cacheEntries, notify, taskId, operationContext);

                if (taskId != null)
                {
                    if (result != null && result.Count > 0)
                    {
                        Hashtable successfulKeys = new Hashtable();
                        // Walks the keys by index so that entryClones[i] stays paired with
                        // keys[i].
                        for (int i = 0; i < keys.Length; i++)
                        {
                            CacheInsResultWithEntry entry = result[keys[i]] as CacheInsResultWithEntry;
                            if (entry != null && (entry.Result == CacheInsResult.Success || entry.Result == CacheInsResult.SuccessOverwrite))
                            {
                                successfulKeys.Add(keys[i], entryClones[i]);
                            }
                            else
                            {
                                //No WriteBehind, mark the cloned cacheEntry as disposable object
                                MiscUtil.ReturnEntryToPool(entryClones[i], Context.TransactionalPoolManager);
                                // The failed key's clone goes back to the pool and its slot is
                                // cleared, so the array no longer refers to a pooled entry.
                                entryClones[i] = null;
                            }

                            DequeueIndexUpdateOperation(keys[i]);
                        }
                        if (successfulKeys.Count > 0)
                        {
                            WriteBehindAsyncProcessor.TaskState taskState = WriteBehindAsyncProcessor.TaskState.Pending;
                            if (!CurrentSubCluster.IsCoordinator)
                                taskState = WriteBehindAsyncProcessor.TaskState.Started;

                            // One write-behind task covers all successful keys, each mapped to its
                            // clone; as above, only the coordinator queues it as Pending.
                            AddWriteBehindTask(src, successfulKeys, null, taskId, OpCode.Add, taskState);
                        }
                        else
                        {
                            MiscUtil.ReturnEntriesToPool(entryClones, Context.TransactionalPoolManager);
                        }
                    }
                    else if (entryClones != null)
                    {
                        // A null or empty result means no key was queued, so every clone goes back
                        // to the pool.
                        MiscUtil.ReturnEntriesToPool(entryClones, Context.TransactionalPoolManager);
                    }
                }
            }
            return result;
        }

        #region /   --- INTERNAL (IO-Redir) ---   /

        /// <summary>
        /// Handles the INSERT operation by this clustered cache node.
        /// </summary>
        /// <param name="src">Address of the cache that originally received the request.</param>
        /// <param name="info">Operation information.</param>
        /// <returns>The result of the add operation.</returns>
        protected object handleInsert(Address src, Object info, System.Array userPayload, bool verifyOperation)
        {
            try
            {
                // args is either [keys or key, entries or entry, taskId, context] with 4 items, or
                // [key, entry, taskId, getResult, lockId, accessType, context, version] with 7 or
                // 8 items; the length decides which slots are read.
                object[] args = (object[])info;
                OperationContext operationContext = null;

                ulong version = 0;
                bool getResult = false;
                string taskId = null;
                if (args.Length > 2)
                    taskId = args[2] as string;
                // The replaced entry is sent back only if asked for, and only when this node is
                // the coordinator or the operation is not a replication.
                if (args.Length > 4)
                    getResult = (bool)args[3] && (CurrentSubCluster.IsCoordinator || !OperationContext.IsReplicationOperation);
                if (args.Length == 4)
                    operationContext = args[3] as OperationContext;

                if (args.Length == 8)
                    version = Convert.ToUInt64(args[7]);

                // Requests received from peers do not use the object pool.
                if (operationContext != null)
                    operationContext.UseObjectPool = false;

                // An array in the first slot selects the bulk path; it skips the ownership checks
                // and returns the result table as it is.
                if (args[0] is object[])
                {
                    object[] keys = (object[])args[0];
                    CacheEntry[] cacheEntries = (CacheEntry[])args[1];
                    return Local_Insert(keys, cacheEntries, src, taskId, NotifyEvent, operationContext);
                }
                else
                {

                    object key = args[0];
                    // Both checks throw BucketTransferredException, the type ClusteredInsert
                    // catches to route keys again. The first applies to a replica during state
                    // transfer. The second applies to a mirror whose coordinator neither owns the key's
                    // bucket nor takes it in (its items go on to the replica as they arrive), and is
                    // skipped while the cluster is under maintenance.
                    if (verifyOperation && !AllowOperationOnReplicaDuringStateTxfr(key as string, src))
                        throw new Runtime.Exceptions.BucketTransferredException("Operation could not be completed due to state transfer");
                    if (CurrentSubCluster.Coordinator != null && verifyOperation && key != null && IsStartedAsMirror && !DistributionMgr.VerifyPermanentOwnership(DistributionMgr.GetBucketId((string)key), CurrentSubCluster.Coordinator) && !DistributionMgr.VerifyTemporaryOwnership(DistributionMgr.GetBucketId((string)key), CurrentSubCluster.Coordinator) && !Cluster.IsClusterUnderMaintenance())
                        throw new Runtime.Exceptions.BucketTransferredException("Operation could not be completed due to state transfer");

                    CacheEntry cacheEntry = args[1] as CacheEntry;
                    // The value may travel apart from the entry as user payload; it is set here
                    // only when the entry arrives without one.
                    if (userPayload != null && cacheEntry.Value == null)
                        cacheEntry.Value = userPayload;

                    object lockId = null;
                    LockAccessType accessType = LockAccessType.IGNORE_LOCK;
                    // Only the 7- or 8-item layout carries lock data and its own context;
                    // otherwise the lock is ignored.
                    if (args.Length > 6)
                    {
                        lockId = args[4];
                        accessType = (LockAccessType)args[5];
                        operationContext = args[6] as OperationContext;
                    }

                    if (operationContext != null)
                        operationContext.UseObjectPool = false;

                    CacheInsResultWithEntry res = Local_Insert(key, cacheEntry, src, taskId, NotifyEvent, lockId, version, accessType, operationContext);

                    NGroups.OperationResponse response = new NGroups.OperationResponse();

                    // The replaced entry goes back only when getResult is set: a full clone when
                    // data is kept as objects, otherwise a clone without the value; when getResult
                    // is not set the entry is cleared so it is not sent.
                    if (res.Entry != null)
                    {
                        if (getResult)
                        {
                            if (Context.InMemoryDataFormat.Equals(Common.Enum.DataFormat.Object))
                                res.Entry = res.Entry.Clone() as CacheEntry;

                            else
                                res.Entry = res.Entry.CloneWithoutValue();
                        }
                        else
                            res.Entry = null;
                    }

                    response.SerializablePayload = res;

                    return response;
                }
            }
            catch (Exception)
            {
                // Exceptions, including the ones thrown above, reach the sender only when
                // _clusteredExceptions is set; otherwise the handler returns null.
                if (_clusteredExceptions)
                    throw;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Returns the keys whose result counts as success for the given opcode, or null when the
        /// table is null or empty.
        /// </summary>
        private System.Collections.ArrayList GetSuccessfullKeys(Hashtable results, ClusterCacheBase.OpCodes opcode)
        {
            if (results != null && results.Count > 0)
            {
                ArrayList updatedKeysList = new ArrayList();
                IDictionaryEnumerator ide = results.GetEnumerator();
                while (ide.MoveNext())
                {
                    switch (opcode)
                    {
                        // Insert succeeds on Success or SuccessOverwrite; a value of any other
                        // type is skipped.
                        case OpCodes.Insert:
                            CacheInsResultWithEntry entry = ide.Value as CacheInsResultWithEntry;
                            if (entry != null)
                            {
                                if (entry.Result == CacheInsResult.Success || entry.Result == CacheInsResult.SuccessOverwrite)
                                {
                                    updatedKeysList.Add(ide.Key);
                                }
                            }
                            break;
                        case OpCodes.Remove:
                            // For Remove, any value that is not an exception counts as success.
                            if (!(ide.Value is Exception))
                            {
                                updatedKeysList.Add(ide.Key);
                            }
                            break;
                        case OpCodes.Add:
                            // For Add, the value is cast to CacheAddResult and must be Success;
                            // opcodes not named here give an empty list.
                            if ((CacheAddResult)ide.Value == CacheAddResult.Success)
                            {
                                updatedKeysList.Add(ide.Key);
                            }
                            break;

                    }

                }
                return updatedKeysList;
            }
            return null;
        }

        /// <summary>
        /// Returns false only when this running coordinator holds a data group, outside its own
        /// data-affinity groups, that is also in the list received. For example, local groups A and
        /// B, affinity A and received B gives false. Any other state returns true, and so does any
        /// exception, after logging it.
        /// </summary>
        public object handleVerifyDataIntegrity(object info)
        {
            ArrayList dataGroups = null;
            ArrayList thisInfo = info as ArrayList;
            ArrayList serverDataGrp = null;
            if (_statusLatch.Status.IsBitSet(NodeStatus.Running) && CurrentSubCluster.IsCoordinator)
            {
                try
                {
                    dataGroups = _internalCache.DataGroupList;
                    if (_stats != null && _stats.LocalNode != null && _stats.LocalNode.DataAffinity != null)
                    {
                        serverDataGrp = _stats.LocalNode.DataAffinity.Groups;
                    }
                    if (dataGroups != null)
                    {
                        if (serverDataGrp != null)
                        {
                            // look for items in the server datagroup
                            // and if there, dont check
                            foreach (object obj in serverDataGrp)
                                dataGroups.Remove(obj);
                        }
                        //if two or more groups exists with same name
                        //in other pref of cs then failed the cs
                        foreach (string grp in dataGroups)
                        {
                            if (thisInfo != null && thisInfo.Contains(grp))
                            {
                                if (Context.NCacheLog.IsInfoEnabled)
                                    Context.NCacheLog.Info("PartitionedServerCache.handleVerifyDataIntegrity", "data integrity not varified : group " + grp + "alread exists");
                                return false;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Context.NCacheLog.Error("PartitionedServerCache.handleVerifyDataIntegrity", e.ToString());
                }
            }
            return true;
        }

        public override object RemoveSync(object[] keys, ItemRemoveReason reason, bool notify, OperationContext operationContext)
        {
            object resultWithEntries = null;

            try
            {
                // Packs the arguments the way handleRemoveRange reads them; slot 2 stays null.
                object[] keyList = new object[4];
                keyList[0] = keys;
                keyList[1] = reason;
                keyList[3] = operationContext;
                resultWithEntries = handleRemoveRange(keyList);
                // Replicate runs only after the range removal returns; any exception skips it and
                // the method returns null.
                Replicate();
            }
            catch (Exception)
            {
            }

            return resultWithEntries;
        }

        #endregion
    }
}
