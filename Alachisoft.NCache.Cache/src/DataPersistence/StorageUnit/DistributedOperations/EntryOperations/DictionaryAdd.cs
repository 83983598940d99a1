/*
 * Persists added or replaced dictionary fields. Each table entry becomes a store value under
 * Key$field. It is marked Update when its EntryKey appears in the updated-key set and Add
 * otherwise. That set is serialized after the base entry table, so both methods must keep this
 * order.
 */
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations
{
    internal class DictionaryAdd : DataTypeEntryStoreOperationBase
    {
        /// <summary>
        /// Is compared with each value's EntryKey, not with the table key, to decide between Update
        /// and Add.
        /// </summary>
        private HashSet<string> _updatedKeys { get; set; }
        public DictionaryAdd(string dataStructureName, Hashtable storageEntries, HashSet<string> updatedKeys, int entriesSize) : base(dataStructureName, storageEntries, entriesSize)
        {
            _updatedKeys = updatedKeys;
        }

        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {
            if(itemsToStore == null)
                itemsToStore = new Dictionary<string, StorageEntryInfo>();
            if(keysToRemove == null)
                keysToRemove = new HashSet<string>();

            if (_storageEntries != null)
            {
                foreach (DictionaryEntry fieldEntry in _storageEntries)
                {
                    // For Key "prices" and field "apple", the item key is "prices$apple". If the
                    // value's EntryKey "apple" is in _updatedKeys the write is an Update,
                    // otherwise an Add. Clearing the key from keysToRemove first lets this write
                    // override a removal queued earlier in the same batch.
                    var itemKey = $"{Key}${fieldEntry.Key}";
                    keysToRemove.Remove(itemKey);

                    var value = fieldEntry.Value as DictionaryEntryValue;
                    itemsToStore[itemKey] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(value, _updatedKeys.Contains(value.EntryKey) ? StoreOperationType.Update : StoreOperationType.Add);
                    
                }
            }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _updatedKeys = SerializationUtility.DeserializeHashSet<string>(reader);

        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            SerializationUtility.SerializeHashSet<string>(_updatedKeys, writer);
        }
    }
}
