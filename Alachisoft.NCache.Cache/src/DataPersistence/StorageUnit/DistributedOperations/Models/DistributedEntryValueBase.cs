/*
 * Common persisted form of a data-structure member: the owning structure name, the persisted key,
 * the JSON entry and the data type. Subclasses append their own fields after these, so every
 * override must call the base method first.
 */
using System;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models
{
    public abstract class DistributedEntryValueBase : IPersistedDSEntry, ICompactSerializable
    {
        public string DataStructureName { get; set; }
        public string PersistedEntryKey { get; set; }
        public ExtendedJsonValueBase Entry { get; set; }
        public DistributedDataType Type { get; set; }

        public virtual void Deserialize(CompactReader reader)
        {
            PersistedEntryKey = reader.ReadObject() as string;
            DataStructureName = reader.ReadObject() as string;
            Entry = reader.ReadObject() as ExtendedJsonValueBase;
            // The type travels as one byte, so only enum values from 0 to 255 read back unchanged.
            Type = (DistributedDataType)reader.ReadByte();
        }

        public virtual void Serialize(CompactWriter writer)
        {
            writer.WriteObject(PersistedEntryKey);
            writer.WriteObject(DataStructureName);
            writer.WriteObject(Entry);
            writer.Write((byte)Type);
        }
    }
}
