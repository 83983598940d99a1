using System;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// Information about persisted buckets.
    /// </summary>
    class PersistedOperationsInfo
    {
        /// <summary>
        /// Represents if persistence should stop after failing to persist the current operations.
        /// </summary>
        private bool _isPersistencePaused;

        /// <summary>
        /// Represents id of the bucket which was persisted.
        /// </summary>
        private int _bucketId;

        /// <summary>
        /// Represents exception obtained while persistence.
        /// </summary>
        private Exception _exception;


        /// <summary>
        /// Synchronization info for the persistence queue.
        /// </summary>
        private IPQueueSyncToken _queueSyncToken;


        /// <summary>
        /// Gets if persistence is paused on occurrence of exception.
        /// </summary>
        public bool IsPersistencePaused { get { return _isPersistencePaused; } }

        /// <summary>
        /// gets id of the bucket which was persisted.
        /// </summary>
        public int BucketId { get { return _bucketId; } }


        /// <summary>
        /// Gets exception, if any was obtained while persistence bucket operations
        /// </summary>
        public Exception Exception { get { return _exception; } }

        /// <summary>
        /// Gets token, which represent last synchronized operation.
        /// </summary>
        public IPQueueSyncToken SyncToken { get { return _queueSyncToken; } }

        /// <summary>
        /// Initializes the instance with provided data.
        /// </summary>
        /// <param name="bucketId"></param>
        /// <param name="synchronizationToken"></param>
        public PersistedOperationsInfo(int bucketId, IPQueueSyncToken synchronizationToken)
        {
            _bucketId = bucketId;
            _queueSyncToken = synchronizationToken;
        }

        /// <summary>
        /// Initializes the instance with provided data.
        /// </summary>
        /// <param name="bucketId"></param>
        /// <param name="isPersistencePaused"></param>
        public PersistedOperationsInfo(int bucketId, bool isPersistencePaused)
        {
            _bucketId = bucketId;
            _isPersistencePaused = isPersistencePaused;
        }

        /// <summary>
        /// Initializes the instance with provided data.
        /// </summary>
        /// <param name="bucketId"></param>
        /// <param name="throwOutException"></param>
        public PersistedOperationsInfo(int bucketId, Exception throwOutException)
        {
            _bucketId = bucketId;
            _exception = throwOutException;
        }
    }
}
