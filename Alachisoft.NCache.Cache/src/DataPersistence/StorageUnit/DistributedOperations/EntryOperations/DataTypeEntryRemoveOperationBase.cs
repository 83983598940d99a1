/*
 * Base for operations that delete member entries of a data structure from the persistence store.
 * Each held key is joined to the structure Key with a dollar sign, dropped from any pending write
 * and queued for removal. The key list is serialized after the base fields.
 */
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations
{
    internal class DataTypeEntryRemoveOperationBase : DSPersistenceOperationBase
    {
        protected ArrayList _keys;

        public override int InMemorySize => base.InMemorySize + MemoryUtil.GetStringSize(_keys);
        public DataTypeEntryRemoveOperationBase(string dataStructureName, ICollection keys) : base(dataStructureName)
        {
            // Copies the keys, so later changes to the caller's collection do not affect this
            // operation. A null collection makes the ArrayList constructor throw.
            _keys = new ArrayList(keys);
            OperationType = DSPersistenceOperationType.EntryStorage;
        }
        public override void PopulateResult(ICacheDataHandler cacheHandler, IDictionary<string, StorageEntryInfo> itemsToStore, ISet<string> keysToRemove)
        {
            if (itemsToStore == null)
                itemsToStore = new Dictionary<string, StorageEntryInfo>();
            if (keysToRemove == null)
                keysToRemove = new HashSet<string>();

            if (_keys != null)
            {
                foreach (object entryKey in _keys)
                {
                    // For Key "orders" and entry key 7, the item key is "orders$7". Removing it
                    // from itemsToStore before adding it to keysToRemove keeps the key out of both
                    // collections, so the delete wins over a write queued earlier in the same
                    // batch.
                    var itemKey = $"{Key}${entryKey}";
                    itemsToStore.Remove(itemKey);
                    keysToRemove.Add(itemKey);
                }
            }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _keys = reader.ReadObject() as ArrayList;
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.WriteObject(_keys);
        }
    }
}
