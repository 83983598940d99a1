/*
 * Persists elements appended to a queue whose elements are linked by next keys. If an adjacent
 * element id is set, the existing element under Key$id has its next link pointed at the first new
 * element. It is written back with the operation type LoadItem reported. Every new element is then
 * written as Add under its table key. The two ids follow the base fields in serialization.
 */
using System.Collections;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations.QueueOperations
{
    internal class QueueEnqueue : DataTypeEntryStoreOperationBase
	{
        /// <summary>
        /// int.MinValue marks that there is no existing element to link to, so only the new
        /// elements are written.
        /// </summary>
        private int _adjacentElementId = int.MinValue;
        private int _firstCollectionElementId = int.MinValue;

        public override int InMemorySize => base.InMemorySize + 4 + 4;
        public QueueEnqueue(string dataStructureName, Hashtable storageEntries, int adjacentElementId, int firstCollectionElementId, int entriesSize) : base(dataStructureName, storageEntries, entriesSize)
        {
            _adjacentElementId = adjacentElementId;
            _firstCollectionElementId = firstCollectionElementId;
        }

        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {
            if (itemsToStore == null)
                itemsToStore = new Dictionary<string, StorageEntryInfo>();
            if (keysToRemove == null)
                keysToRemove = new HashSet<string>();

            if (_adjacentElementId != int.MinValue)
            {
                var adjacentEntryKey = $"{Key}${_adjacentElementId}";

                var existingEntry = PersistenceStoreUtil.LoadItem(cacheHandler, BucketId, adjacentEntryKey, itemsToStore, out StoreOperationType operationType);

                if (existingEntry != null)
                {
                    // For Key "jobs", adjacent id 3 and first id 4, element "jobs$3" gets
                    // NextElementKey "jobs$4". Unlike ListAdd, no successor is loaded and the new
                    // elements' links are left as supplied.
                    existingEntry.NextElementKey = $"{Key}${_firstCollectionElementId}";

                    keysToRemove.Remove(adjacentEntryKey);
                    itemsToStore[adjacentEntryKey] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(existingEntry, operationType);
                }
            }
            if (_storageEntries != null)
            {
                foreach (DictionaryEntry entry in _storageEntries)
                {
                    keysToRemove.Remove(entry.Key as string);
                    // Clearing the key from keysToRemove first lets this Add override a delete
                    // queued earlier in the same batch.
                    itemsToStore[entry.Key as string] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(entry.Value as IPersistedDSEntry, StoreOperationType.Add);
                }
            }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _adjacentElementId = reader.ReadInt32();
            _firstCollectionElementId = reader.ReadInt32();
        }

        /// <summary>
        /// The adjacent id is written before the first id, after the base fields, and Deserialize
        /// reads them back in that order.
        /// </summary>
        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);

            writer.Write(_adjacentElementId);
            writer.Write(_firstCollectionElementId);
        }
	}
}
