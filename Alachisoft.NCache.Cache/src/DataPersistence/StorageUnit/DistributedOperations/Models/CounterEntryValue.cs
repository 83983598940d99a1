/*
 * Holds a counter's value as a 64-bit integer. It is appended after the base entry fields when
 * serialized, so both methods call the base first.
 */
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models
{
    internal class CounterEntryValue : DistributedEntryValueBase
    {
        public long Value { get; set; }
        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            Value = reader.ReadInt64();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(Value);
        }
    }
}
