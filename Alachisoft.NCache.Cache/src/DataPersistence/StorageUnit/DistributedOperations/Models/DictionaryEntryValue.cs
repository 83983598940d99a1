/*
 * Adds the dictionary field key to the base entry value. DictionaryAdd checks it against its
 * updated-key set to choose Update or Add. It is serialized after the base fields.
 */
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models
{
    internal class DictionaryEntryValue : DistributedEntryValueBase
    {
        public string EntryKey { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            EntryKey = reader.ReadObject() as string;
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.WriteObject(EntryKey);
        }
    }
}
