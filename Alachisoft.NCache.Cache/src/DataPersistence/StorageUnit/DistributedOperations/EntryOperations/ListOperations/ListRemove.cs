/*
 * Unlinks removed elements from a persisted list whose elements point to their neighbours by key.
 * For each key it loads the element and joins its previous and next neighbours to each other, then
 * schedules both neighbours for storing. Finally it drops any pending write of the element and
 * schedules its deletion. Removing B from A, B, C leaves A's next key as C and C's previous key as
 * A.
 */
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations.ListOperations
{
    internal class ListRemove : DataTypeEntryRemoveOperationBase
    {
        public ListRemove(string dataStructureName, ICollection keys) : base(dataStructureName, keys)
        {

        }

        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {
            if (_keys == null)
                return;

            foreach (var item in _keys)
            {
                var itemKey = item as string;
                // An element that cannot be loaded is still deleted, but no neighbour is changed.
                var value = PersistenceStoreUtil.LoadItem(cacheHandler, BucketId, itemKey, itemsToStore);

                if (value != null)
                {
                    var previousKey = value.PreviousElementKey;
                    if (previousKey != null)
                    {
                        var previousValue = PersistenceStoreUtil.LoadItem(cacheHandler, BucketId, previousKey, itemsToStore, out var operationType);
                        if (previousValue != null)
                        {
                            previousValue.NextElementKey = value.NextElementKey;
                            // Cancels any pending delete of the neighbour so its updated links are
                            // written.
                            keysToRemove.Remove(previousKey);
                            itemsToStore[previousKey] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(previousValue, operationType);
                        }
                    }

                    var nextKey = value.NextElementKey;
                    if (nextKey != null)
                    {
                        var nextValue = PersistenceStoreUtil.LoadItem(cacheHandler, BucketId, nextKey, itemsToStore, out var storeOperationType);
                        if (nextValue != null)
                        {
                            nextValue.PreviousElementKey = value.PreviousElementKey;
                            keysToRemove.Remove(nextKey);
                            itemsToStore[nextKey] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(nextValue, storeOperationType);
                        }
                    }
                }
                // Dropping a pending write keeps an earlier insert or update from storing the
                // element after its deletion is scheduled.
                itemsToStore.Remove(itemKey);
                keysToRemove.Add(itemKey);
            }
        }
    }
}
