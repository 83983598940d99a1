/*
 * Runs state transfer for a cache backed by a persistence store, so that buckets received from
 * another node are tracked in the data persistence store and their load status follows the
 * sender's. PrepareBucketsForStateTxfr and ReleaseBuckets call the base step and then tell the
 * store that receiving began or ended for each bucket. In between, TransferData either marks
 * buckets Loaded or fills them from the store, and AddDataToCache passes whether persistence
 * context is needed. Logged operations are replayed with KeyViolationResolver set. OnCacheFull
 * sets the shared _encounteredCacheFullError flag. While that flag is set, SafeTransferBucket
 * skips the transfer and marks the buckets RequiresLoading.
 */
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.LoggedOperations;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.ErrorHandling;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Tracing;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Runtime.Exceptions;
using System;
using System.Collections;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal class StateTrxfrTaskForPersistence : StateTransferTask
    {
        #region Constructor

        public StateTrxfrTaskForPersistence(ClusterCacheBase parent, Address localAdd) : base(parent, localAdd)
        {
            // With this flag true, ApplyInsertLoggedOperation rethrows the failed-to-make-space
            // OperationFailedException instead of only logging it.
            ThrowErrroOnCacheFull = true;
        }

        #endregion

        #region Overriden Methods

        protected override string Name
        {
            get
            {
                return "StateTrxfrTaskForPersistence";
            }
        }

        /// <summary>
        /// Responsible for safely transfering bucket data
        /// </summary>
        /// <param name="buckets">buckets</param>
        /// <param name="owner">owner of these buckets</param>
        /// <param name="sparsedBuckets">true or false</param>
        protected override StateTxfrInfo SafeTransferBucket(ArrayList buckets, Address owner, bool sparsedBuckets, int expectedTxfrId)
        {
            StateTxfrInfo info = null;
            // If a cache-full error was already seen, no data is fetched for these buckets.
            if (!_encounteredCacheFullError)
            {
                info = base.SafeTransferBucket(buckets, owner, sparsedBuckets, expectedTxfrId);
            }

            // Checked again after the base call, so a flag set during that transfer (OnCacheFull
            // sets it) also takes the RequiresLoading path.
            if (_encounteredCacheFullError)
            {
                foreach (object bucket in buckets)
                {
                    if (_parent.Context.NCacheLog.IsInfoEnabled) _parent.Context.NCacheLog.Info(Name, "setting bucket '" + bucket.ToString() + "' status to RequiresLoading");

                    if (Tracer.IsDebugEnabled)
                        Tracer.TransferLog(Name + ".SafeTransferBucket", "cache is full. setting bucket " + bucket + " status to RequiresLoading", _parent.UniqueName);

                    // The bucket is left marked for a later load, and the store is told it failed
                    // for lack of space.
                    _parent.InternalCache.SetBucketLoadStatus((int)bucket, DataLoadState.RequiresLoading);
                    _parent.Context.DataPersistenceStore.OnBucketFailedDuetoCacheFull((int)bucket);
                }
                // The base result is discarded and a new StateTxfrInfo built with true is
                // returned.
                return new StateTxfrInfo(true);
            }
            else
            {
                StateTxfrInfoForPersistence persistenceTransferInfo = info as StateTxfrInfoForPersistence;
                // Only when the sender reported the bucket as loaded; TransferData is where such
                // buckets are set to Loaded.
                if (persistenceTransferInfo != null && persistenceTransferInfo.IsBucketLoaded && buckets != null)
                {
                    foreach (object bucket in buckets)
                    {
                        DataLoadState status = DataLoadState.Unloaded;

                        if (Tracer.IsDebugEnabled)
                            Tracer.TransferLog(Name + ".SafeTransferBucket", "setting bucket " + bucket + " status to " + status, _parent.UniqueName);

                        _parent.InternalCache.SetBucketLoadStatus((int)bucket, status);
                    }
                }
            }

            return info;
        }

        protected override StateTxfrInfo TransferData(ArrayList bucketIds, Address owner, bool sparsedBuckets)
        {
            // The base result decides what follows. A StateTxfrInfoForPersistence with
            // IsBucketLoaded true marks the buckets Loaded. With it false, the bucket data is read
            // from the persistence store. Any other result is returned untouched.
            StateTxfrInfo info = base.TransferData(bucketIds, owner, sparsedBuckets);

            StateTxfrInfoForPersistence persistenceInfo = info as StateTxfrInfoForPersistence;
            if (persistenceInfo != null)
            {
                if (persistenceInfo.IsBucketLoaded)
                {
                    if (bucketIds != null)
                    {
                        // Setting bucket status to loaded since bucket is successfully transfered
                        foreach (object bucketId in bucketIds)
                        {
                            if (Tracer.IsDebugEnabled)
                                Tracer.TransferLog(Name + ".TransferData", "setting bucket persistence status to 'loaded' for bucket " + bucketId + "", _parent.UniqueName);

                            _parent.InternalCache.SetBucketLoadStatus((int)bucketId, DataLoadState.Loaded);
                        }
                    }
                }
                else
                {
                    // The sender did not have the bucket in memory, so the parent loads the
                    // persisted data for all bucketIds; the log lines name only the first id.
                    if (Tracer.IsDebugEnabled)
                        Tracer.TransferLog(Name + ".TransferData", "loading persisted data for bucket " + bucketIds[0] + "", _parent.UniqueName);

                    _parent.LoadPersistedBucketsData(bucketIds);

                    if (Tracer.IsDebugEnabled)
                        Tracer.TransferLog(Name + ".TransferData", "loading for persisted data of bucket " + bucketIds[0] + " completed", _parent.UniqueName);

                    if (_parent.Context.NCacheLog.IsInfoEnabled) _parent.Context.NCacheLog.Info("StateTrxfrTaskForPersistence", "Bucket: " + bucketIds[0] + " was not loaded in the owner node so loading data from persistence store.");
                }
            }
            return info;
        }

        /// <summary>
        /// Hands logged persistence operations from the transfer data to the store. It looks for
        /// the "PersistenceOperations" entry in info.data and passes that ArrayList to
        /// AddOperations for this bucket when it is non-empty. Any exception is logged and not
        /// rethrown, and a null info or data does nothing.
        /// </summary>
        protected override void ApplyOperationsOnPersistenceStore(StateTxfrInfo info, int bucketId)
        {
            if (_parent.Context.NCacheLog.IsInfoEnabled) _parent.Context.NCacheLog.Info("StateTrxfrTaskForPersistence(ApplyOperationsOnPersistenceStore)", "Bucket: " + bucketId + " applying operations on persistence queue.");
            if (info != null)
            {
                try
                {
                    HashVector data = info.data;
                    if (data != null)
                    {
                        if (data.ContainsKey("PersistenceOperations"))
                        {
                            // A value of another type becomes null here and is skipped by the
                            // count check below.
                            ArrayList persistenceOperations = data["PersistenceOperations"] as ArrayList;

                            if (Tracer.IsDebugEnabled)
                                Tracer.LoggedOperations(Name + ".ApplyOperationsOnPersistenceStore", "[bucket: " + bucketId + " persistent_operation_count: " + persistenceOperations?.Count + "]", _parent.UniqueName);

                            if (persistenceOperations != null && persistenceOperations.Count > 0)
                            {
                                _parent?.Context?.DataPersistenceStore?.AddOperations(bucketId, persistenceOperations);
                            }
                            if (_parent.Context.NCacheLog.IsInfoEnabled) _parent.Context.NCacheLog.Info("StateTrxfrTaskForPersistence(ApplyOperationsOnPersistenceStore)", "Bucket: " + bucketId + " applying operations on persistence queue, operations count: " + data.Count + "");
                        }
                    }
                }
                catch (Exception exc)
                {
                    _parent.Context.NCacheLog.Error("StateTrxfrTaskForPersistence(ApplyOperationsOnPersistenceStore)", "Bucket: " + bucketId + " applying operations on persistence queue failed: " + exc);
                }
            }
        }

        /// <summary>
        /// Replays a logged insert with KeyViolationResolver set in a new cache-operation context.
        /// A failure is rethrown only when it is an OperationFailedException whose message contains
        /// the failed-to-make-space text and ThrowErrroOnCacheFull is true. Other errors are logged
        /// and swallowed.
        /// </summary>
        protected override void ApplyInsertLoggedOperation(InsertLoggedOperation loggedOperation)
        {
            if (loggedOperation != null)
            {
                try
                {
                    var cmdInfo = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                    cmdInfo.Add(OperationContextFieldName.KeyViolationResolver, true);
                    InsertEntry(loggedOperation.Key, loggedOperation.Entry, cmdInfo);
                }
                catch (Exception exc)
                {
                    if (exc is OperationFailedException && ThrowErrroOnCacheFull)
                    {
                        // The cache-full case is recognised by matching the common error message
                        // text, not by an error code on the exception.
                        if (exc.Message != null && exc.Message.Contains(ErrorMessages.GetErrorMessage(ErrorCodes.Common.FAILED_TO_MAKE_SPACE_FOR_THE_ITEM)))
                        {
                            throw;
                        }
                    }
                    _parent.Context.NCacheLog.Error(Name + ".ApplyLoggedInsertOperation", " failed to apply insert logged operation, Key: " + loggedOperation.Key + " error : " + exc);
                }
            }
        }

        protected override void ApplyRemoveLoggedOperation(RemoveLoggedOperation loggedOperation)
        {
            if (loggedOperation != null)
            {
                try
                {
                    var cmdInfo = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                    cmdInfo.Add(OperationContextFieldName.KeyViolationResolver, true);

                    // IGNORE_LOCK lets the logged remove take effect even if the item is currently
                    // locked.
                    _parent.InternalCache.Remove(loggedOperation.Key, ItemRemoveReason.Removed, false, false, null, 0, LockAccessType.IGNORE_LOCK, cmdInfo);
                }
                catch (Exception exc)
                {
                    _parent.Context.NCacheLog.Error(Name + ".ApplyLoggedRemoveOperations", " failed to apply remove logged operation, Key:" + loggedOperation.Key + " error : " + exc);
                }
            }
        }

        /// <summary>
        /// The logged operation's own context is reused, and a new one is created if it has none.
        /// KeyViolationResolver is added before the base class applies the operation. A null
        /// Operation is passed on unchanged.
        /// </summary>
        protected override void ApplyCollectionLoggedOperation(CollectionLoggedOperation loggedOperation)
        {
            if (loggedOperation != null)
            {
                if (loggedOperation.Operation != null)
                {
                    if (loggedOperation.Operation.Context == null)
                        loggedOperation.Operation.Context = new OperationContext();
                    loggedOperation.Operation.Context.Add(OperationContextFieldName.KeyViolationResolver, true);
                }

                base.ApplyCollectionLoggedOperation(loggedOperation);
            }
        }

        protected override void PrepareBucketsForStateTxfr(ArrayList buckets)
        {
            // Base preparation runs first, then each bucket is reported to the store as starting
            // to be received; a null list skips the notices.
            base.PrepareBucketsForStateTxfr(buckets);
            if (buckets != null)
            {
                foreach (int bucketId in buckets)
                {
                    _parent?.Context?.DataPersistenceStore?.OnBucketReceiveStarted(bucketId);
                }
            }
        }

        protected override void ReleaseBuckets(ArrayList bucketIds)
        {
            // After the base release, each bucket is reported to the store as received, pairing
            // with OnBucketReceiveStarted in PrepareBucketsForStateTxfr.
            base.ReleaseBuckets(bucketIds);
            if (bucketIds != null)
            {
                foreach (int bucketId in bucketIds)
                {
                    _parent?.Context?.DataPersistenceStore?.OnBucketReceived(bucketId);
                }
            }
        }

        /// <summary>
        /// The addPersitenceContext argument is not used. It is replaced by !IsBucketLoaded for
        /// persistence info, so a sender without the bucket loaded gives true. It is false for any
        /// other StateTxfrInfo. A null info adds nothing.
        /// </summary>
        protected override void AddDataToCache(StateTxfrInfo info, bool addPersitenceContext, ArrayList buckets)
        {
            if (info != null)
            {
                StateTxfrInfoForPersistence persistenceTransferInfo = info as StateTxfrInfoForPersistence;
                if (persistenceTransferInfo != null)
                {
                    // Data is added whether or not the sender had the bucket loaded: a sender
                    // that had not sends the items changed since the store was written (and the
                    // changes made during the transfer), and TransferData loads the rest from the
                    // store.
                    base.AddDataToCache(persistenceTransferInfo, !persistenceTransferInfo.IsBucketLoaded, buckets);
                    if (!persistenceTransferInfo.IsBucketLoaded && Tracer.IsDebugEnabled)
                        Tracer.BucketDataStatistics("[" + Name + " bucket: " + buckets[0] + "]", "bucket status is not set to loaded", _parent.UniqueName);
                }
                else
                    base.AddDataToCache(info, false, buckets);

            }

        }

        /// <summary>
        /// Sets _encounteredCacheFullError, so SafeTransferBucket skips any further transfer while
        /// it is set. The store is told that each bucket failed for lack of space, and then the
        /// base handling runs.
        /// </summary>
        protected override void OnCacheFull(ArrayList buckets)
        {
            _encounteredCacheFullError = true;
            // Only the first bucket id appears in this log entry.
            if (_parent.Context.NCacheLog.IsErrorEnabled) _parent.NCacheLog.Error(Name + ".OnCacheFull", "Cache is full encountered in state transfer for bucket " + buckets[0]);
            if (buckets != null)
            {
                foreach (int bucketId in buckets)
                {
                    _parent.Context.DataPersistenceStore.OnBucketFailedDuetoCacheFull(bucketId);
                }
            }

            base.OnCacheFull(buckets);
        }
        #endregion
    }
}
