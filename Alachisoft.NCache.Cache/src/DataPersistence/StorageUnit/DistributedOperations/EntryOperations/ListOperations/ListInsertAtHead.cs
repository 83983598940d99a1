/*
 * Records entries inserted at the head of a persisted list whose elements are linked by key, each
 * key being the list name, a '$' and an element id. PopulateResult relinks the element that was
 * the head, if any, so its previous key points to the first new element. It then schedules every
 * new entry for storing. Both ids are serialized after the base fields, in the order Deserialize
 * reads them.
 */
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.Util;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations.ListOperations
{
    internal class ListInsertAtHead : DataTypeEntryStoreOperationBase
    {
        public override int InMemorySize => base.InMemorySize + sizeof(int)+sizeof(int);

        /// <summary>
        /// int.MinValue means no adjacent element, in which case no existing element is relinked.
        /// </summary>
        private int _adjacentElementId = int.MinValue;
        private int _firstCollectionElementId = int.MinValue;
        public ListInsertAtHead(string dataStructureName, Hashtable storageEntries, int adjacentElementId, int firstCollectionElementId, int entriesSize) : base(dataStructureName, storageEntries, entriesSize)
        {
            _adjacentElementId = adjacentElementId;
            _firstCollectionElementId = firstCollectionElementId;
        }

        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {
            if (_adjacentElementId != int.MinValue)
            {
                // For list "orders" with adjacent id 7 and first new id 12, element "orders$7" is
                // loaded and its previous key becomes "orders$12".
                var key = $"{Key}${_adjacentElementId}";
                var value = PersistenceStoreUtil.LoadItem(cacheHandler, BucketId, key, itemsToStore, out var operationType);

                if (value != null)
                {
                    value.PreviousElementKey = $"{Key}${_firstCollectionElementId}";
                    // Taking the key out of keysToRemove cancels a pending delete, so the write is
                    // kept. The operation type LoadItem returned is passed back so the element
                    // keeps its store mode.
                    keysToRemove.Remove(key);
                    itemsToStore[key] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(value, operationType);
                }
            }

            if (_storageEntries != null)
            {
                foreach (DictionaryEntry item in _storageEntries)
                {
                    keysToRemove.Remove(item.Key as string);
                    // New elements are scheduled with AddIfNotExists.
                    itemsToStore[item.Key as string] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(item.Value as Common.IPersistedDSEntry, StoreOperationType.AddIfNotExists);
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
