/*
 * Handles the write side of a clustered cache node that partitions data and keeps replicas: single
 * and bulk inserts, local bulk adds with write-behind bookkeeping, and the handlers that answer
 * other nodes' group lookups. A single insert picks the owning node for its key and group. It
 * either runs locally and then calls Replicate, or forwards to that node, retrying on state
 * transfer, timeouts, suspected nodes and moved buckets. It then updates key-dependency lists,
 * removing the item again if they cannot be kept consistent. Bulk inserts run locally first, send
 * only the keys that hit a state transfer to the cluster, then rebuild dependency lists. Group
 * lookups try the local store before the cluster, and the handle* methods unpack positional object
 * arrays sent by peers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Caching.Topologies.Clustered.Operations;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Configuration;
using Runtime = Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Caching.Queries.Filters;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NGroups;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Net;
using System.Linq;
using Alachisoft.NGroups.Util;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.Events;
namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
	/// <summary>
	/// This inner implementation of the server cache uses partitioning
	/// of data but keepts MirrorCount
	/// copies of the whole data equally distributed on each member.
	/// </summary>
	internal partial class PartitionOfReplicasServerCache : PartitionOfReplicasCacheBase, ICacheEventsListener, Alachisoft.NCache.Cache.Caching.Topologies.Clustered.IReplicationHandler
    {
        #region IClusteredCache implementation

        /// <summary>
        /// Adds the supplied key value pairs to the local cache.
        /// </summary>
        /// <param name="keys">keys of the objects to be added.</param>
        /// <param name="cacheEntries">The Cache items to be added.</param>
        /// <returns>Add results by key.</returns>
        private Hashtable Local_Add(object[] keys, CacheEntry[] cacheEntries, Address src, string taskId, bool notify, OperationContext operationContext)
        {
            // Starts empty, so the caller gets an empty table rather than null when there is no
            // local store.
            Hashtable result = new Hashtable();
            CacheEntry[] cacheEntryClones = null;
            // In case of operation failure, we need the actual entry for rollback
            // We know that only a clone is stored in local cache
            if (taskId != null)
            {
                // Clones are made before the add, one per entry and in the same order, so index i
                // in cacheEntryClones matches keys[i] in the loop below.
                cacheEntryClones = new CacheEntry[cacheEntries.Length];
                for (int i = 0; i < cacheEntries.Length; i++)
                {
                    // Each clone comes from the transactional pool. Every one must either be
                    // handed to a write-behind task or returned to that pool.
                    cacheEntryClones[i] = cacheEntries[i].DeepClone(Context.TransactionalPoolManager, false);
                }
            }

            if (_internalCache != null)
            {
                // The result maps each key to its outcome. A CacheAddResult value is the usual
                // case, but the check below also allows other value types.
                result = _internalCache.Add(keys, cacheEntries, notify, taskId, operationContext);

                // When there is no write-behind task, or the add reported nothing, the else-if
                // branch below returns every clone to the pool at once.
                if (taskId != null && result.Count > 0)
                {
                    Hashtable tmpResult = new Hashtable();
                    // Example: with three keys where only keys[1] reports Success, only clone 1
                    // goes into tmpResult. Clones 0 and 2 are returned to the pool here.
                    for (int i = 0; i < keys.Length; i++)
                    {
                        // The type test comes before the cast, so a non-CacheAddResult value such
                        // as an exception counts as failure instead of throwing.
                        if (result[keys[i]] is CacheAddResult && (CacheAddResult)result[keys[i]] == CacheAddResult.Success)
                        {
                            tmpResult.Add(keys[i], cacheEntryClones[i]);
                        }
                        else
                        {
                            MiscUtil.ReturnEntryToPool(cacheEntryClones[i], Context.TransactionalPoolManager);
                        }
                    }
                    if (tmpResult.Count > 0)
                    {
                        // On the coordinator of the current subcluster the task is recorded as
                        // already Ended. On other members it is recorded as NotStarted.
                        WriteBehindAsyncProcessor.TaskState taskState = WriteBehindAsyncProcessor.TaskState.Ended;
                        if (!this.CurrentSubCluster.IsCoordinator) taskState = WriteBehindAsyncProcessor.TaskState.NotStarted;
                        // The successful clones now belong to the write-behind task, so they are
                        // not returned to the pool here.
                        AddWriteBehindTask(src, tmpResult, null, taskId, OpCode.Add, taskState);
                    }
                    else
                    {
                        // Every clone was already returned to the pool in the loop above.
                    }
                }
                else if (cacheEntryClones != null)
                {
                    MiscUtil.ReturnEntriesToPool(cacheEntryClones, Context.TransactionalPoolManager);
                }
            }
            return result;
        }

        /// <summary>
        /// Waits until the node is Running before reading. It tries the local store first and asks
        /// the cluster only when nothing is found locally.
        /// </summary>
        public override GroupInfo GetGroupInfo(object key, OperationContext operationContext)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);
            GroupInfo info = Local_GetGroupInfo(key, operationContext);

            if (info == null)
            {
                ClusteredOperationResult result = Clustered_GetGroupInfo(key, operationContext);
                // A null cluster result, or a result that is not a GroupInfo, leaves info as null.
                if (result != null)
                    info = result.Result as GroupInfo;
            }

            return info;
        }

        /// <summary>
        /// Falls back to the cluster only when the local call returns null; an empty local table is
        /// returned as it is.
        /// </summary>
        public override Hashtable GetGroupInfoBulk(object[] keys, OperationContext operationContext)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);
            Hashtable infoMap = Local_GetGroupInfoBulk(keys, operationContext);
            if (infoMap == null)
            {
                // The cluster result is cast straight to Hashtable, so any other non-null type
                // makes this line throw.
                infoMap = (Hashtable)Clustered_GetGroupInfoBulk(keys, operationContext);
            }

            return infoMap;
        }

        private GroupInfo Local_GetGroupInfo(object key, OperationContext operationContext)
        {
            // When there is no local store, null is returned, and the public callers then go to
            // the cluster.
            if (_internalCache != null)
            {
                return _internalCache.GetGroupInfo(key, operationContext);
            }
            return null;
        }

        private Hashtable Local_GetGroupInfoBulk(object[] keys, OperationContext operationContext)
        {
            if (_internalCache != null)
            {
                return _internalCache.GetGroupInfoBulk(keys, operationContext);
            }
            return null;
        }

        /// <summary>
        /// Process clustered GetGroupInfo request
        /// </summary>
        private object handleGetGroupInfo(object info)
        {
            // The payload is an object array. Slot 0 holds either a single key or an object[] of
            // keys, and slot 1 may hold an OperationContext.
            object result = null;
            object[] objArray = info as object[];
            OperationContext operationContext = null;

            if (objArray.Length > 1)
            {
                operationContext = objArray[1] as OperationContext;
                // Turns off object pooling in the peer's context for the entries read for this
                // remote request.
                operationContext.UseObjectPool = false;
            }

            // Answers only when the status has the Running bit and the other tested bit set.
            // Otherwise the peer gets null.
            if (_statusLatch.Status.IsAnyBitSet(NodeStatus.Running) && _statusLatch.Status.IsAnyBitSet(8))
            {
                // A key array in slot 0 selects the bulk lookup, which returns a Hashtable. Any
                // other value is treated as a single key.
                if (objArray[0] is object[])
                {
                    result = Local_GetGroupInfoBulk((object[])objArray[0], operationContext);
                }
                else
                {
                    result = Local_GetGroupInfo(objArray[0], operationContext);
                }
            }

            return result;
        }

        private object handleGetKeys(object info)
        {
            try
            {
                // Payload layout: [group, subGroup, optional OperationContext]. A non-string group
                // or subGroup becomes null through the as casts.
                object[] objArray = (object[])info;
                string group = objArray[0] as string;
                string subGroup = objArray[1] as string;
                OperationContext operationContext = null;

                if (objArray.Length > 2)
                {
                    operationContext = objArray[2] as OperationContext;
                }
                return Local_GetGroupKeys(group, subGroup, operationContext);
            }
            catch (Exception)
            {
                // When clustered exceptions are enabled the failure goes back to the calling node.
                // Otherwise it is swallowed and null is returned.
                if (_clusteredExceptions)
                    throw;
            }
            return null;
        }

        /// <summary>
        /// Process clustered GetGroup request.
        /// </summary>
        private object handleGetData(object info)
        {
            try
            {
                // Payload layout: [group, subGroup, OperationContext]. The context slot is
                // required, because UseObjectPool is set on it straight away.
                object[] objArray = (object[])info;
                string group = objArray[0] as string;
                string subGroup = objArray[1] as string;
                OperationContext operationContext = objArray[2] as OperationContext;
                operationContext.UseObjectPool = false;

                return Local_GetGroupData(group, subGroup, operationContext);
            }
            catch (Exception)
            {
                if (_clusteredExceptions)
                    throw;
            }

            return null;
        }

        /// <summary>
        /// Process clustered Get request.
        /// </summary>
        private object handleGetGroup(object info)
        {
            try
            {
                object payload;
                // Payload layout: [key or key array, group, subGroup, version, lastModified, lock
                // access type, query id, lock expiration, OperationContext].
                object[] objInfo = (object[])info;

                string group = (string)objInfo[1];
                string subGroup = (string)objInfo[2];
                object v = objInfo[3];
                // The incoming time is marked as UTC, since its kind may not survive the transfer.
                // The value itself is not converted.
                DateTime lastModified = DateTime.SpecifyKind(((DateTime)objInfo[4]), DateTimeKind.Utc);
                LockAccessType accessType = (LockAccessType)objInfo[5];
                ulong queryID = (ulong)objInfo[6];
                LockExpiration lockExpiration = (LockExpiration)objInfo[7];

                OperationContext operationContext = null;
                if (objInfo.Length > 4)
                {
                    operationContext = objInfo[8] as OperationContext;
                }
                else
                {
                    operationContext = objInfo[3] as OperationContext;
                }
                operationContext.UseObjectPool = false;

                if (objInfo[0] is object[])
                {
                    object[] keys = (object[])objInfo[0];
                    // For a key array the local bulk result goes back unchanged. Only the
                    // single-key path below builds an OperationResponse.
                    payload = Local_GetGroup(keys, group, subGroup, operationContext);
                }
                else
                {
                    object key = objInfo[0];
                    OperationResponse response = new OperationResponse();

                    object[] result = new object[4];
                    // Version, lastModified and queryID are passed by ref, so the local read can
                    // overwrite them. The updated values are sent back in the result array.
                    CacheEntry entry = Local_GetGroup(key, group, subGroup, ref queryID, ref v, ref lastModified, lockExpiration, accessType, operationContext);

                    if (entry != null)
                    {
                        // The value bytes travel as the user payload, apart from the entry.
                        // result[0] holds a copy of the entry without its value.
                        UserBinaryObject ubObject = (UserBinaryObject)entry.Value;
                        response.UserPayload = ubObject.Data;
                        result[0] = entry.CloneWithoutValue();

                        // Entries whose expiration hint is variant have their indices updated on
                        // this read.
                        if (entry.ExpirationHint != null && entry.ExpirationHint.IsVariant)
                            UpdateIndices(key, true, operationContext);
                    }

                    // The response array is always four slots: [entry without value or null,
                    // version, lastModified in UTC, queryID]. This holds even when no entry was
                    // found.
                    result[1] = v;
                    result[2] = DateTime.SpecifyKind(lastModified, DateTimeKind.Utc);
                    result[3] = queryID;
                    response.SerializablePayload = result;
                    payload = response;
                }
                return payload;
            }
            catch (Exception)
            {
                if (_clusteredExceptions)
                    throw;
            }

            return null;
        }
        #endregion

        #region Insert

        /// <summary>
        /// Inserts the entry on the node that owns the key and updates the key dependencies.
        /// </summary>
        public override CacheInsResultWithEntry Insert(object key, CacheEntry cacheEntry, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry oldEntry = null;
            CacheEntry clone = null;
            try
            {
                // Only records the call when server activity monitoring is on.
                if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.Insert", string.Empty);

                // Unlike the group lookups, inserts are also accepted while this node is still
                // joining.
                _statusLatch.WaitForAny(NodeStatus.Running | NodeStatus.Joining);

                // this may happen when cache is not reinitialized but local cache is not usable.
                if (_internalCache == null)
                    throw new InvalidOperationException();

                bool shouldRetry = true;
                Exception opex = null;
                string taskId = null;

                // A write-behind flag gives the insert a task id that is unique on this node: the
                // local address, a colon, then the next sequence number.
                if (cacheEntry.Flag != null && cacheEntry.Flag.IsBitSet(BitSetConstants.WriteBehind))
                    taskId = LocalAddress.ToString() + ":" + NextSequence();

                object[] dependingKeys = cacheEntry.KeysIAmDependingOn;
                if (dependingKeys != null)
                {
                    // Every key the entry depends on must already exist. Contains returns the
                    // found keys under "items-found", and a count mismatch fails with 17512 before
                    // anything is written.
                    Hashtable tbl = Contains(dependingKeys, operationContext);
                    if (!tbl.ContainsKey("items-found") || tbl["items-found"] == null || ((ArrayList)tbl["items-found"]).Count != dependingKeys.Length)
                        throw new OperationFailedException(17512, ErrorMessages.GetErrorMessage(17512));
                }
                // Sets the retry budget for suspected nodes and moved buckets to the node count,
                // capped at 3. For example, 5 nodes give 3 retries and 2 nodes give 2.
                int retryCount = _stats.Nodes.Count > 3 ? 3 : _stats.Nodes.Count;
                CacheInsResultWithEntry result = null;
                string group = cacheEntry.GroupInfo == null ? null : cacheEntry.GroupInfo.Group;
                Address node = null;
                do
                {
                    try
                    {
                        // The target is chosen from the key and its data group, so items of one
                        // group can be routed by group affinity.
                        node = GetTargetNode(key as string, group);
                        if (node == null) throw new Exception("No target node available to accommodate the data.");

                        if (node.Equals(this.Cluster.LocalAddress))
                        {

                            // A local insert is followed by Replicate so the replicas receive the
                            // change. A forwarded insert leaves that to the target node.
                            result = Local_Insert(key, cacheEntry, LocalAddress, taskId, notify, lockId, version, accessType, operationContext);
                            Replicate();
                        }
                        else
                        {
                            result = Clustered_Insert(node, key, cacheEntry, version, taskId, clone == null, lockId, accessType, operationContext);
                        }

                        // Guarantees a non-null result object for the checks after the loop, even
                        // if the local or remote call returned nothing.
                        if (result == null)
                            result = CacheInsResultWithEntry.CreateCacheInsResultWithEntry(_context.TransactionalPoolManager);

                        // Null result entry means operation failed because client does not have latest
                        // consistent topology and target node will declare itself not compatible for this
                        // client's data group request. Solution: Provide old entry with new result for
                        // correct dependency management
                        if (result.Entry == null)
                            result.Entry = clone;
                        // Success leaves the loop. Retried failures use continue, and the other
                        // failures fall through to the break after the catches.
                        break;
                    }
                    #region [StateTransferException]
                    catch (StateTransferException)
                    {
                        // Blocks until the distribution manager reports the key's bucket is
                        // available, then retries. This path does not use up retryCount.
                        DistributionMgr.Wait(key, group);
                        continue;
                    }
                    #endregion

                    #region [TimeoutException]
                    catch (Runtime.Exceptions.TimeoutException e)
                    {
                        if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.Safe_Clustered_Insert()", e.ToString());

                        // A timeout is retried once. A second timeout in a row is kept in opex and
                        // ends the loop, so the caller gets it after the rollback step.
                        if (shouldRetry)
                        {
                            shouldRetry = false;
                            continue;
                        }

                        opex = e;
                    }
                    #endregion

                    #region [SuspectedException]
                    catch (Runtime.Exceptions.SuspectedException e)
                    {
                        // A suspected node re-arms the single timeout retry and waits
                        // _serverFailureWaitTime before trying again. When the budget reaches zero
                        // the exception is rethrown.
                        shouldRetry = true;
                        if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.Safe_Clustered_Insert()", e.ToString());
                        Thread.Sleep(_serverFailureWaitTime);
                        retryCount -= 1;

                        if (retryCount == 0)
                            throw;

                        continue;
                    }
                    #endregion

                    #region [BucketTransferredException]
                    catch (Runtime.Exceptions.BucketTransferredException)
                    {
                        // A bucket that moved during the call is retried after one second, using
                        // the same budget as suspected nodes.
                        retryCount -= 1;
                        Thread.Sleep(1000);

                        if (retryCount == 0)
                            throw;

                        continue;
                    }
                    #endregion

                    #region [Exception]
                    catch (Exception ex)
                    {
                        if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.Insert", ex.ToString());
                        // Any other failure is not retried. It is kept so the rollback step can
                        // run before it is rethrown.
                        opex = ex;
                    }
                    #endregion

                    break;
                } while (retryCount > 0);

                // Rolls back on a stored exception, or when the target answered NeedsStateTransfer
                // or NeedsEviction.
                if ((opex != null) || (result.Result == CacheInsResult.NeedsStateTransfer) || (result.Result == CacheInsResult.NeedsEviction))
                {
                    if (result != null)
                        Context.NCacheLog.Warn("PoRServerCache.Insert()", "rolling back, since result was " + result.Result.ToString());

                    // The key is removed only when the insert went to a remote node. The removed
                    // entry is kept in oldEntry so the finally block returns it to the pool.
                    if (node != null && !node.Equals(this.Cluster.LocalAddress))
                        oldEntry = Remove(key, ItemRemoveReason.Removed, false, null, 0, LockAccessType.DISREGARD_LOCK, operationContext);

                    // For NeedsStateTransfer or NeedsEviction nothing is thrown, and the result
                    // goes back to the caller after this block.
                    if (opex != null)
                        throw opex;
                }

                // Dependency lists are maintained only after a successful add or overwrite.
                if ((result.Result == CacheInsResult.Success || result.Result == CacheInsResult.SuccessOverwrite))
                {
                    Hashtable dependents = null;
                    Hashtable keysTbl = null;
                    Hashtable updatedDependencies = new Hashtable();
                    try
                    {
                        // Marks the context as FromClient only if the caller had not set it. The
                        // mark is removed afterwards, so the caller's context looks the same when
                        // this returns.
                        object fromClient = operationContext.GetValueByField(OperationContextFieldName.FromClient);
                        if (fromClient == null)
                        {
                            operationContext.Add(OperationContextFieldName.FromClient, true);
                        }
                        // Get new dependencies and updated dependencies and remove/add accordingly.
                        if (result.Entry != null && result.Entry.KeysIAmDependingOn != null)
                        {
                            // When the replaced entry had dependencies, the old and new key lists
                            // are compared. Keys no longer depended on are unregistered, and newly
                            // added ones are registered.
                            Hashtable keysListMap = GetFinalKeysListWithDependencyInfo(result.Entry, cacheEntry);
                            keysTbl = GetKeysTable(key, (KeyDependencyInfo[])keysListMap["oldKeys"]);
                            if (keysTbl != null) RemoveDepKeyList(keysTbl, operationContext);

                            dependents = GetKeyDependencyInfoTable(key, (KeyDependencyInfo[])keysListMap["newKeys"]);
                            if (dependents != null) updatedDependencies = AddDepKeyList(dependents, operationContext);
                        }
                        // Get new dependencies and add key list to map for dependency array.
                        else if (cacheEntry.KeysIAmDependingOn != null)
                        {
                            // With no previous dependencies, every key the new entry depends on is
                            // registered.
                            dependents = GetKeyDependencyInfoTable(key, cacheEntry.KeysIAmDependingOnWithDependencyInfo);
                            if (dependents != null) updatedDependencies = AddDepKeyList(dependents, operationContext);
                        }

                        if (fromClient == null)
                        {
                            operationContext.RemoveValueByField(OperationContextFieldName.FromClient);
                        }
                    }
                    catch (Exception e)
                    {
                        // if exception occured while adding/removing dependent key lists 
                        // rollback changes.
                        oldEntry = Remove(key, null, ItemRemoveReason.Removed, false, null, 0, LockAccessType.DISREGARD_LOCK, operationContext);
                        // Any failure while changing dependency lists removes the just-inserted
                        // item before the error is rethrown.
                        throw e;
                    }

                    if (updatedDependencies != null)
                    {
                        IDictionaryEnumerator ide = updatedDependencies.GetEnumerator();
                        while (ide.MoveNext())
                        {
                            // AddDepKeyList reports false for a depended-on key it could not
                            // update. One false value is enough to undo the whole insert and fail
                            // with 17512.
                            if (ide.Value is bool && !(bool)ide.Value)
                            {
                                // Some key in the list did not exist, or got removed/changed
                                // as a parallel operation roll back changes.
                                oldEntry = Remove(key, null, ItemRemoveReason.Removed, false, null, 0, LockAccessType.DISREGARD_LOCK, operationContext);
                                throw new OperationFailedException(17512, ErrorMessages.GetErrorMessage(17512), false);
                            }
                        }
                    }
                }
                return result;
            }
            finally
            {
                // Entries removed while rolling back are returned to the transactional pool
                // whether the method returns or throws.
                if (oldEntry != null)
                {
                    MiscUtil.ReturnEntryToPool(oldEntry, Context.TransactionalPoolManager);
                }
            }
        }

        protected bool IsCompatibleDataGroupNode(Address targetNode, CacheEntry entry)
        {
            // Starts from false. The final value depends only on the cluster affinity list and the
            // target node's strict setting.
            bool compatible = false;
            bool uniformity = false;
            bool strictAffinity = false;

            if (entry != null)
            {
                GroupInfo groupInfo = entry.GroupInfo;
                if (groupInfo != null)
                {
                    string group = groupInfo.Group;

                    // uniformity means the group is listed in the cluster-wide data affinity.
                    if (_stats.ClusterDataAffinity != null && _stats.ClusterDataAffinity.Contains(group))
                        uniformity = true;

                    NodeInfo node = _stats.GetNode(targetNode);
                    if (node != null)
                    {
                        if (node.DataAffinity != null && node.DataAffinity.Groups.Contains(group))
                            compatible = true;

                        // A node with strict affinity rejects groups that are not in the cluster
                        // affinity list.
                        strictAffinity = node.DataAffinity.Strict;
                    }
                }
            }

            // If the group is in the cluster list, the target is compatible only when its own
            // affinity groups include the group. Otherwise it is compatible unless the target is
            // strict. An entry with no group, or a node with no stats, gives true.
            compatible = uniformity ? compatible : strictAffinity == false;
            return compatible;
        }

        /// <summary>
        /// Checks the compatibility between two instances of DataGroups given an item is being
        /// added against an existing item. Returns true if they are compatible, else false.
        /// </summary>
        /// <param name="g1">The DataGroup of one item</param>
        /// <param name="g2">The DataGroup of second item</param>
        /// <returns>Returns true if they are compatible, else false.</returns>
        public bool CheckDataGroupsCompatibility(GroupInfo g1, GroupInfo g2)
        {
            bool compatible = false;
            // Two items with no data group are compatible. If only one has a group, Equals is
            // called on the non-null side against null.
            if (g1 == null && g2 == null)
                return true;

            if (g1 != null)
                compatible = g1.Equals(g2);
            else
                compatible = g2.Equals(g1);

            return compatible;
        }

        #endregion

        #region IBulkRequestHandler Members
        /// <summary>
        /// Inserts only on this node first. Keys that need a state transfer are then sent through
        /// ClusteredInsert. The returned table holds failures and the cluster results, while keys
        /// inserted locally with success do not appear in it.
        /// </summary>
        private Hashtable OptimizedInsert(object[] keys, CacheEntry[] cacheEntries, string taskId, bool notify, OperationContext operationContext)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.InsertBlk", string.Empty);

            Hashtable result = new Hashtable();
            Hashtable insertedKeys = new Hashtable();
            Hashtable overwrittenDependentKeys = new Hashtable();
            ArrayList retVals = new ArrayList();

            // okeys and oentries keep the caller's original order, so a key can be mapped back to
            // its entry later. IndexOf finds the first match, so a repeated key maps to its first
            // entry.
            ArrayList okeys = new ArrayList(keys);
            ArrayList oentries = new ArrayList(cacheEntries);

            Hashtable tmpOentries = new Hashtable();
            Hashtable depTbl = new Hashtable();
            Hashtable dependsTbl = new Hashtable();
            Hashtable fi = new Hashtable();
            CacheEntry[] primeEntries = null;

            ArrayList insertKeys = new ArrayList();
            ArrayList insertItems = new ArrayList();

            CacheEntry oldEntry = null;
            CacheEntry cacheEntry = null;

            // Items whose depended-on keys are not all present get a 17512 failure in the result
            // and are left out of the local insert.
            for (int i = 0; i < oentries.Count; i++)
            {
                object[] dependingKeys = ((CacheEntry)oentries[i]).KeysIAmDependingOn;
                if (dependingKeys != null)
                {
                    Hashtable tbl = Contains(dependingKeys, operationContext);
                    if (tbl.ContainsKey("items-found") && tbl["items-found"] != null && dependingKeys.Length == ((ArrayList)tbl["items-found"]).Count)
                    {
                        insertKeys.Add(keys[i]);
                        insertItems.Add(cacheEntries[i]);
                    }
                    else
                    {
                        result[keys[i]] = new OperationFailedException(17512, ErrorMessages.GetErrorMessage(17512));
                    }
                }
                else
                {
                    insertKeys.Add(keys[i]);
                    insertItems.Add(cacheEntries[i]);
                }
            }
            // The keys are copied into a string array, so every key that passes the dependency
            // check must be a string.
            string[] actualKeys = new string[insertKeys.Count];
            insertKeys.CopyTo(actualKeys);
            primeEntries = new CacheEntry[insertItems.Count];
            insertItems.CopyTo(primeEntries);
            try
            {
                // Replicate runs only after a local bulk insert that did not throw.
                fi = Local_Insert(actualKeys, primeEntries, LocalAddress, taskId, notify, operationContext);
                Replicate();
            }
            catch (Runtime.Exceptions.BucketTransferredException e)
            {
                // A moved bucket during the bulk insert turns into a per-key
                // OperationFailedException for every key that was attempted.
                fi = new Hashtable();
                for (int i = 0; i < actualKeys.Length; i++)
                {
                    fi[actualKeys[i]] = new OperationFailedException(e.Message, e);
                }
            }

            if (fi != null && fi.Count > 0)
            {
                IDictionaryEnumerator idic = fi.GetEnumerator();
                while (idic.MoveNext())
                {
                    // StateTransferException values are collected for a cluster retry instead of
                    // being reported as failures.
                    if (idic.Value is StateTransferException)
                    {
                        retVals.Add(idic.Key);
                    }
                    else if (idic.Value is Exception)
                    {
                        result[idic.Key] = idic.Value;
                    }
                    else if (idic.Value is CacheInsResultWithEntry)
                    {
                        switch ((idic.Value as CacheInsResultWithEntry).Result)
                        {
                            case CacheInsResult.Failure:
                                // Each non-success result code becomes a per-key
                                // OperationFailedException: Failure gets a generic message,
                                // NeedsEviction gets 17513 and IncompatibleGroup gets a
                                // group-mismatch message.
                                result[idic.Key] = new OperationFailedException("Generic operation failure; not enough information is available.");
                                break;
                            case CacheInsResult.NeedsEviction:
                                result[idic.Key] = new OperationFailedException(17513, ErrorMessages.GetErrorMessage(17513));
                                break;
                            case CacheInsResult.IncompatibleGroup:
                                result[idic.Key] = new OperationFailedException("Data group of the inserted item does not match the existing item's data group");
                                break;
                            case CacheInsResult.Success:
                                {
                                    // Only the key is needed here. The original entry goes into
                                    // tmpOentries so its dependencies can be registered later.
                                    insertedKeys[idic.Key] = null;
                                    int index = okeys.IndexOf(idic.Key);
                                    if (index != -1)
                                    {
                                        tmpOentries[idic.Key] = oentries[index];
                                    }
                                }
                                break;
                            case CacheInsResult.SuccessOverwrite:
                                {
                                    // The whole result is kept, because its Entry holds the
                                    // replaced item whose old dependencies must be unregistered.
                                    overwrittenDependentKeys[idic.Key] = idic.Value;
                                    int index = okeys.IndexOf(idic.Key);
                                    if (index != -1)
                                    {
                                        tmpOentries[idic.Key] = oentries[index];
                                    }
                                }
                                break;
                        }
                    }
                }
            }

            if (retVals.Count > 0)
            {
                #region retry for the keys that need state transfer
                {
                    string[] tmpkeys = new string[retVals.Count];
                    cacheEntries = new CacheEntry[retVals.Count];
                    int index = 0;
                    // Keys are rebuilt from the original arrays. A key missing from okeys leaves
                    // trailing null slots in tmpkeys and cacheEntries.
                    foreach (string tmpkey in retVals)
                    {
                        int kindex = okeys.IndexOf(tmpkey);
                        if (kindex != -1)
                        {
                            tmpkeys[index] = (string)okeys[kindex];
                            cacheEntries[index] = oentries[kindex] as CacheEntry;
                            index++;
                        }
                    }
                    // The cluster results replace any earlier result entries for these keys.
                    fi = ClusteredInsert(tmpkeys, cacheEntries, taskId, notify, operationContext);

                    foreach (DictionaryEntry de in fi)
                    {
                        result[de.Key] = de.Value;
                    }
                }
                #endregion
            }

            if (insertedKeys.Count > 0)
            {
                #region Update the inserted keys dependency
                {
                    IEnumerator ie = insertedKeys.Keys.GetEnumerator();
                    while (ie.MoveNext())
                    {
                        string updatedKey = (string)ie.Current;
                        cacheEntry = ((CacheEntry)tmpOentries[updatedKey]);
                        KeyDependencyInfo[] keysArray = cacheEntry.KeysIAmDependingOnWithDependencyInfo;
                        if (keysArray != null)
                        {
                            // depTbl maps each depended-on key to the list of dependents to
                            // register. For example, if A and B both depend on K, then depTbl[K]
                            // holds A and B with their dependency types.
                            foreach (KeyDependencyInfo info in keysArray)
                            {
                                if (!depTbl.Contains(info.Key))
                                {
                                    depTbl.Add(info.Key, new ArrayList());
                                }
                                ((ArrayList)depTbl[info.Key]).Add(new KeyDependencyInfo(updatedKey.ToString(), info.KeyDependencyType));
                            }
                        }
                    }
                }
                #endregion
            }

            if (overwrittenDependentKeys.Count > 0)
            {
                #region Update the updated key's dependency
                {
                    IDictionaryEnumerator ide = overwrittenDependentKeys.GetEnumerator();
                    while (ide.MoveNext())
                    {
                        object overwrittenKey = ide.Key;
                        CacheInsResultWithEntry insertResult = ide.Value as CacheInsResultWithEntry;
                        cacheEntry = ((CacheEntry)tmpOentries[overwrittenKey]);
                        KeyDependencyInfo[] dependentKeyArray = cacheEntry.KeysIAmDependingOnWithDependencyInfo;

                        if (dependentKeyArray != null)
                        {
                            foreach (KeyDependencyInfo info in dependentKeyArray)
                            {
                                if (!depTbl.Contains(info.Key))
                                {
                                    depTbl.Add(info.Key, new ArrayList());
                                }
                                ((ArrayList)depTbl[info.Key]).Add(new KeyDependencyInfo(overwrittenKey.ToString(), info.KeyDependencyType));
                            }
                        }

                        oldEntry = insertResult.Entry;
                        if (oldEntry != null)
                        {
                            // dependsTbl maps each key the replaced entry depended on to the
                            // overwritten keys. All of these links are unregistered together
                            // below.
                            object[] dependencyKeyList = oldEntry.KeysIAmDependingOn;
                            if (dependencyKeyList != null)
                            {
                                for (int i = 0; i < dependencyKeyList.Length; i++)
                                {
                                    if (!dependsTbl.Contains(dependencyKeyList[i]))
                                    {
                                        dependsTbl.Add(dependencyKeyList[i], new ArrayList());
                                    }
                                    ((ArrayList)dependsTbl[dependencyKeyList[i]]).Add(overwrittenKey);
                                }
                            }
                        }
                    }
                    // Old links are removed before the new ones in depTbl are added, so an
                    // overwritten key that still depends on the same key is registered again.
                    RemoveDepKeyList(dependsTbl, operationContext);
                }
                #endregion
            }

            #region Add key depenendancies
            // This runs even when depTbl is empty. Each value says whether registering dependents
            // on that key worked.
            IDictionaryEnumerator addResult = AddDepKeyList(depTbl, operationContext).GetEnumerator();
            while (addResult.MoveNext())
            {
                if (!(bool)addResult.Value)
                {
                    // If a depended-on key could not be updated, every dependent listed under it
                    // is removed from the cache. Their failures are not added to the returned
                    // table.
                    KeyDependencyInfo[] kes = (KeyDependencyInfo[])((ArrayList)depTbl[addResult.Key]).ToArray(typeof(KeyDependencyInfo));
                    string[] ka = new string[kes.Length];

                    for (int i = 0; i < kes.Length; i++)
                    {
                        ka[i] = kes[i].Key;
                    }

                    Remove(ka, ItemRemoveReason.Removed, false, operationContext);
                }
            }
            #endregion
            return result;
        }
        #endregion
    }
}
