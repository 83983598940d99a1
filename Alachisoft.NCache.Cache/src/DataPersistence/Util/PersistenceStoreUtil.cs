/*
 * Static helpers that connect cache entries to the persistence store. Meta-info values are stored
 * and fetched under bucket 0 as the Metainfo type, serialized with PersistenceStoreSerializer. A
 * static lock wraps each load-and-store, and the handler's bucket-0 metainfo resource is disposed
 * afterwards. LoadItem reads a list entry from a batch's pending items first and falls back to the
 * store. The Create methods wrap live cache entries or data-structure values into StorageEntryInfo
 * records with an add or remove operation type. ToCustomString gives short names for persisted
 * data types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.Serialization;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.Runtime.DataPersistence;

namespace Alachisoft.NCache.DataPersistence.Util
{
    static internal partial class PersistenceStoreUtil
    {
        public const string PersistenceOperations = "PersistenceOperations";
        public const string DataExists = "Data-Exists";
        public const string LoaderJobCompleted = "Loader-Job-Completed";
        /// <summary>
        /// Shared by StoreMetaInfo and FetchMetaInfo, so meta-info reads and writes from different
        /// threads do not interleave.
        /// </summary>
        private static object _metaInfoLock = new object();

        internal static void StoreMetaInfo(string key, object value, ICacheDataHandler cacheHandler)
        {
            lock (_metaInfoLock)
            {
                try
                {
                    // The operation type depends on whether the key is already stored: an existing
                    // value gives Remove, a missing one gives Add.
                    bool isAddOpr = false;
                    var data = cacheHandler.LoadCacheItem(0, key, PersistedDataType.Metainfo);
                    if (data.Value != null) isAddOpr = true;

                    StorageEntryInfo entry = new StorageEntryInfo
                    {
                        Data = PersistenceStoreSerializer.SerializeData(value),
                        StoreOperationType = isAddOpr ? StoreOperationType.Remove : StoreOperationType.Add
                    };

                    cacheHandler.StoreCacheItem(0, key, entry, PersistedDataType.Metainfo);
                }
                finally
                {
                    // Dispose runs even when loading, serializing or storing throws.
                    cacheHandler.Dispose(0, PersistedDataType.Metainfo);
                }
            }
        }

        internal static T FetchMetaInfo<T>(string key, ICacheDataHandler cacheHandler)
        {
            lock (_metaInfoLock)
            {
                try
                {
                    var data = cacheHandler.LoadCacheItem(0, key, PersistedDataType.Metainfo);
                    if (data.Value != null) return PersistenceStoreSerializer.DeserializeData<T>(data.Value);
                    // A missing key returns default(T), such as null or 0, without an error.
                    return default(T);
                }
                finally
                {
                    cacheHandler.Dispose(0, PersistedDataType.Metainfo);
                }
            }
        }

        public static ListEntryValue LoadItem(ICacheDataHandler cacheHandler, int bucketId, string key, IDictionary<string, StorageEntryInfo> itemsToStore)
        {
            ListEntryValue cacheItem;
            // Pending batch items win over stored data, so a key written earlier in the same batch
            // is read back in its unsaved form.
            if (itemsToStore.ContainsKey(key))
            {
                // The as cast yields null when the stored object is not a ListEntryValue.
                cacheItem = PersistenceStoreSerializer.DeserializeData(itemsToStore[key].Data) as ListEntryValue;
            }
            else
            {
                cacheItem = PersistenceStoreSerializer.DeserializeData(cacheHandler.LoadCacheItem(bucketId, key, PersistedDataType.Dictionary).Value) as ListEntryValue;
            }

            return cacheItem;
        }

        public static ListEntryValue LoadItem(ICacheDataHandler cacheHandler, int bucketId, string key, IDictionary<string, StorageEntryInfo> itemsToStore, out StoreOperationType operationType)
        {
            // The out type reports where the item came from: the pending entry's own type when the
            // key is in the batch, otherwise Remove for an item read from the store.
            operationType = StoreOperationType.Add;
            ListEntryValue cacheItem;
            if (itemsToStore.TryGetValue(key, out var value))
            {
                cacheItem = PersistenceStoreSerializer.DeserializeData(value.Data) as ListEntryValue;
                operationType = value.StoreOperationType;
            }
            else
            {
                cacheItem = PersistenceStoreSerializer.DeserializeData(cacheHandler.LoadCacheItem(bucketId, key, PersistedDataType.Dictionary).Value) as ListEntryValue;
                operationType = StoreOperationType.Remove;
            }

            return cacheItem;
        }

        internal static StorageEntryInfo CreatePersistenceStoreCacheEntry(string key, CacheItemOpType itemOpType,
            IDataPersistenceObserver persistenceObserver)
        {
            var entry = persistenceObserver.GetCacheEntry(key);
            // Throws EntryNotFoundException when the observer returns no entry for the key.
            if (entry == null) throw new EntryNotFoundException();

            // A data structure is stored as one, so that loading joins its stored items to it.
            object pItem = entry is DataTypeEntry dataTypeEntry ? new PersistenceStoreDataTypeEntry { Data = dataTypeEntry } : new PersistenceStoreCacheEntry { Data = entry };
            // Only InsertOrAdd maps to Add; every other operation type maps to Remove.
            return new StorageEntryInfo
            {
                Data = PersistenceStoreSerializer.SerializeData(pItem),
                StoreOperationType = itemOpType == CacheItemOpType.InsertOrAdd ? StoreOperationType.Add : StoreOperationType.Remove
            };
        }

        internal static StorageEntryInfo CreatePersistenceStoreDataTypeEntry(string key, IDataPersistenceObserver persistenceObserver)
        {
            CacheEntry entry = persistenceObserver.GetCacheEntry(key);
            if (entry == null) throw new EntryNotFoundException();

            // The as cast leaves Data null if the entry is not a DataTypeEntry, and the operation
            // type is always Add.
            PersistenceStoreDataTypeEntry dataTypeEntry = new PersistenceStoreDataTypeEntry
            {
                Data = (object)entry as DataTypeEntry
            };

            StorageEntryInfo storageEntry = new StorageEntryInfo
            {
                Data = PersistenceStoreSerializer.SerializeData(dataTypeEntry), StoreOperationType = StoreOperationType.Add
            };

            return storageEntry;
        }

        internal static StorageEntryInfo CreatePersistenceStoreDSEntryValue(IPersistedDSEntry value, StoreOperationType operationType)
        {
            // Serializes the data-structure value as it is and takes the operation type from the
            // caller.
            return new StorageEntryInfo { Data = PersistenceStoreSerializer.SerializeData(value), StoreOperationType = operationType };
        }

        public static string ToCustomString(this PersistedDataType value)
        {
            switch (value)
            {
                case PersistedDataType.Data:
                    return "ce";
                case PersistedDataType.Datastructures:
                    return "dse";
                case PersistedDataType.Metainfo:
                    return "metainfo";
            }

            // Any PersistedDataType other than Data, Datastructures and Metainfo, such as
            // Dictionary, returns null.
            return null;
        }
    }
}
