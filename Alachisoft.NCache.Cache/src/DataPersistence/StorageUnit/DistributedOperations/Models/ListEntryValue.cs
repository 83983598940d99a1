/*
 * A linked element of a list or queue. It holds an integer Id, with int.MinValue meaning unset,
 * and the keys of its previous and next elements, which ListAdd and the queue operations rewrite
 * to relink neighbours. These fields follow the base fields in serialization.
 */
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models
{
    public class ListEntryValue : DistributedEntryValueBase
    {
        public int Id { get; set; } = int.MinValue;
        public string PreviousElementKey { get; set; }
        public string NextElementKey { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            Id = reader.ReadInt32();
            PreviousElementKey = reader.ReadObject() as string;
            NextElementKey = reader.ReadObject() as string;
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(Id);
            writer.WriteObject(PreviousElementKey);
            writer.WriteObject(NextElementKey);
        }
    }
}
