/*
 * Persists removal of a whole data structure by deleting its member keys, each as Key$key, the
 * same way ClearCollection does. What distinguishes it is the DistributedStructureRemoval
 * operation type set in the constructor.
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
    internal class DistributedStructureRemoval : DSPersistenceOperationBase
    {
        private ArrayList _keys;

        public override int InMemorySize => base.InMemorySize + MemoryUtil.GetStringSize(_keys);

        public DistributedStructureRemoval(string dataStructureName, ArrayList keys) : base(dataStructureName)
        {
            OperationType = DSPersistenceOperationType.DistributedStructureRemoval;
            // The key list is held by reference, not copied, so the caller's later changes to it
            // show up in PopulateResult and Serialize.
            _keys = keys;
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
                    var itemKey = $"{Key}${entryKey}";
                    // Removing the item from itemsToStore before adding it to keysToRemove keeps a
                    // key out of both collections at once. The delete thereby replaces any write
                    // for it queued earlier in the batch.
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
