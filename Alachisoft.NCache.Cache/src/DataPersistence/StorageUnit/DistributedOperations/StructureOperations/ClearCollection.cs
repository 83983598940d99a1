/*
 * Persists clearing a data structure by deleting the member keys it holds. Each key becomes
 * Key$key, is dropped from pending writes and is queued for deletion. The operation is marked as
 * entry storage, and the key list is serialized after the base fields.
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

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.StructureOperations
{
    internal class ClearCollection : DSPersistenceOperationBase
    {
        private ArrayList _keys;

        public override int InMemorySize => base.InMemorySize + MemoryUtil.GetStringSize(_keys);

        public ClearCollection(string dataStructureName, ArrayList keys)
            : base(dataStructureName)
        {
            // The list is kept by reference, not copied, so changes the caller makes to it before
            // PopulateResult runs are seen here.
            _keys = keys;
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
                    // For Key "cart" and key 2, "cart$2" is removed. An empty or null list queues
                    // nothing.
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
