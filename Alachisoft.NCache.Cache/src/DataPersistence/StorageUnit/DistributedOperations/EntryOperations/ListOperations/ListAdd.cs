/*
 * Persists elements inserted into a list whose elements are linked through previous and next keys.
 * When an adjacent element id is given, it loads that element and its old successor. It then
 * points the adjacent element's next link and the successor's previous link at the first new
 * element, and links the new element lacking a next key to the old successor. The new elements are
 * then written as Add operations under their table keys. The two ids are serialized after the base
 * entry table.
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


namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations.ListOperations
{
    internal class ListAdd : DataTypeEntryStoreOperationBase
    {
        /// <summary>
        /// int.MinValue means there is no adjacent element. In that case no existing element is
        /// relinked and only the new elements are written.
        /// </summary>
        private int _adjacentElementId = int.MinValue;
        private int _firstCollectionElementId = int.MinValue;

        public override int InMemorySize => base.InMemorySize + 4 + 4;

        public ListAdd(string dataStructureName, Hashtable storageEntries, int adjacentElementId, int firstCollectionElementId, int entriesSize) : base(dataStructureName, storageEntries,  entriesSize)
        {
            _adjacentElementId = adjacentElementId;
            _firstCollectionElementId = firstCollectionElementId;
        }

        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {
            // The first new element is addressed as Key$id, for example "tasks$5" for Key "tasks"
            // and id 5.
            var firstCollectionElementKey = $"{Key}${_firstCollectionElementId}";

            string lastElementKey = null;

            if (_adjacentElementId != int.MinValue)
            {
                var adjacentEntryKey = $"{Key}${_adjacentElementId}";

                var existingEntry = PersistenceStoreUtil.LoadItem(cacheHandler, BucketId, adjacentEntryKey, itemsToStore, out StoreOperationType operationType);
                ListEntryValue existingNextEntry = null;
                StoreOperationType nextOperationType = default(StoreOperationType);
                // The old successor's key is captured here, before the adjacent element's
                // NextElementKey is overwritten below, so it can still be linked to the inserted
                // elements. It stays null when the adjacent element is missing or has no next
                // element.
                lastElementKey = existingEntry?.NextElementKey;

                if (lastElementKey != null)
                {
                    existingNextEntry = PersistenceStoreUtil.LoadItem(cacheHandler, BucketId, lastElementKey, itemsToStore, out nextOperationType);
                }
                if (existingEntry != null)
                {
                    existingEntry.NextElementKey = firstCollectionElementKey;

                    keysToRemove.Remove(adjacentEntryKey);
                    // The adjacent element is written back with the operation type LoadItem
                    // reported for it, not as Add.
                    itemsToStore[adjacentEntryKey] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(existingEntry, operationType);
                }

                if (existingNextEntry != null)
                {
                    existingNextEntry.PreviousElementKey = firstCollectionElementKey;

                    keysToRemove.Remove(lastElementKey);
                    // The successor is written with the operation type loaded for itself.
                    itemsToStore[lastElementKey] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(existingNextEntry, nextOperationType);
                }
            }

            if (_storageEntries != null)
            {
                foreach (DictionaryEntry entry in _storageEntries)
                {
                    // Only new elements whose NextElementKey is still null take the old successor
                    // as their next. For a list 1 -> 2 with elements 5 and 6 inserted after 1,
                    // element 1 gets next Key$5 and element 2 gets previous Key$5. Whichever of 5
                    // and 6 has no next key gets element 2's key.
                    if (!string.IsNullOrEmpty(lastElementKey))
                    {
                        var currentEntry = entry.Value as ListEntryValue;

                        if (currentEntry != null && currentEntry.NextElementKey == null)
                        {
                            currentEntry.NextElementKey = lastElementKey;
                        }
                    }
                    keysToRemove.Remove(entry.Key as string);
                    // New elements are keyed by the table key as given, not by a composite built
                    // here, and are always written as Add.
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

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);

            writer.Write(_adjacentElementId);
            writer.Write(_firstCollectionElementId);
        }

    }
}
