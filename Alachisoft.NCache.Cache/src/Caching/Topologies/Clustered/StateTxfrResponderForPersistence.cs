/*
 * Serves a bucket's state transfer when a persistence store is attached. When a new bucket starts,
 * PopulateDataForNewBucket records whether the bucket is loaded in memory and fetches its pending
 * persistence operations from the store. If the bucket is not loaded, it cancels the store's
 * loading task and uses the keys of those operations as the key list. While pending operations
 * remain, GetData sends them in size-bounded chunks ahead of the base entry transfer, and it tags
 * every result with the loaded flag. UpdateDataOfExistingBucket removes the operations sent in the
 * previous chunk, and a finished differential transfer releases the bucket's store connection.
 */
using System;
using System.Collections;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Tracing;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Data provider used for state txfr contains entries along with the attributes
    /// </summary>
    internal class StateTxfrResponderForPersistence : StateTxfrCorresponder
    {
        /// <summary>
        /// Set for each new bucket and attached to every returned info, so the receiver knows
        /// whether the bucket was in memory on this node.
        /// </summary>
        private bool _isCurrentBucketLoaded;
        /// <summary>
        /// Guards the pending list and its sent-count across chunk building, removal on the next
        /// request, and repopulation.
        /// </summary>
        private object _persistenceOpsMutex = new object();
        /// <summary>
        /// Pending operations of the current bucket; its head still holds whatever the last chunk
        /// sent until UpdateDataOfExistingBucket removes it.
        /// </summary>
        private ArrayList _persistenceOpsToTransfer; 
        /// <summary>
        /// Number of operations at the head of the list that went out in the last chunk; it is
        /// reset to zero once they are removed.
        /// </summary>
        private int _numberOfOpsToTransfer;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="distMgr"></param>
        /// <param name="requestingNode"></param>
        /// <param name="transferType"></param>
        internal StateTxfrResponderForPersistence(ClusterCacheBase parent, DistributionManager distMgr, Address requestingNode, byte transferType)
            : base(parent, distMgr, requestingNode, transferType)
        {
        }

        /// <summary>
        /// While pending operations remain, each call returns the next chunk of them under the
        /// "PersistenceOperations" key instead of cache entries; only an empty or null list lets
        /// the base entry transfer run.
        /// </summary>
        protected override StateTxfrInfo GetData(int bucketId, bool includeEventMessages)
        {
            StateTxfrInfo stateTransferInfo = null;
            try
            {
                if (_persistenceOpsToTransfer != null && _persistenceOpsToTransfer.Count > 0)
                {
                    ArrayList chunkedPersistenceOps = GetNextPersistenceOpsChunk(bucketId);
                    var detailedFormState = new HashVector();
                    detailedFormState["PersistenceOperations"] = chunkedPersistenceOps;
                    stateTransferInfo = new StateTxfrInfo(detailedFormState, false, detailedFormState.Count, stream, DataType.HAshvector);
                }
                else
                    stateTransferInfo = base.GetData(bucketId, includeEventMessages);
                
                // Both paths are wrapped, so the loaded flag travels with operation chunks and
                // entry chunks alike.
                return StateTxfrInfoForPersistence.Create(stateTransferInfo, _isCurrentBucketLoaded);
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown unchanged, and the finally block below still
                // runs.
                _parent.Context.NCacheLog.Error("StateTxfrResponderForPresistence", ex.Message);
                throw;
            }
            finally
            {
                // Only the completing chunk of a differential transfer triggers disposal, because
                // the bucket's store connection is no longer needed after it.
                if (stateTransferInfo != null && stateTransferInfo.transferCompleted && _transferType == StateTxfrResponder.DIFFERENTIAL_STATE_TXFR_REQ)
                {
                    if (Tracer.IsDebugEnabled)
                        Tracer.CorresponderTransferLog($"[uid: {this._uid} bucket: {bucketId}]", "bucket transfer completed. diposing off connection with persistent store", _parent.UniqueName);

                    // The null-conditional chain skips disposal when the parent, context or store
                    // is absent.
                    _parent?.Context?.DataPersistenceStore?.DisposeConnection(bucketId);
                }
            }

        }

        /// <summary>The bucket's last chunk says too whether it was loaded here, so the receiver loads it from the store if not.</summary>
        protected override StateTxfrInfo GetLoggedData(ArrayList bucketIds, bool includeEventMessage)
        {
            return StateTxfrInfoForPersistence.Create(base.GetLoggedData(bucketIds, includeEventMessage), _isCurrentBucketLoaded);
        }

        protected override void PopulateDataForNewBucket(int bucketId, int expectedTxfrId, bool includeEventMessages)
        {
            // Read before the base population and the operation fetch, because the trace in
            // PopulateOperationsToBePersisted and the branch below both use it.
            _isCurrentBucketLoaded = _parent.InternalCache.IsBucketLoaded(bucketId);

            base.PopulateDataForNewBucket(bucketId, expectedTxfrId, includeEventMessages);

            ArrayList operationsKeysList;
            PopulateOperationsToBePersisted(bucketId, out operationsKeysList);

            // For a bucket not in memory, the store's loading task for it is cancelled, and the
            // key list from the base population is replaced with the keys of the pending
            // operations.
            if (!_isCurrentBucketLoaded) //either bucket is under loading or suffering a differential state transfer
            {
                if (_parent.Context.NCacheLog.IsInfoEnabled)
                    _parent.Context.NCacheLog.Info("StateTxfrResponderForPersistence", $"Bucket: {bucketId} not loaded in-memory, so only messages will be transfered.");

                if (Tracer.IsDebugEnabled)
                    Tracer.CorresponderTransferLog($"[uid: {this._uid} bucket: {bucketId}]", "bucket not laoded yet. cancelling the loading.", _parent.UniqueName);

                _parent?.Context?.DataPersistenceStore?.CancelBucketLoadingTask(bucketId);
                this._keyList = new ClusteredArrayList(operationsKeysList);
            }
            else
            {
                if (_parent.Context.NCacheLog.IsInfoEnabled)
                    _parent.Context.NCacheLog.Info("StateTxfrResponderForPersistence", $"Bucket: {bucketId} completely loaded in-memory, so it will be state transfered.");
            }
        }

        /// <summary>
        /// Runs when the receiver asks for the next part of a bucket it is already receiving. The
        /// previous chunk is dropped from the head first; for example, with 10 pending operations
        /// and 4 sent, RemoveRange(0, 4) leaves 6, and the next chunk starts at the fifth.
        /// </summary>
        protected override void UpdateDataOfExistingBucket(int expectedTxfrId)
        {
            lock (_persistenceOpsMutex)
            {
                if(_persistenceOpsToTransfer != null && _persistenceOpsToTransfer.Count > 0)
                {
                    _persistenceOpsToTransfer.RemoveRange(0, _numberOfOpsToTransfer);
                    _numberOfOpsToTransfer = 0;
                }
            }
            base.UpdateDataOfExistingBucket(expectedTxfrId);
        }

        /// <summary>
        /// Passes the store a flag for a differential transfer. keysList stays null when there is
        /// no context or store, and a null or empty result leaves _persistenceOpsToTransfer as it
        /// was.
        /// </summary>
        private void PopulateOperationsToBePersisted(int bucketId, out ArrayList keysList)
        {
            keysList = null;
            if (_parent.Context != null && _parent.Context.DataPersistenceStore != null)
            {
                ArrayList operationsToBePersisted = _parent.Context.DataPersistenceStore.GetOperationsToBePersisted(bucketId, this._transferType == StateTxfrResponder.DIFFERENTIAL_STATE_TXFR_REQ, out keysList);
                if (Tracer.IsDebugEnabled)
                    Tracer.CorresponderTransferLog($"[uid: {this._uid} bucket: {bucketId}]", $"[persistent_op_count: {operationsToBePersisted?.Count} is_bucket_loaded: {_isCurrentBucketLoaded}]", _parent.UniqueName);

                if (operationsToBePersisted != null && operationsToBePersisted.Count > 0)
                {
                    lock(_persistenceOpsMutex)
                        _persistenceOpsToTransfer = operationsToBePersisted;
                }
            }
        }

        /// <summary>
        /// Takes operations from the head of the list without removing any. Each one taken raises
        /// _numberOfOpsToTransfer, which UpdateDataOfExistingBucket later uses to cut them off.
        /// Operations that are not ISizable add nothing to the running size.
        /// </summary>
        private ArrayList GetNextPersistenceOpsChunk(int bucketID)
        {
            ArrayList chunkedPersistenceOperations = new ArrayList();
            int byteContent = 0;
            //lock the operations. transferred so far are always from index : 0
            lock (_persistenceOpsMutex)
            {
                if (_persistenceOpsToTransfer != null)
                {
                    foreach (var operation in _persistenceOpsToTransfer)
                    {
                        if (operation is ISizable)
                            byteContent += ((ISizable)operation).Size;
                        // The operation that pushes the total past the threshold is left for the
                        // next chunk, unless it is the first in this chunk. With a threshold of 100
                        // and sizes 60 and 50, only the first operation is sent.
                        if (byteContent > _threshold && chunkedPersistenceOperations.Count > 0)
                            break;
                        Interlocked.Increment(ref _numberOfOpsToTransfer);
                        chunkedPersistenceOperations.Add(operation);
                    }
                }
            }

            if (Tracer.IsDebugEnabled)
                Tracer.CorresponderTransferLog($"[uid: {this._uid} bucket:{bucketID}]", $"PersistentOperations:[operation_count: {chunkedPersistenceOperations?.Count} remaining:{_persistenceOpsToTransfer?.Count - _result.Count} data_size: {byteContent}]", _parent.UniqueName);

            return chunkedPersistenceOperations;
        }
    }
}
