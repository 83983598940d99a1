/*
 * Persists removal of queue elements. For each key, taken as the full item key, it loads the
 * element and clears the previous link of the element after it, so that element becomes the head.
 * It writes that neighbour back with its own operation type, then queues the removed element for
 * deletion.
 */
using System.Collections;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations.QueueOperations
{
    internal class QueueDequeue : DataTypeEntryRemoveOperationBase
	{
		public QueueDequeue(string dataStructureName, ICollection keys) : base(dataStructureName, keys)
		{

		}

        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {
            if (itemsToStore == null)
                itemsToStore = new Dictionary<string, StorageEntryInfo>();
            if (keysToRemove == null)
                keysToRemove = new HashSet<string>();

            if (_keys == null)
                return;

            foreach (object entryKey in _keys)
            {
                // Unlike the base removal, the stored keys are used as full item keys with no Key$
                // prefix.
                var itemKey = entryKey as string;
                var currentEntry = PersistenceStoreUtil.LoadItem(cacheHandler, BucketId, itemKey, itemsToStore);

                // An element that cannot be loaded is skipped entirely, so nothing is queued for
                // deletion for it.
                if (currentEntry != null)
                {
                    if (currentEntry.NextElementKey != null)
                    {
                        var adjacentEntry = PersistenceStoreUtil.LoadItem(cacheHandler, BucketId, currentEntry.NextElementKey, itemsToStore, out StoreOperationType adjacentEntryOperationType);

                        if (adjacentEntry != null)
                        {
                            adjacentEntry.PreviousElementKey = null;
                            // The neighbour is taken out of keysToRemove so its updated links are
                            // written rather than deleted.
                            keysToRemove.Remove(currentEntry.NextElementKey);
                            itemsToStore[currentEntry.NextElementKey] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(adjacentEntry, adjacentEntryOperationType);
                        }
                    }

                    // Dropping any pending write makes the deletion win over a write for this key
                    // queued earlier in the batch.
                    itemsToStore.Remove(itemKey);
                    keysToRemove.Add(itemKey);
                }
            }
        }
    }
}
