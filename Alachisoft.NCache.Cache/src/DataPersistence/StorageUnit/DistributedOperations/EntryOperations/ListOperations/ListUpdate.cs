/*
 * Replaces the stored value of existing list elements while keeping their links. For each new
 * entry it loads the element, swaps in the new value and schedules it again with the operation
 * type LoadItem returned. An element that cannot be loaded is skipped, so this never creates one.
 */
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations.ListOperations
{
    internal class ListUpdate : DataTypeEntryStoreOperationBase
    {
        public ListUpdate(string dataStructureName, Hashtable storageEntries, int entriesSize) : base(dataStructureName, storageEntries, entriesSize)
        {

        }

        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {

            if (_storageEntries != null)
            {

                foreach (DictionaryEntry item in _storageEntries)
                {
                    var itemKey = item.Key as string;
                    var value = PersistenceStoreUtil.LoadItem(cacheHandler, BucketId, itemKey, itemsToStore, out var operationType);

                    if(value != null)
                    {
                        // A value that is not an ExtendedJsonValueBase sets the entry to null.
                        value.Entry = item.Value as ExtendedJsonValueBase;
                        // Cancels a pending delete of the key so the updated element is written.
                        keysToRemove.Remove(itemKey);
                        itemsToStore[itemKey] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(value, operationType);
                    }
                    
                }
            }
        }
    }
}
