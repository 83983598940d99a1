/*
 * Wraps a data-type cache entry for the persistence store. It exposes the entry through GetEntry
 * and serializes the entry followed by its type as one byte.
 */
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models
{
    internal class PersistenceStoreDataTypeEntry : IPersistedCacheEntry, ICompactSerializable
    {
        private EntryType _type;
        public DataTypeEntry Data { get; set; }
        public EntryType Type
        {
            // While Data is set, its own type wins and the setter only changes the fallback. So in
            // Deserialize, the byte read after Data matters only when Data is null.
            get { return Data != null ? Data.Type : _type; }
            set { _type = value; }
        }

        public Caching.CacheEntry GetEntry()
        {
            return Data;
        }

        public virtual void Deserialize(CompactReader reader)
        {
            Data = reader.ReadObject() as DataTypeEntry;
            Type = (EntryType)reader.ReadByte();
        }
        public virtual void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Data);
            writer.Write((byte)Type);
        }
    }
}
