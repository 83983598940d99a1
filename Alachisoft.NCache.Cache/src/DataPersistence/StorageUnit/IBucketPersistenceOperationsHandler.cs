/*
 * Declares what one kind of a bucket's persisted change must support: queuing changes, writing
 * them out, clearing and reading back stored data, handing unwritten changes to another member,
 * and lining the queue up with queue marks and sync tokens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Runtime.DataPersistence;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    /// <summary>
    /// The queue of one kind of a bucket's changes (items, or data structures) and its store.
    /// </summary>
    internal interface IBucketPersistenceOperationsHandler : IDisposable
    {
        bool IsDataPresent { get; }

        long PersistenceQueueCount { get; }

        void AddOperation(AbstractPersistenceOperation operation);

        bool PersistData();

        void ClearData();

        void RemoveSafeDeletedRows();

        /// <summary>
        /// The stored bucket can be read in two ways: all at once as a dictionary, or through a
        /// reader over the same string-to-object pairs.
        /// </summary>
        IDictionary<string, object> LoadBucketData();

        IDataReader<string, object> GetBucketReader();

        DictionaryEntry LoadCacheEntry(string key);

        ArrayList GetOperationsToBePersisted(bool removeOperationsInQueue, out ArrayList keysList);

        void AddQueueMark(PersistenceQueueMark queueMark);

        void ApplySyncToken(IPQueueSyncToken synchronizationToken);

        void RemoveOperationsUptoId(long lastSuccessfulOperation);

        void DisposeConnection();
    }
}
