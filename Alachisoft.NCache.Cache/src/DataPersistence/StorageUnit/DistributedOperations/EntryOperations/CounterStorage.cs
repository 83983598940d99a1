/*
 * Records a counter value for persistence as one store operation. Every entry in the inherited
 * table becomes a persistence store value written under the structure's own Key. It is marked Add
 * on the first operation and Update afterwards. The flag that chooses between them is serialized
 * after the base fields, so Serialize and Deserialize must keep the same order.
 */
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.Util;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations
{
    internal class CounterStorage : DataTypeEntryStoreOperationBase
    {
        private bool _isFirstCounterOperation;
        /// <summary>
        /// Adds one byte for the boolean flag. With the 8 passed as entriesSize in the constructor,
        /// the total is the base size plus 8 + 4 + 1.
        /// </summary>
        public override int InMemorySize => base.InMemorySize + 1;
        public CounterStorage(string dataStructureName, Hashtable storageEntries, bool isFirstOperation) : base(dataStructureName, storageEntries, 8)
        {
            _isFirstCounterOperation = isFirstOperation;
        }

        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {
            if (itemsToStore == null)
                itemsToStore = new Dictionary<string, StorageEntryInfo>();
            if (keysToRemove == null)
                keysToRemove = new HashSet<string>();

            if (_storageEntries != null)
            {
                foreach (DictionaryEntry entry in _storageEntries)
                {
                    keysToRemove.Remove(Key);
                    // Every entry is written to Key itself rather than to a composite key, so a
                    // later entry replaces an earlier one. Removing Key from keysToRemove first
                    // lets this write override a delete queued earlier in the same batch.
                    itemsToStore[Key] = PersistenceStoreUtil.CreatePersistenceStoreDSEntryValue(entry.Value as IPersistedDSEntry, _isFirstCounterOperation ? StoreOperationType.Add : StoreOperationType.Update);
                }
            }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _isFirstCounterOperation = reader.ReadBoolean();

        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(_isFirstCounterOperation);
        }
    }
}
