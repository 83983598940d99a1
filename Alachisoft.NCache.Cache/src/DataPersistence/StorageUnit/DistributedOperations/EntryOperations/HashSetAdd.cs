/*
 * Persists values added to a hash set. Each table entry is written under Key$entryKey as an Add,
 * with no distinction between new and existing members.
 */
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations
{
    internal class HashSetAdd : DataTypeEntryStoreOperationBase
    {
        public HashSetAdd(string dataStructureName, Hashtable storageEntries, int entriesSize) : base(dataStructureName, storageEntries, entriesSize)
        {
        }

        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {
            if (itemsToStore == null)
                itemsToStore = new Dictionary<string, StorageEntryInfo>();
            if (keysToRemove == null)
                keysToRemove = new HashSet<string>();

            if (_storageEntries != null)
            {
                foreach (DictionaryEntry fieldEntry in _storageEntries)
                {
                    var itemKey = $"{Key}${fieldEntry.Key}";
                    keysToRemove.Remove(itemKey);

                    // Every member is written as Add; unlike DictionaryAdd, there is no
                    // updated-key set. Removing the key from keysToRemove first cancels a delete
                    // queued earlier in the batch for the same member.
                    itemsToStore[itemKey] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(fieldEntry.Value as IPersistedDSEntry, StoreOperationType.Add);
                }
            }
        }
    }
}
