/*
 * Wraps a CacheEntry so it can be stored as a persisted cache entry. Type is fixed to
 * PersistedCacheEntry, GetEntry returns the wrapped entry, and compact serialization writes and
 * reads only that entry.
 */
using System;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    class PersistenceStoreCacheEntry : IPersistedCacheEntry,ICompactSerializable
    {
        public CacheEntry Data { get; set; }


        public EntryType Type => EntryType.PersistedCacheEntry;

        public CacheEntry GetEntry()
        {
            return Data;
        }

        public virtual void Deserialize(CompactReader reader)
        {
            // A stored object that is not a CacheEntry reads back as null.
            Data = reader.ReadObject() as CacheEntry;
        }

        public virtual void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Data);
        }
    }
}
