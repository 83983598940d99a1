/*
 * Adds items to a partition-of-replicas cache node, both as handlers for add requests arriving
 * from other nodes and as the bulk add entry point for this node. The handlers unpack the request
 * array, reject keys whose bucket is not permanently owned by the subcluster coordinator when the
 * node runs as a mirror, and apply the add to the local internal cache. Bulk Add picks a
 * write-behind task id when the first entry carries the write-behind flag and passes the batch to
 * ClusteredAdd. ClusteredAdd groups keys by target node, drops entries whose dependency keys are
 * missing, adds each group locally or remotely, and repeats for keys that hit a suspected node, a
 * bucket transfer or a state transfer. Keys that were added and depend on other keys are then
 * registered on those keys through AddDepKeyList, and their dependents are removed when that
 * registration reports false.
 */
using System;
using System.Collections;

using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Util;

using Alachisoft.NCache.Caching.Topologies;



using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Monitoring;

using System.Threading;
using System.Collections.Generic;

using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Cache.Caching.Topologies.Clustered;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// A Partition of PartitionOfReplicas where the Partition is also a Replica.
    /// </summary>
    internal partial class PartitionOfReplicasServerCache : PartitionOfReplicasCacheBase, ICacheEventsListener, IReplicationHandler
    {
        #region	/                 --- Replication handlers ---           /

        /// <summary>
        /// Adds one entry to the local internal cache and, for a write-behind add, queues the
        /// matching write-behind task. Returns CacheAddResult.Failure without doing anything when
        /// _internalCache is null.
        /// </summary>
        private CacheAddResult Local_Add(object key, CacheEntry cacheEntry, Address src, string taskId, bool notify, OperationContext operationContext)
        {
            CacheEntry clone = null;
            CacheAddResult result = CacheAddResult.Failure;

            // A non-null taskId marks a write-behind add, so a deep copy is taken from the
            // transactional pool before the add; the write-behind task works on this copy while
            // the original entry is stored in the cache.
            if (taskId != null)
            {
                clone = cacheEntry.DeepClone(Context.TransactionalPoolManager, false);
            }
            else clone = cacheEntry;

            if (_internalCache != null)
            {
                // The original entry, not the clone, is what goes into the cache.
                result = _internalCache.Add(key, cacheEntry, notify, taskId, operationContext);

                // A task is queued only when the add succeeded; in every other case a clone that
                // was made is handed back to the pool. With no taskId, clone and cacheEntry are
                // the same object and nothing is returned.
                if (taskId != null && result == CacheAddResult.Success)
                {
                    WriteBehindAsyncProcessor.TaskState state = WriteBehindAsyncProcessor.TaskState.Execute;
                    // Only the subcluster coordinator executes the write-behind task straight
                    // away; every other member just enqueues it, so the data source is written
                    // once per subcluster.
                    if (!CurrentSubCluster.IsCoordinator)
                        state = WriteBehindAsyncProcessor.TaskState.Enqueue;

                    // The clone goes with the task, which is why it is not returned to the pool on
                    // this branch.
                    AddWriteBehindTask(src, key as string, clone, taskId, OpCode.Add, state, operationContext);
                }
                else if (!object.ReferenceEquals(cacheEntry, clone))
                    MiscUtil.ReturnEntryToPool(clone, Context.TransactionalPoolManager);
            }
            // Holds the internal cache's answer, or Failure if there was no internal cache.
            return result;
        }


        /// <summary>
        /// Attaches an expiration hint to an existing key in the local internal cache; false when
        /// the internal cache is null or the internal add fails.
        /// </summary>
        private bool Local_Add(object key, ExpirationHint eh, OperationContext operationContext)
        {
            bool result = false;

            if (_internalCache != null)
            {
                result = _internalCache.Add(key, eh, operationContext);
            }
            return result;
        }

        /// <summary>
        /// Adds a <see cref="CacheSyncDependency"/> to the <paramref name="key"/> in this cache.
        /// </summary>
        /// <param name="key">Key of the object.</param>
        /// <param name="syncDependency"><see cref="CacheSyncDependency"/> to be added.</param>
        /// <param name="operationContext"><see cref="OperationContext"/></param>
        /// <returns>True on success; false otherwise</returns>
        private bool Local_Add(object key, CacheSyncDependency syncDependency, OperationContext operationContext)
        {
            var added = false;
            
            // With no internal cache the dependency is not added and false is returned.
            if (_internalCache != null)
            {
                added = _internalCache.Add(key, syncDependency, operationContext);
            }

            return added;
        }

        /// <summary>
        /// Handles an add request from another node. info is an object array of [key or key array,
        /// entry or entry array, optional taskId, optional OperationContext]. The last two are read
        /// only when the array is long enough.
        /// </summary>
        protected object handleAdd(Address src, object info, Array userPayload, bool verifyOperation)
        {
            try
            {
                object[] data = (object[])info;
                string taskId = null;
                OperationContext operationContext = null;
                if (data.Length > 2)
                    taskId = data[2] as string;
                if (data.Length > 3)
                    operationContext = data[3] as OperationContext;
                // Logs the handler call with its write-behind task id, which is null for a normal
                // add.
                this.DoWrite("PartitionOfReplicasServerCache.handleAdd", "taskId=" + taskId,operationContext);

                // A key array marks a bulk request, which goes straight to the bulk Local_Add
                // overload; the state-transfer and mirror ownership checks below apply only to
                // single-key requests.
                if (data[0] is object[])
                {
                    return Local_Add((object[])data[0], data[1] as CacheEntry[], src, taskId, NotifyEvent, operationContext);
                }
                else
                {
                    object key = data[0];

                    // When verification is asked for, a replica refuses keys that state transfer
                    // does not allow it to handle from this source, and the sender sees a
                    // BucketTransferredException.
                    if (verifyOperation && !AllowOperationOnReplicaDuringStateTxfr(key as string, src))
                    {
                        throw new BucketTransferredException("Operation could not be completed due to state transfer");
                    }

                    // The coordinator can still be null while the node is connecting, so the
                    // ownership check is skipped until it is known.
                    if (CurrentSubCluster.Coordinator != null) //to avoid null ref exception, during connect
                    {
                        // A node started as a mirror takes the write only if the key's bucket is
                        // permanently owned by the current coordinator. Cluster maintenance lifts
                        // this check, which keeps state transfer from starting over in a loop.
                        if (verifyOperation && key != null && IsStartedAsMirror && (!DistributionMgr.VerifyPermanentOwnership(DistributionMgr.GetBucketId((string)key), CurrentSubCluster.Coordinator) && !Cluster.IsClusterUnderMaintenance()))//avoid recursive state transfer cycle
                        {
                            throw new BucketTransferredException("Operation could not be completed due to state transfer");
                        }
                    }

                    CacheEntry cacheEntry = data[1] as CacheEntry;

                    // When the value travels separately as the user payload, it is put back into
                    // the entry before the add.
                    if (userPayload != null && cacheEntry.Value == null)
                        cacheEntry.Value = userPayload;

                    return Local_Add(key, cacheEntry, src, taskId, NotifyEvent, operationContext);
                }
            }
            catch (Exception)
            {
                // Exceptions are rethrown only when _clusteredExceptions is set; otherwise they
                // are swallowed and the caller receives CacheAddResult.Failure.
                if (_clusteredExceptions) throw;
            }
            return CacheAddResult.Failure;
        }

        /// <summary>
        /// Handles a remote request to add an expiration hint; info is [key, hint,
        /// OperationContext]. Keys failing the mirror ownership check return false instead of
        /// throwing, and unlike handleAdd there is no maintenance exemption.
        /// </summary>
        protected object handleAddHint(Address src, object info)
        {
            try
            {
                object[] data = (object[])info;
                object key = data[0];

                if (CurrentSubCluster.Coordinator != null && key != null && IsStartedAsMirror && (!DistributionMgr.VerifyPermanentOwnership(DistributionMgr.GetBucketId((string)key), CurrentSubCluster.Coordinator))) //to avoid null ref exception, during connect
                {
                    return false;
                }
               
                ExpirationHint hint = data[1] as ExpirationHint;
                OperationContext operationContext = data[2] as OperationContext;              

                return Local_Add(key, hint, operationContext);
            }
            catch (Exception)
            {
                if (_clusteredExceptions) throw;
            }
            return false;
        }

        /// <summary>
        /// Handles a remote request to add a sync dependency; info is [key, CacheSyncDependency,
        /// OperationContext]. It uses the same mirror ownership rule as handleAddHint, returning
        /// false for keys the coordinator does not permanently own.
        /// </summary>
        protected object handleAddSyncDependency(Address src, object info)
        {
            try
            {
                object[] data = (object[])info;
                object key = data[0];


                if (CurrentSubCluster.Coordinator != null && key != null && IsStartedAsMirror && (!DistributionMgr.VerifyPermanentOwnership(DistributionMgr.GetBucketId((string)key), CurrentSubCluster.Coordinator))) //to avoid null ref exception, during connect
                {
                    return false;
                }

                var syncDependency = data[1] as CacheSyncDependency;
                var operationContext = data[2] as OperationContext;

                return this.Local_Add(key, syncDependency, operationContext);
            }
            catch (Exception)
            {
                // As in handleAdd, exceptions escape only when _clusteredExceptions is set;
                // otherwise the result is false.
                if (_clusteredExceptions) throw;
            }
            return false;
        }

        #endregion

        #region	/                 --- Cluster methods ---           /

        /// <summary>
        /// Adds a batch on this node first and sends only the keys reported as under state transfer
        /// on through ClusteredAdd. The returned table maps a key to an exception for each failure;
        /// keys that were added do not appear in it.
        /// </summary>
        private Hashtable OptimizedAdd(object[] keys, CacheEntry[] cacheEntries, string taskId, bool notify, OperationContext operationContext)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.AddBlk", "");
            Hashtable result = new Hashtable();

            ArrayList resultKeys = new ArrayList();
            Hashtable addResults = new Hashtable();

            Hashtable resultDic = new Hashtable();

            //Arrays do not support add and remove operation simultaneously so ArrayList is used.
            ArrayList keysList = new ArrayList(keys);
            ArrayList cacheEntryList = new ArrayList(cacheEntries);

            // clones maps each key added locally to its original entry and is read later to find
            // that entry's key dependencies.
            Hashtable clones = new Hashtable();

            Dictionary<object, CacheEntry> cloneList = new Dictionary<object, CacheEntry>();
            ArrayList newKeys = new ArrayList();
            ArrayList keysFailedCompilation = new ArrayList();
            ArrayList newCacheEntries = new ArrayList();
            CacheEntry[] cloneEntries = null;

            // An entry with key dependencies is kept only if Contains finds every key it depends
            // on. For example, an entry depending on a and b where only a exists gets a list of
            // count 1 against length 2, so the key fails with the 17512 error and is not added.
            for (int i = 0; i < cacheEntryList.Count; i++)
            {
                object[] depkeys = ((CacheEntry)cacheEntryList[i]).KeysIAmDependingOn;
                if (depkeys != null)
                {
                    Hashtable contains = Contains(depkeys, operationContext);
                    if (contains.ContainsKey("items-found") && contains["items-found"] != null && depkeys.Length == ((ArrayList)contains["items-found"]).Count)
                    {
                        newKeys.Add(keys[i]);
                        newCacheEntries.Add(cacheEntries[i]);

                        if (!cloneList.ContainsKey(keys[i]))
                            cloneList.Add(keys[i], cacheEntries[i]);
                    }
                    else
                    {
                        result.Add(keys[i], new OperationFailedException(17512, ErrorMessages.GetErrorMessage(17512)));
                    }
                }
                else
                {
                    newKeys.Add(keys[i]);
                    newCacheEntries.Add(cacheEntries[i]);

                    if (!cloneList.ContainsKey(keys[i]))
                        cloneList.Add(keys[i], cacheEntries[i]);
                }
            }
            // Kept keys are copied into a string array, so every kept key must be a string or the
            // copy throws.
            string[] state_keys = new string[newKeys.Count];
            newKeys.CopyTo(state_keys);

            cloneEntries = new CacheEntry[newCacheEntries.Count];
            newCacheEntries.CopyTo(cloneEntries);

            object[] keysNow;
            try
            {
                keysNow = state_keys;

                // The whole filtered batch is added locally with this node's address as the
                // source, then Replicate is called.
                addResults = Local_Add(keysNow, cloneEntries, this.Cluster.LocalAddress, taskId, notify, operationContext);
                Replicate();
            }
            catch (BucketTransferredException bte)
            {
                // A bucket transfer during the local add fails every kept key with an
                // OperationFailedException that wraps the transfer error.
                addResults = new Hashtable();
                for (int i = 0; i < state_keys.Length; i++)
                {
                    addResults[state_keys[i]] = new OperationFailedException(bte.Message, bte);
                }
            }

            if (addResults != null && addResults.Count > 0)
            {
                IDictionaryEnumerator ide = addResults.GetEnumerator();
                while (ide.MoveNext())
                {
                    // A StateTransferException means the key must be retried on its current owner,
                    // so it is set aside; any other exception goes into the result as is.
                    if (ide.Value is StateTransferException)
                    {
                        keysFailedCompilation.Add(ide.Key);
                    }
                    else if (ide.Value is Exception)
                    {
                        result[ide.Key] = ide.Value;
                    }
                    else if (ide.Value is CacheAddResult)
                    {
                        CacheAddResult res = (CacheAddResult)ide.Value;
                        switch (res)
                        {
                            // Each non-success CacheAddResult becomes an OperationFailedException
                            // in the result, with its own message or error code.
                            case CacheAddResult.Failure:
                                result[ide.Key] = new OperationFailedException("Generic operation failure; not enough information is available.");
                                break;

                            case CacheAddResult.NeedsEviction:
                                result[ide.Key] = new OperationFailedException(17513, ErrorMessages.GetErrorMessage(17513));
                                break;

                            case CacheAddResult.KeyExists:
                                result[ide.Key] = new OperationFailedException(80002, ErrorMessages.GetErrorMessage(80002));
                                break;

                            case CacheAddResult.Success:
                                // A successful key is kept for dependency registration, and its
                                // original entry is found by its position in the input key list.
                                resultKeys.Add(ide.Key);

                                int index = keysList.IndexOf(ide.Key);
                                if (index != -1)
                                {
                                    clones[ide.Key] = cacheEntryList[index];
                                }
                                break;
                        }
                    }
                }
            }

            // Keys under state transfer are rebuilt into parallel key and entry arrays from the
            // original input and handed to ClusteredAdd, which routes them to their current
            // owners.
            if (keysFailedCompilation.Count > 0)
            {
                object[] k = new object[keysFailedCompilation.Count];
                CacheEntry[] clnd_entries = new CacheEntry[keysFailedCompilation.Count];
                int iCounter = 0;

                foreach (string ky in keysFailedCompilation)
                {
                    int index = keysList.IndexOf(ky);

                    if (index != -1)
                    {
                        k[iCounter] = keysList[index];
                        clnd_entries[iCounter] = cacheEntryList[index] as CacheEntry;
                        if (!cloneList.ContainsKey((string)keysList[index]))
                        {
                            cloneList.Add((string)keysList[index], (CacheEntry)cacheEntryList[index]);
                        }
                        iCounter++;
                    }
                }
                addResults = ClusteredAdd(k, clnd_entries, taskId, notify, operationContext);

                // ClusteredAdd returns only failures, so merging its table adds just the keys that
                // still failed.
                foreach (DictionaryEntry entry in addResults)
                {
                    result[entry.Key] = entry.Value;
                }
            }

            // resultDic maps each key that others depend on to the new keys that depend on it. For
            // example, if new keys x and y both depend on k, resultDic[k] holds entries naming x
            // and y with their dependency types.
            if (resultKeys.Count > 0)
            {
                IEnumerator keyEnum = resultKeys.GetEnumerator();

                while (keyEnum.MoveNext())
                {
                    object key = keyEnum.Current;

                    KeyDependencyInfo[] keyDependingOnWithDependencyInfo = ((CacheEntry)clones[key]).KeysIAmDependingOnWithDependencyInfo;
                    if (keyDependingOnWithDependencyInfo != null)
                    {
                        foreach (KeyDependencyInfo kdi in keyDependingOnWithDependencyInfo)
                        {
                            if (!resultDic.Contains(kdi.Key))
                            {
                                resultDic.Add(kdi.Key, new ArrayList());
                            }
                            ((ArrayList)resultDic[kdi.Key]).Add(new KeyDependencyInfo(key.ToString(), kdi.KeyDependencyType));
                        }
                    }
                }

                // AddDepKeyList answers with a bool for each depended-on key. False means the
                // dependents could not be registered on that key, so they are removed with
                // DependencyChanged so that no entry is left with an unregistered dependency.
                IDictionaryEnumerator en = AddDepKeyList(resultDic, operationContext).GetEnumerator();
                while (en.MoveNext())
                {
                    if (!(bool)en.Value)
                    {
                        KeyDependencyInfo[] dependencyInfos = ((ArrayList)resultDic[en.Key]).ToArray(typeof(KeyDependencyInfo)) as KeyDependencyInfo[];
                        string[] arr = new string[dependencyInfos.Length];

                        for (int i = 0; i < dependencyInfos.Length; ++i)
                        {
                            arr[i] = dependencyInfos[i].Key;
                        }
                        keysNow = arr;
                        Remove(keysNow, ItemRemoveReason.DependencyChanged, false, operationContext);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds a batch across the cluster by sending each key to the node that GetTargetNodes
        /// picks, and retries keys until none needs another attempt. It returns only failures, as a
        /// key-to-exception table; successes are tracked separately for dependency registration.
        /// </summary>
        private Hashtable ClusteredAdd(object[] keys, CacheEntry[] cacheEntries, string taskId, bool notify, OperationContext operationContext)
        {
            Hashtable targetNodes = null;
            Hashtable result = new Hashtable();
            Hashtable addResults = null;
            ArrayList totalKeys = new ArrayList(keys);
            // localKeysList holds the keys still to place on the current pass; it starts as the
            // full batch and is later replaced by the keys that need a retry.
            ClusteredArrayList localKeysList = new ClusteredArrayList(keys);
            // keysList is used as a set of keys that were added, whatever pass or node they went
            // to.
            Hashtable keysList = new Hashtable();
            ArrayList cacheEntryList = new ArrayList(cacheEntries);
            Address addr_hash = null;
            object[] keysForCurrNode = null;
            CacheEntry[] entriesForCurrNode = null;

            ArrayList newKeys = new ArrayList();
            ArrayList newCacheEntries = new ArrayList();
            Hashtable dependencyHashTable = new Hashtable();

            Hashtable clones = new Hashtable();

            Dictionary<object, CacheEntry> cloneList = new Dictionary<object, CacheEntry>();
            CacheEntry[] cloneEntries = null;

            bool transfer_success = false;
            // addResults2 gathers the keys to retry on the next pass; only its keys matter, and
            // every value is null.
            Hashtable addResults2 = new Hashtable();

            // Only the first entry's group is passed to GetTargetNodes, so the whole batch is
            // placed as if it belonged to that group.
            string groupSubGroup = cacheEntries[0].GroupInfo == null ? null : cacheEntries[0].GroupInfo.Group;


            if (_internalCache == null) throw new InvalidOperationException();

            // Each pass maps the pending keys to their target nodes and adds each node's share.
            // Keys that hit a suspected node, a bucket transfer or a state transfer are put into
            // addResults2 for the next pass.
            do
            {
                targetNodes = (Hashtable)GetTargetNodes(localKeysList, groupSubGroup);

                // An empty target map fails every key still pending with a no-target-node error
                // and returns at once, together with any failures gathered so far.
                if (targetNodes != null && targetNodes.Count == 0)
                {
                    foreach (object key in localKeysList)
                    {
                        result[key] = new OperationFailedException("No target node available to accommodate the data.");
                    }

                    return result;
                }
                IDictionaryEnumerator ide = targetNodes.GetEnumerator();
                Hashtable list = null;

                while (ide.MoveNext())
                {
                    // A cancellation request is checked at every stage and ends the whole call
                    // with OperationCanceledException; keys already added stay in the cache.
                    if (operationContext.CancellationToken != null && operationContext.CancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(Common.Resources.ExceptionsResource.OperationFailed);
                    }
                    addr_hash = ide.Key as Alachisoft.NCache.Common.Net.Address;
                    list = (Hashtable)ide.Value;


                    // Each value in the target map is a Hashtable whose keys are the keys assigned
                    // to that node.
                    if (addr_hash != null && list != null)
                    {
                        keysForCurrNode = new object[list.Count];
                        entriesForCurrNode = new CacheEntry[list.Count];

                        int jj = 0;
                        foreach (object item in list.Keys)
                        {
                            if (operationContext.CancellationToken != null && operationContext.CancellationToken.IsCancellationRequested)
                            {
                                throw new OperationCanceledException(Common.Resources.ExceptionsResource.OperationFailed);
                            }
                            // Positions in totalKeys, the original input, give the matching entry,
                            // so keys and entries stay paired even though the node's key order can
                            // differ.
                            int index = totalKeys.IndexOf(item);
                            if (index != -1)
                            {
                                keysForCurrNode[jj] = keys[index];
                                entriesForCurrNode[jj] = cacheEntries[index];
                                if (!cloneList.ContainsKey((string)keys[index]))
                                {
                                    cloneList.Add((string)keys[index], cacheEntries[index]);
                                }
                                jj++;
                            }
                        }

                        // These lists are reused for each node and must be cleared, or keys from
                        // the previous node would be added again.
                        newKeys.Clear();
                        newCacheEntries.Clear();

                        // Applies the same dependency filter as OptimizedAdd to this node's share:
                        // entries whose dependency keys are not all found fail with the 17512
                        // error.
                        for (int i = 0; i < entriesForCurrNode.Length; i++)
                        {
                            if (operationContext.CancellationToken != null && operationContext.CancellationToken.IsCancellationRequested)
                            {
                                throw new OperationCanceledException(Common.Resources.ExceptionsResource.OperationFailed);
                            }
                            object[] depkeys = entriesForCurrNode[i].KeysIAmDependingOn;
                            if (depkeys != null)
                            {
                                Hashtable contains = Contains(depkeys, operationContext);
                                if (contains.ContainsKey("items-found") && contains["items-found"] != null && depkeys.Length == ((ArrayList)contains["items-found"]).Count)
                                {
                                    newKeys.Add(keysForCurrNode[i]);
                                    newCacheEntries.Add(entriesForCurrNode[i]);

                                    if (!cloneList.ContainsKey(keysForCurrNode[i]))
                                        cloneList.Add(keysForCurrNode[i], entriesForCurrNode[i]);
                                }
                                else
                                {
                                    result[keysForCurrNode[i]] = new OperationFailedException(17512, ErrorMessages.GetErrorMessage(17512));
                                }
                            }
                            else
                            {
                                newKeys.Add(keysForCurrNode[i]);
                                newCacheEntries.Add(entriesForCurrNode[i]);

                                if (!cloneList.ContainsKey(keysForCurrNode[i]))
                                    cloneList.Add(keysForCurrNode[i], entriesForCurrNode[i]);
                            }
                        }
                        string[] keysNow = new string[newKeys.Count];
                        newKeys.CopyTo(keysNow);

                        cloneEntries = new CacheEntry[newCacheEntries.Count];
                        newCacheEntries.CopyTo(cloneEntries);

                        try
                        {
                            // Keys owned by this node are added locally and then replicated; other
                            // nodes are reached through Clustered_Add.
                            if (addr_hash.Equals(this.Cluster.LocalAddress))
                            {
                                addResults = Local_Add(keysNow, cloneEntries, this.Cluster.LocalAddress, taskId, notify, operationContext);
                                Replicate();
                            }
                            else
                            {
                                addResults = Clustered_Add(addr_hash, keysNow, cloneEntries, taskId, operationContext);
                            }
                        }
                        catch (SuspectedException)
                        {
                            // The target node is suspected of leaving: the method notes a topology
                            // change, waits _serverFailureWaitTime, and queues all this node's
                            // keys for the next pass, when GetTargetNodes can pick a new owner.
                            transfer_success = true;

                            System.Threading.Thread.Sleep(_serverFailureWaitTime);

                            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedServerCache.SafeAdd", addr_hash + " left while addition");

                            for (int i = 0; i < keysNow.Length; i++)
                            {
                                addResults2[keysNow[i]] = null;
                            }
                            continue;
                        }
                        catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException e)
                        {
                            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedServerCache.SafeAdd", addr_hash + " operation timed out");

                            // A timeout right after a suspected node is treated as part of the
                            // same topology change: the flag is cleared and the keys are retried
                            // once. Any other timeout ends the whole call as a
                            // GeneralFailureException. The flag lives outside the pass loop, so a
                            // suspicion in one pass covers a timeout in a later pass.
                            if (transfer_success)
                            {
                                transfer_success = false;

                                for (int i = 0; i < keysNow.Length; i++)
                                {
                                    addResults2[keysNow[i]] = null;
                                }
                                continue;
                            }

                            throw new GeneralFailureException(e.Message, e);
                        }
                        catch (BucketTransferredException)
                        {
                            // When a bucket has moved, this node's keys are retried on the next
                            // pass.
                            for (int i = 0; i < keysNow.Length; i++)
                            {
                                addResults2[keysNow[i]] = null;
                            }
                            continue;
                        }

                        if (addResults != null && addResults.Count > 0)
                        {
                            IDictionaryEnumerator ide2 = addResults.GetEnumerator();
                            while (ide2.MoveNext())
                            {
                                if (operationContext.CancellationToken != null && operationContext.CancellationToken.IsCancellationRequested)
                                {
                                    throw new OperationCanceledException(Common.Resources.ExceptionsResource.OperationFailed);
                                }
                                // Unlike OptimizedAdd, a key under state transfer is retried on
                                // the next pass of this same loop.
                                if (ide2.Value is StateTransferException)
                                {
                                    addResults2[ide2.Key] = null;
                                }
                                else if (ide2.Value is Exception)
                                {
                                    result[ide2.Key] = ide2.Value;
                                }
                                else if (ide2.Value is CacheAddResult)
                                {
                                    CacheAddResult res = (CacheAddResult)ide2.Value;
                                    switch (res)
                                    {
                                        case CacheAddResult.Failure:
                                            result[ide2.Key] = new OperationFailedException("Generic operation failure; not enough information is available.");
                                            break;

                                        case CacheAddResult.NeedsEviction:
                                            result[ide2.Key] = new OperationFailedException(17513, ErrorMessages.GetErrorMessage(17513));
                                            break;

                                        case CacheAddResult.KeyExists:
                                            result[ide2.Key] = new OperationFailedException(80002, ErrorMessages.GetErrorMessage(80002));
                                            break;

                                        case CacheAddResult.Success:
                                            // A success is recorded in keysList, and the original
                                            // entry is kept in clones for the dependency step
                                            // after the loop.
                                            keysList[ide2.Key] = null;
                                            int index = totalKeys.IndexOf(ide2.Key);
                                            if (index != -1)
                                            {
                                                clones[ide2.Key] = cacheEntries[index];
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }

                // The next pass works only on the retry keys, and the loop stops once a pass
                // produces none.
                localKeysList = new ClusteredArrayList(addResults2.Keys);
                addResults2.Clear();

            } while (localKeysList.Count > 0);



            // Dependency registration covers every key added on any pass, and the reverse map is
            // built the same way as in OptimizedAdd.
            if (keysList.Count > 0)
            {
                IEnumerator keyEnum = keysList.Keys.GetEnumerator();
                object key;

                while (keyEnum.MoveNext())
                {
                    if (operationContext.CancellationToken != null && operationContext.CancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(Common.Resources.ExceptionsResource.OperationFailed);
                    }
                    key = keyEnum.Current;

                    KeyDependencyInfo[] keyDependingOnWithDependencyInfo = ((CacheEntry)clones[key]).KeysIAmDependingOnWithDependencyInfo;
                    if (keyDependingOnWithDependencyInfo != null)
                    {
                        foreach (KeyDependencyInfo kdi in keyDependingOnWithDependencyInfo)
                        {
                            if (!dependencyHashTable.Contains(kdi.Key))
                            {
                                dependencyHashTable.Add(kdi.Key, new ArrayList());
                            }
                            ((ArrayList)dependencyHashTable[kdi.Key]).Add(new KeyDependencyInfo(key.ToString(), kdi.KeyDependencyType));
                        }
                    }
                }

                // The bulk-transfer flag is set only for the AddDepKeyList call and only if the
                // caller had not set it, and it is removed afterwards so the caller's context
                // comes back unchanged.
                object isBulkDataTransfer = operationContext.GetValueByField(OperationContextFieldName.IsBulkDataTransfer);
                if (isBulkDataTransfer == null)
                    operationContext.Add(OperationContextFieldName.IsBulkDataTransfer, true);

                Hashtable allKeysAdded = AddDepKeyList(dependencyHashTable, operationContext);

                if (isBulkDataTransfer == null)
                    operationContext.RemoveValueByField(OperationContextFieldName.IsBulkDataTransfer);

                IDictionaryEnumerator en = allKeysAdded.GetEnumerator();
                Hashtable addRes1 = null;
                while (en.MoveNext())
                {
                    if (operationContext.CancellationToken != null && operationContext.CancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(Common.Resources.ExceptionsResource.OperationFailed);
                    }
                    // When AddDepKeyList reports false for a depended-on key, all its dependents
                    // added here are removed with DependencyChanged.
                    if (!(bool)en.Value)
                    {
                        try
                        {
                            KeyDependencyInfo[] dependencyInfos = ((ArrayList)dependencyHashTable[en.Key]).ToArray(typeof(KeyDependencyInfo)) as KeyDependencyInfo[];
                            object[] dependentKeys = new object[dependencyInfos.Length];
                            for (int i = 0; i < dependencyInfos.Length; ++i)
                            {
                                dependentKeys[i] = dependencyInfos[i].Key;
                            }
                            addRes1 = Remove(dependentKeys, ItemRemoveReason.DependencyChanged, false, operationContext);
                        }
                        finally
                        {
                            // The entries that Remove hands back are returned to the transactional
                            // pool, even when Remove throws.
                            if (addRes1 != null && addRes1.Values != null)
                            {
                                CacheEntry cacheEntry;
                                foreach (object val in addRes1.Values)
                                {
                                    cacheEntry = val as CacheEntry;
                                    if (cacheEntry != null)
                                        MiscUtil.ReturnEntryToPool(cacheEntry, Context.TransactionalPoolManager);
                                }
                            }
                        }
                    }
                }
            }
            return result;

        }

        #endregion

        #region	/                 --- InternalCache (Overloaded methods)  ---           /
        
        /// <summary>
        /// Public bulk add on this node. It blocks until the node's status is Running and fails
        /// with InvalidOperationException when there is no internal cache.
        /// </summary>
        public override Hashtable Add(object[] keys, CacheEntry[] cacheEntries, bool notify, OperationContext operationContext)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.AddBlk", "");
            _statusLatch.WaitForAny(NodeStatus.Running);

            if (_internalCache == null) throw new InvalidOperationException();

            string taskId = null;

            // Only the first entry's write-behind flag is checked, and it decides for the whole
            // batch. The task id has the form local address, a colon, then the next sequence
            // number, so ids from different nodes do not collide.
            if (cacheEntries[0].Flag != null && cacheEntries[0].Flag.IsBitSet(BitSetConstants.WriteBehind))
                taskId = Cluster.LocalAddress.ToString() + ":" + NextSequence();

            // The bulk path always goes through ClusteredAdd, which places keys by ownership,
            // rather than OptimizedAdd.
            return ClusteredAdd(keys, cacheEntries, taskId, notify, operationContext);
        }
        #endregion

    }
}
