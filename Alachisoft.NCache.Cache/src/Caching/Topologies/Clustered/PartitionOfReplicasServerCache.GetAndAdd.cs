/*
 * Serves the partition-of-replicas cache's reads, its adds and its write-behind queue replication
 * on a server node. Every keyed operation first maps the key, or its group, to a target node with
 * GetTargetNode. The operation then runs against the local store through the Local_* wrappers, or
 * is sent to that node through the Clustered_* calls, and local work is followed by Replicate().
 * The retry loops sleep for _serverFailureWaitTime after a node is suspected, wait on
 * DistributionMgr during state transfer, and allow a timeout to be retried only once, and only
 * after a suspect. handleGet is the receiving side of a remote read: it unpacks an object[]
 * request and answers from the local store.
 */
using System;
using System.Threading;
using System.Collections;
using Alachisoft.NCache.Runtime.Exceptions;

using Alachisoft.NCache.Common.Util;
using Alachisoft.NGroups;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Cache.Caching.Topologies.Clustered;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal partial class PartitionOfReplicasServerCache : PartitionOfReplicasCacheBase, ICacheEventsListener, IReplicationHandler
    {        
        #region	/                 --- overriden ICache ---         /

        /// <summary>
        /// Returns the entry for a key within a group. The target node is recomputed on each pass
        /// of the loop, so a retry after a node leaves or a bucket moves goes to the new owner. A
        /// hit or a miss is counted only when a value is actually returned, so retried attempts are
        /// never counted.
        /// </summary>
        public override CacheEntry GetGroup(object key, string group, string subGroup, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, Common.Locking.LockAccessType accessType, OperationContext operationContext)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);
            if (_internalCache == null) throw new InvalidOperationException();
            CacheEntry value = null;
            bool allowRetry = false;
            Address targetAddress = null;

            while (true)
            {
                targetAddress = GetTargetNode(key as string, group);

                // A null target means the key and group fall into no partition, so the read is
                // logged and treated as a miss without touching the statistics.
                if (targetAddress == null)
                {
                    Context.NCacheLog.Error("POR.Get()", "specified key does not map to any partition.");
                    return null;
                }

                try
                {
                    if (targetAddress.Equals(Cluster.LocalAddress))
                    {
                        // Even when this node owns the key, a bucket that is not functional is not
                        // read locally, so the request goes through the cluster path to the same
                        // target instead.
                        if (DistributionMgr.IsBucketFunctional(LocalAddress, key))
                        {
                            value = Local_GetGroup(key, group, subGroup, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);

                            #region OPTIMIZED_MAINTENANCE_INDEXING
                            // Replicate() runs after the local read. When the entry carries a
                            // variant expiration hint, the key is also passed to UpdateIndices, so
                            // that the read is reflected for that entry.
                            Replicate();
                            if (value != null && value.ExpirationHint != null && value.ExpirationHint.IsVariant)
                            {
                                UpdateIndices(key, true, operationContext);
                            }
                            #endregion
                        }
                        else
                        {
                            value = Clustered_GetGroup(targetAddress, key, group, subGroup, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);
                        }
                    }

                    else
                    {
                        value = Clustered_GetGroup(targetAddress, key, group, subGroup, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);
                    }

                    if (value == null)
                        _stats.BumpMissCount();
                    else
                        _stats.BumpHitCount();

                    return value;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.SuspectedException)
                {
                    // Being suspected sets allowRetry, which lets one later timeout be retried
                    // instead of failing.
                    allowRetry = true;
                    Thread.Sleep(_serverFailureWaitTime);
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.GetGroup", targetAddress + " left while addition");
                }
                catch (NGroups.SuspectedException)
                {
                    allowRetry = true;
                    Thread.Sleep(_serverFailureWaitTime);
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.GetGroup", targetAddress + " left while addition");
                }
                catch (Common.Exceptions.TimeoutException e)
                {
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.GetGroup", targetAddress + " operation timed out");
                    // A timeout is retried only when a suspect was seen earlier, and it clears the
                    // flag. A second timeout, or a timeout with no prior suspect, becomes a
                    // GeneralFailureException.
                    if (allowRetry)
                    {
                        allowRetry = false;
                        continue;
                    }
                    throw new Alachisoft.NCache.Runtime.Exceptions.GeneralFailureException(e.Message, e);
                }
                catch (StateTransferException)
                {
                    // During state transfer the call blocks until DistributionMgr releases the
                    // key's bucket, and then the loop maps the key again.
                    DistributionMgr.Wait(key, group);
                }
            }
        }

       /// <summary>
       /// Reads one key from the local store only, with no locking. It yields null when there is no
       /// internal cache, which callers read as a miss.
       /// </summary>
       internal CacheEntry Local_Get(object key, OperationContext operationContext)
       {
            CacheEntry value = null;
            if (_internalCache != null)
                value = _internalCache.Get(key, operationContext);
            return value;
        }

        /// <summary>
        /// Locking variant of the local read. version, lockId and lockDate are passed by ref, so
        /// the store's lock outcome flows back to the caller, for example to handleGet's response.
        /// </summary>
        private CacheEntry Local_Get(object key, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, Common.Locking.LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry value = null;
            if (_internalCache != null)
                value = _internalCache.Get(key, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);
            return value;
        }

        /// <summary>
        /// Bulk local read. The result maps each key to its entry, and it is null when there is no
        /// internal cache.
        /// </summary>
        private IDictionary Local_Get(object[] keys, OperationContext operationContext)
        {
            if (_internalCache != null)
                return _internalCache.Get(keys, operationContext);
            else
                return null;
        }

        /// <summary>
        /// Reads through the cluster, asking SubCoordinators. excludeSelf is passed on to
        /// Clustered_Get.
        /// </summary>
        private CacheEntry Clustered_GetExt(object key, bool excludeSelf, OperationContext operationContext)
        {
            return Clustered_Get(SubCoordinators, key, excludeSelf, operationContext);
        }

        #endregion

        #region	/                 --- overriden ICacheData ---         /

        /// <summary>
        /// Group key lookup against the local store only, which gives null when there is no
        /// internal cache.
        /// </summary>
        protected override ArrayList Local_GetGroupKeys(string group, string subGroup, OperationContext operationContext)
        {
            if (_internalCache != null)
                return _internalCache.GetGroupKeys(group, subGroup, operationContext);
            return null;
        }

        /// <summary>
        /// Delegates straight to the internal cache without checking it for null first.
        /// </summary>
        public override void RegisterPollingNotification(short callbackId, OperationContext operationContext)
        {
            _internalCache.RegisterPollingNotification(callbackId, operationContext);
        }

        /// <summary>
        /// Tag-based key lookup on the local store. comparisonType is handed to the store
        /// unchanged.
        /// </summary>
        protected override ICollection Local_GetTagKeys(string[] tags, TagComparisonType comparisonType, OperationContext operationContext)
        {
            if (_internalCache != null)
                return _internalCache.GetTagKeys(tags, comparisonType, operationContext);
            return null;
        }

        #endregion

        /// <summary>
        /// The nodes targeted by state transfer are the permanent addresses that DistributionMgr
        /// resolves for the current SubCoordinators.
        /// </summary>
        protected override ArrayList GetDestInStateTransfer()
        {
            return DistributionMgr.GetPermanentAddress(SubCoordinators);
        }

        /// <summary>
        /// A client's view is accepted only when its last view id matches the cluster's current one
        /// exactly, so an older or a newer id is rejected.
        /// </summary>
        protected override bool VerifyClientViewId(long clientLastViewId)
        {
            return clientLastViewId == Cluster.LastViewID;
        }

        /// <summary>
        /// Group data from the local store as a HashVector, or null when there is no internal
        /// cache.
        /// </summary>
        protected override HashVector Local_GetGroupData(string group, string subGroup, OperationContext operationContext)
        {
            if (_internalCache != null)
                return _internalCache.GetGroupData(group, subGroup, operationContext);
            return null;
        }

        #region	/                 --- overriden ICacheEventsListener ---         /

        /// <summary>
        /// Local group-scoped read. The lock state travels back to GetGroup through the ref
        /// parameters.
        /// </summary>
        private CacheEntry Local_GetGroup(object key, string group, string subGroup, ref ulong version, 
            ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, Common.Locking.LockAccessType accessType, OperationContext operationContext)
        {
            if (_internalCache != null)
                return _internalCache.GetGroup(key, group, subGroup, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);
            return null;
        }

        /// <summary>
        /// Bulk group read from the local store, giving null when there is no internal cache.
        /// </summary>
        private Hashtable Local_GetGroup(object[] keys, string group, string subGroup, OperationContext operationContext)
        {
            if (_internalCache != null)
                return _internalCache.GetGroup(keys, group, subGroup, operationContext);
            return null;
        }
        
        /// <summary>
        /// Gathers group keys from every sub-coordinator. The trailing false is passed to
        /// Clustered_GetGroupKeys.
        /// </summary>
        private ArrayList Clustered_GetKeys(string group, string subGroup, OperationContext operationContext)
        {
            return Clustered_GetGroupKeys(SubCoordinators, group, subGroup, operationContext, false);
        }

        /// <summary>
        /// Same fan-out as Clustered_GetKeys, but it returns the group's data rather than its keys.
        /// </summary>
        private HashVector Clustered_GetData(string group, string subGroup, OperationContext operationContext)
        {
            return Clustered_GetGroupData(SubCoordinators, group, subGroup, operationContext, false);
        }

        /// <summary>
        /// Serves a get request that reached this node from another node. info is an object[] whose
        /// layout decides the mode: if list[0] is itself an object[], it is a bulk read of those
        /// keys; otherwise it is a single locking read. The OperationContext sits at index 6 when
        /// the array has more than six slots and at index 1 otherwise.
        /// </summary>
        private object handleGet(object info)
        {
            CacheEntry value = null;
            try
            {
                var list = info as object[];
                OperationContext operationContext = null;
                if (list.Length > 6)
                    operationContext = list[6] as OperationContext;
                else
                    operationContext = list[1] as OperationContext;

                // Object pooling is turned off for this context, so the entries returned are not
                // drawn from the pool.
                if (operationContext != null)
                    operationContext.UseObjectPool = false;

                if (list[0] is object[])
                {
                    var values = Local_Get((object[])list[0], operationContext);
                    if (values != null)
                    {
                        var enumerator = values.GetEnumerator();

                        // altered is created lazily on the first non-null entry. Each found entry
                        // adds one hit, and keys with a variant expiration hint are collected so
                        // that UpdateIndices runs once for the whole batch. Keys that come back
                        // null are not counted as misses here.
                        ArrayList altered = null;
                        while (enumerator.MoveNext())
                        {
                            var entry = enumerator.Value as CacheEntry;
                            if (entry != null)
                            {
                                if (altered == null)
                                    altered = new ArrayList();

                                _stats.BumpHitCount();

                                if (entry.ExpirationHint != null && entry.ExpirationHint.IsVariant)
                                {
                                    altered.Add(enumerator.Key);
                                }
                            }
                        }

                        if (altered != null && altered.Count > 0)
                        {
                            UpdateIndices(altered.ToArray(), true, operationContext);
                        }
                    }

                    // The bulk path returns the raw dictionary from the local store, or null,
                    // rather than an OperationResponse.
                    return values;
                }

                #region IOF-PropertyBag

                // Single-key layout: [0] key, [1] lockId, [2] lockDate, [3] access type, [4]
                // version and [5] lock expiration. lockDate is marked UTC before use.
                object key = list[0];
                object lockId = list[1];
                DateTime lockDate = DateTime.SpecifyKind((DateTime)list[2], DateTimeKind.Utc);
                LockExpiration lockExpiration = (LockExpiration)list[5];
                Common.Locking.LockAccessType accessType = (Common.Locking.LockAccessType)list[3];
                ulong version = (ulong)list[4];

                var opResponse = new OperationResponse();
                // The reply is a 4-slot array: [0] the entry or null, [1] lockId, [2] lockDate in
                // UTC, and [3] version, all taken after the read so that they carry the store's
                // lock result.
                object[] valuePair = new object[4];
                operationContext.UseObjectPool = false;

                value = Local_Get(key, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);

                if (value != null)
                {
                    // With the binary in-memory format, the user bytes go out separately as
                    // UserPayload and slot 0 holds a clone with no value. Otherwise the whole
                    // entry is cloned and UserPayload stays null.
                    if (_context.InMemoryDataFormat.Equals(DataFormat.Binary))
                    {
                        UserBinaryObject userBinaryObject = (UserBinaryObject)value.Value;
                        opResponse.UserPayload = userBinaryObject.Data;
                        valuePair[0] = value.CloneWithoutValue();
                    }
                    else
                    {
                        opResponse.UserPayload = null;
                        valuePair[0] = value.Clone();
                    }
                    #region OPTIMIZED_MAINTANENCE_INDEXING

                    if (value.ExpirationHint != null && value.ExpirationHint.IsVariant)
                    {
                        UpdateIndices(key, true, operationContext);
                    }

                    #endregion

                }
                // The lock fields and the version are filled in on a miss as well, so the caller
                // always gets the lock outcome.
                valuePair[1] = lockId;
                valuePair[2] = DateTime.SpecifyKind(lockDate, DateTimeKind.Utc);
                valuePair[3] = version;
                opResponse.SerializablePayload = valuePair;
                return opResponse;
            }
            catch (Exception)
            {
                // Errors are rethrown only when _clusteredExceptions is set. Otherwise they are
                // swallowed, and the method falls through to return null.
                if (_clusteredExceptions)
                    throw;
            }

            #endregion

            return null;
        }

        #endregion

        #region /               	    --- Writes ---				 /

        /// <summary>
        /// Adds an entry to the node that owns its key and then records its key dependencies. Any
        /// entry removed while rolling back is kept in valueForIndices so that the finally block
        /// can return it to the transactional pool.
        /// </summary>
        public override CacheAddResult Add(object key, CacheEntry cacheEntry, bool notify, OperationContext operationContext)
        {
            CacheEntry valueForIndices = null;
            try
            {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.Add_1", "");

            if (_internalCache == null) 
                throw new InvalidOperationException();

            _statusLatch.WaitForAny(NodeStatus.Running);            

            bool allowRetry = false;
            // The retry budget is the node count capped at 3: 5 nodes give 3 tries and 2 nodes
            // give 2. With no nodes it is 0, yet the do-while still makes one attempt.
            int retries = _stats.Nodes.Count > 3 ? 3 : _stats.Nodes.Count;
            CacheAddResult result = CacheAddResult.Failure;
            Address targetNode = null;
            Exception retEx = null;
            string opId = null;

            // An operation id, such as the local address, a colon and the next sequence number, is
            // built only when the entry asks for notifications to be fired. It travels with the
            // add to both local and remote targets.
            if (cacheEntry.Flag != null && cacheEntry.Flag.IsBitSet(BitSetConstants.FireNotifications))
            {
                opId = Cluster.LocalAddress.ToString() + ":" + NextSequence().ToString();
            }
            /// ********
            /// FEATURE:
            /// ********
            /// Check if this key has any dependency key informations. If dependency keys are provided
            /// then these dependency keys must already exist in the cache otherwise reject the call.
            object[] keyIDependOn = cacheEntry.KeysIAmDependingOn;
            // Contains must report every dependency key under "items-found". For example, 3
            // dependency keys with 2 found is a count mismatch, and the add is rejected before any
            // node is touched.
            if (keyIDependOn != null)
            {
                Hashtable resp = Contains(keyIDependOn, operationContext);
                if (!resp.ContainsKey("items-found")
                    || resp["items-found"] == null
                    || ((ArrayList)resp["items-found"]).Count != keyIDependOn.Length)
                    throw new OperationFailedException(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD, ErrorMessages.GetErrorMessage(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD));
            }

            do
            {
                string group = cacheEntry.GroupInfo == null ? null : cacheEntry.GroupInfo.Group;

                // The target is recomputed on each attempt from the key and the entry's group, or
                // a null group when the entry has no GroupInfo.
                targetNode = GetTargetNode(key as string, group);

                if (targetNode == null)
                    throw new Exception("No target node available to accommodate the data.");

                try
                {
                    if (targetNode.Equals(Cluster.LocalAddress))
                    {
                        // The notify flag is used only on the local path. The remote Clustered_Add
                        // receives the operation id but not notify.
                        result = Local_Add(key, cacheEntry, Cluster.LocalAddress, opId, notify, operationContext);
                        Replicate();
                    }
                    else
                    {
                        result = Clustered_Add(targetNode, key, cacheEntry, opId, operationContext);
                    }
                    break;
                }
                catch (StateTransferException)
                {
                    // State transfer consumes no retry: the call waits for the bucket and then the
                    // loop checks retries again.
                    DistributionMgr.Wait(key, group);
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException e)
                {
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.Add()", e.ToString());
                    // As in GetGroup, a timeout is retried only once after a suspect. A continue
                    // inside the do-while jumps to the retries > 0 test without spending a retry,
                    // and a timeout with no prior suspect is kept in retEx for the cleanup below.
                    if (allowRetry)
                    {
                        allowRetry = false;
                        continue;
                    }
                    retEx = e;
                    break;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.SuspectedException e)
                {
                    allowRetry = true;
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.Add", e.ToString());
                    // Each suspect spends one retry. On the last one the exception is thrown at
                    // once, skipping the removal cleanup.
                    retries--;
                    if (retries == 0)
                        throw e;
                    System.Threading.Thread.Sleep(_serverFailureWaitTime);
                }
                catch (BucketTransferredException e)
                {
                    // A bucket that moved during the add spends a retry after a fixed one-second
                    // pause, and is thrown once the budget runs out.
                    retries--;
                    System.Threading.Thread.Sleep(1000);
                    if (retries == 0)
                        throw e;
                }

                catch (Exception e)
                {
                    // Any other error ends the loop and is kept in retEx, so the key is removed
                    // from the target before the error is rethrown.
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.Add", e.ToString());
                    retEx = e;
                    break;
                }
            } while (retries > 0);

            // Any result other than Success, SuccessNotRemoved or KeyExists, or a caught exception,
            // removes the key from the node that was targeted before anything is rethrown. targetNode is
            // never null here, because a null target throws inside the loop.
            if ((result != CacheAddResult.Success && result != CacheAddResult.SuccessNotRemoved && result != CacheAddResult.KeyExists) || retEx != null)
            {
                // The removal goes through the local path when this node was the target, and
                // through the clustered Remove otherwise.
                if (targetNode.Equals(Cluster.LocalAddress))
                {
                    valueForIndices = Local_Remove(key, ItemRemoveReason.Removed, null, null, null, null, true, null, 0, Common.Locking.LockAccessType.DONT_CHECK_ACQUIRE, operationContext);
                }
                else
                {
                    valueForIndices = Remove(key, ItemRemoveReason.Removed, true, null, 0, Common.Locking.LockAccessType.DONT_CHECK_ACQUIRE, operationContext);
                }

                if (retEx != null)
                    throw retEx;
            }

            // Key dependencies are recorded only for a plain Success. SuccessNotRemoved and
            // KeyExists return as they are.
            if (result == CacheAddResult.Success)
            {
                Hashtable resp = null;

                Hashtable depKeys = new Hashtable();
                try
                {
                    depKeys = GetKeyDependencyInfoTable(key, cacheEntry.KeysIAmDependingOnWithDependencyInfo);


                    if (depKeys != null)
                    {
                        #region OPTIMIZED_MAINTANENCE_INDEXING
                        // IsAdd is set on the context only when it was absent, and it is removed
                        // afterwards only in that case, so a value the caller set is left in
                        // place.
                        object flagValue = operationContext.GetValueByField(OperationContextFieldName.IsAdd);
                        if (flagValue == null)
                        {
                            operationContext.Add(OperationContextFieldName.IsAdd, true);
                        }
                        #endregion

                        resp = AddDepKeyList(depKeys, operationContext);

                        #region OPTIMIZED_MAINTANENCE_INDEXING
                        if (flagValue == null)
                        {
                            operationContext.RemoveValueByField(OperationContextFieldName.IsAdd);
                        }

                        #endregion
                    }
                }
                catch (Exception e)
                {
                    // If recording the dependencies throws, the freshly added key is removed
                    // before the exception goes back up.
                    valueForIndices = Remove(key, null, ItemRemoveReason.Removed, false, null, 0, Common.Locking.LockAccessType.DONT_CHECK_ACQUIRE, operationContext);
                    throw e;
                }

                if (resp != null)
                {
                    IDictionaryEnumerator ide = resp.GetEnumerator();
                    while (ide.MoveNext())
                    {
                        // AddDepKeyList answers with one value per dependency. Any false means a
                        // dependency could not be linked, so the new key is removed and the add
                        // fails.
                        if (ide.Value is bool && !((bool)ide.Value))
                        {
                            valueForIndices = Remove(key, null, ItemRemoveReason.Removed, true, null, 0, Common.Locking.LockAccessType.DONT_CHECK_ACQUIRE, operationContext);
                            throw new OperationFailedException(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD, ErrorMessages.GetErrorMessage(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD), false);
                        }
                    }
                }
            }
            return result;
        }
            finally
            {
                // Only an entry that was actually removed during rollback is handed back to the
                // pool.
                if (valueForIndices != null)
                    MiscUtil.ReturnEntryToPool(valueForIndices, Context.TransactionalPoolManager);
            }
        }

        /// <summary>
        /// Adds an expiration hint to an existing key. A pooled CacheEntry is created just to carry
        /// the hint and to read its dependency keys, and it is always returned to the pool in the
        /// finally block.
        /// </summary>
        public override bool Add(object key, string group, ExpirationHint eh, OperationContext operationContext)
        {
            CacheEntry value = null;
            try
            {
                if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.Add_3", "");
                bool allowRetry = false;
                bool succeeded = false;
                _statusLatch.WaitForAny(NodeStatus.Running);
                if (_internalCache == null)
                    throw new InvalidOperationException();
                Address targetNode = null;
                value = CacheEntry.CreateCacheEntry(Context.TransactionalPoolManager);
                value.ExpirationHint = eh;
                object[] dependencyKeys = value.KeysIAmDependingOn;
                // The three checks reject the add when "items-found" is missing, is null, or has
                // fewer items than there are dependency keys.
                if (dependencyKeys != null)
                {
                    Hashtable exist = Contains(dependencyKeys, operationContext);
                    if (!exist.ContainsKey("items-found"))
                        throw new OperationFailedException(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD, ErrorMessages.GetErrorMessage(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD));
                    if (exist["items-found"] == null)
                        throw new OperationFailedException(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD, ErrorMessages.GetErrorMessage(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD));
                    if (((ArrayList)exist["items-found"]).Count != dependencyKeys.Length)
                        throw new OperationFailedException(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD, ErrorMessages.GetErrorMessage(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD));
                }
                while (true)
                {
                    try
                    {
                        targetNode = GetTargetNode(key as string, group);
                        if (targetNode.Equals(Cluster.LocalAddress))
                        {
                            succeeded = Local_Add(key, eh, operationContext);
                            Replicate();
                        }

                        else
                            succeeded = Clustered_Add(targetNode, key, eh, operationContext);
                        break;
                    }
                    catch (Alachisoft.NCache.Runtime.Exceptions.SuspectedException)
                    {
                        // This suspect type only sleeps and loops, without setting allowRetry. The
                        // NGroups suspect below does set it.
                        Thread.Sleep(_serverFailureWaitTime);
                    }
                    catch (NGroups.SuspectedException)
                    {
                        allowRetry = true;
                        Thread.Sleep(_serverFailureWaitTime);
                        if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.AddExpHint", targetNode + " left while addition");
                    }
                    catch (Common.Exceptions.TimeoutException e)
                    {
                        if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.AddExpHint", targetNode + " operation timed out");
                        // A timeout is retried once after an NGroups suspect. Otherwise it
                        // surfaces as a GeneralFailureException.
                        if (allowRetry)
                        {
                            allowRetry = false;
                            continue;
                        }
                        throw new Alachisoft.NCache.Runtime.Exceptions.GeneralFailureException(e.Message, e);
                    }

                    catch (StateTransferException)
                    {
                        DistributionMgr.Wait(key, group);
                    }
                }


                // Dependency bookkeeping runs only after a successful add. On an exception or on a
                // false entry from AddDepKeyList, the key is removed and the call fails.
                if (succeeded)
                {
                    Hashtable insert = null;
                    Hashtable depKeys = new Hashtable();

                    try
                    {
                        depKeys = GetKeyDependencyInfoTable(key, value);

                        if (depKeys != null)
                        {
                            insert = AddDepKeyList(depKeys, operationContext);
                        }
                    }
                    catch (Exception e)
                    {
                        Remove(key, null, ItemRemoveReason.Removed, false, null, 0, Common.Locking.LockAccessType.DONT_CHECK_ACQUIRE, operationContext);
                        throw e;
                    }

                    if (insert != null)
                    {
                        IDictionaryEnumerator ide = insert.GetEnumerator();
                        while (ide.MoveNext())
                        {
                            if (ide.Value is bool && !((bool)ide.Value))
                            {
                                Remove(key, null, ItemRemoveReason.Removed, false, null, 0, Common.Locking.LockAccessType.DONT_CHECK_ACQUIRE, operationContext);
                                throw new OperationFailedException(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD, ErrorMessages.GetErrorMessage(ErrorCodes.PartitionOfReplicas.NULL_DEPENDENT_ITEMS_IN_ADD), false);
                            }
                        }
                    }
                }
                return succeeded;
            }
            finally
            {
                MiscUtil.ReturnEntryToPool(value, Context.TransactionalPoolManager);
            }
        }

        /// <summary>
        /// Adds a cache synchronization dependency to a key. The loop has no retry limit: suspects,
        /// timeouts and state transfer all loop again, and the only exits are a completed call or
        /// an unhandled exception.
        /// </summary>
        public override bool Add(object key, string group, CacheSyncDependency syncDependency, OperationContext operationContext)
        {
            if (ServerMonitor.MonitorActivity) ServerMonitor.LogClientActivity("PoRCache.Add_2", "");

            if (_internalCache == null)
                throw new InvalidOperationException();
            Address targetNode = null;
            bool added = false;

            while (true)
            {
                try
                {

                    targetNode = GetTargetNode(key as string, group);

                    // A null target throws at once rather than being retried.
                    if (targetNode == null)
                        throw new Exception("No target node available to accomodate the data.");

                    if (targetNode.Equals(Cluster.LocalAddress))
                    {
                        added = Local_Add(key, syncDependency, operationContext);
                        Replicate();
                    }

                    else
                        added = Clustered_Add(targetNode, key, syncDependency, operationContext);

                    break;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.SuspectedException)
                {
                    Thread.Sleep(_serverFailureWaitTime);
                    continue;
                }
                catch (NGroups.SuspectedException)
                {
                    Thread.Sleep(_serverFailureWaitTime);
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.Add", targetNode + " left while addition");
                    continue;
                }
                catch (Common.Exceptions.TimeoutException)
                {
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServerCache.Add", targetNode + " operation timed out");
                    continue;
                }
                catch (StateTransferException)
                {
                    // Unlike the other adds, state transfer here loops straight back without
                    // waiting on DistributionMgr.
                    continue;
                }
            }
            return added;
        }

        /// <summary>
        /// Passes the dequeue of write-behind tasks on to the other replica. A null taskId array
        /// does nothing, and when there is no otherReplica nothing is queued.
        /// </summary>
        protected override void DequeueWriteBehindTask(string[] taskId, string providerName, OperationContext operationContext)
        {
            if (taskId == null) return;

            new Function((int)DelegateFunctions.WriteBehindDequeue, new object[] { taskId, providerName, operationContext }, true);

            if (otherReplica != null)
            {
              
                // The operation is queued at high priority under a fresh GUID, so each dequeue is
                // queued as a separate operation.
                ReplicationOperation removeReplicationOp = GetReplicationOperation((int)DelegateFunctions.WriteBehindDequeue, new object[] { taskId, providerName, operationContext }, (int)Priority.High, null, (int)Topology.Replicated);
                asyncReplicator.EnqueueOperation(Guid.NewGuid().ToString(), removeReplicationOp);
            }
        }

        /// <summary>
        /// Passes a single write-behind operation to the replica. The task id is used as the queue
        /// key, which is why a null TaskId returns early.
        /// </summary>
        protected override void EnqueueWriteBehindOperation(DSWriteBehindOperation operation)
        {
            if (operation.TaskId == null) return;
            if (otherReplica != null)
            {
                ReplicationOperation addReplicationOp = GetReplicationOperation((int)DelegateFunctions.WriteBehindEnqueue, new object[] { operation }, (int)Priority.High, null, (int)Topology.Replicated);
                asyncReplicator.EnqueueOperation(operation.TaskId, addReplicationOp);
            }
        }

        /// <summary>
        /// Batch form of the enqueue. The list has no single task id, so the queued operation gets
        /// a new GUID as its key.
        /// </summary>
        protected override void EnqueueWriteBehindOperation(ArrayList operations)
        {
            if (operations == null) return;
            if (otherReplica != null)
            {
                ReplicationOperation addReplicationOp = GetReplicationOperation((int)DelegateFunctions.WriteBehindEnqueue, new object[] { operations }, (int)Priority.High, null, (int)Topology.Replicated);
                asyncReplicator.EnqueueOperation(Guid.NewGuid().ToString(), addReplicationOp);
            }
        }

        #endregion
    }
}
