/*
 * Holds at most one pending clear operation for a bucket and keeps the bucket's queue size in step
 * with it. A clear with an equal or higher id replaces the stored one; this cancels bucket loading
 * and deducts the replaced operation's size. ExecuteOperation clears the stored data outside the
 * lock, then drops the operation only if no newer clear arrived meanwhile. A queue mark can also
 * be attached to the pending clear, and a sync token at or past that mark retires the clear and
 * deducts its size.
 */
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    /// <summary>
    /// Handles clear operation, whether to add new clear operation in handler on successful application is performed.
    /// </summary>
    /// <remarks>
    /// Scope: Internal
    /// </remarks>
    internal class BucketClearOperationHandler
    {
        private object _lockObject = new object();

        private ClearBucketDataOperation _clearBucketDataOperation;
        private IBucketPersistenceHandler _bucketPersistenceHandler;
        public object Operation { get; internal set; }

        public int Count
        {
            get
            {
                lock (_lockObject)
                {
                    // Only the latest clear is kept, so the count is 0 or 1.
                    return _clearBucketDataOperation == null ? 0 : 1;
                }
            }
        }

        public BucketClearOperationHandler(IBucketPersistenceHandler bucketPersistenceHandler)
        {
            _bucketPersistenceHandler = bucketPersistenceHandler;
        }

        public void AddOperation(ClearBucketDataOperation clearOperation)
        {
            lock (_lockObject)
            {
                if (IsNewOperation(clearOperation))
                {
                    // Loading is cancelled only when the new clear is accepted; an older clear
                    // changes nothing.
                    _bucketPersistenceHandler?.CancelBucketLoadingTask();
                    _clearBucketDataOperation = clearOperation;
                }
            }
        }

        public bool ExecuteOperation()
        {
            long? id = null;
            lock (_lockObject)
            {
                if (_clearBucketDataOperation != null)
                {
                    // Only the id is captured under the lock, so ClearBucketData runs without
                    // holding it.
                    id = _clearBucketDataOperation.OperationId;
                }
            }

            if (id != null)
            {
                _bucketPersistenceHandler?.ClearBucketData(id.Value);
                lock (_lockObject)
                {
                    // Operation might be updated while it was being applied, so need to check if this is the same operation as the one that was applied
                    if (_clearBucketDataOperation != null && id.Value >= _clearBucketDataOperation.OperationId)
                    {
                        // Example: clear 5 is being applied when clear 7 arrives; 5 >= 7 fails, so
                        // clear 7 stays pending and its size stays counted.
                        _bucketPersistenceHandler.DecrementQueueSizeBy(_clearBucketDataOperation.Size);
                        _clearBucketDataOperation = null;
                    }
                }
                // Returns true whenever a clear was attempted, even if a newer clear arrived
                // meanwhile and is still pending.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the highest mark seen for the pending clear; with no pending clear the mark is
        /// dropped.
        /// </summary>
        public void AddQueueMark(PersistenceQueueMark queueMark)
        {
            lock(_lockObject)
            {
                if (_clearBucketDataOperation != null)
                {
                    bool addQueueMark = false;
                    if (_clearBucketDataOperation.AssociatedQueueMark == null)
                    {
                        // No sync token has been set, so set the received sync token
                        addQueueMark = true;
                    }
                    else if (queueMark.Id >= _clearBucketDataOperation.AssociatedQueueMark.Id)
                    {
                        // new sync token is ahead of the current one, update
                        addQueueMark = true;
                    }

                    if (addQueueMark)
                    {
                        _clearBucketDataOperation.AssociatedQueueMark = queueMark;
                    }
                }
            }
        }

        public void ApplySyncToken(IPQueueSyncToken syncToken)
        {
            lock (_lockObject)
            {
                // it is important that the queue mark with which clear was received is also specified.
                if (_clearBucketDataOperation != null && _clearBucketDataOperation.AssociatedQueueMark != null)
                {
                    // A token with Id 10 retires a clear marked at 10 or lower; a clear with no
                    // mark waits for ExecuteOperation instead.
                    if (syncToken.QueueMark.Id >= _clearBucketDataOperation.AssociatedQueueMark.Id)
                    {
                        _bucketPersistenceHandler.DecrementQueueSizeBy(_clearBucketDataOperation.Size);
                        _clearBucketDataOperation = null;
                    }
                }
            }
        }

        /// <summary>
        /// Drops the pending clear without adjusting the queue size.
        /// </summary>
        public void Dispose()
        {
            lock (_lockObject)
            {
                _clearBucketDataOperation = null;
            }
        }

        private bool IsNewOperation(ClearBucketDataOperation clearOperation)
        {
            if (_clearBucketDataOperation == null) return true;

            // An equal id also counts as new. The replaced operation's size is deducted here
            // because it leaves the handler without being executed.
            if (clearOperation.OperationId >= _clearBucketDataOperation.OperationId)
            {
                _bucketPersistenceHandler.DecrementQueueSizeBy(_clearBucketDataOperation.Size);
                return true;
            }

            return false;
        }
    }
}
