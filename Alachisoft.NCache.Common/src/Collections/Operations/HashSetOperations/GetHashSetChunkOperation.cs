/*
 * Adds a one-byte enumeration filter to a chunk request, placed after the base, operation byte,
 * index and version fields.
 */
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.HashSetOperations
{
    public class GetHashSetChunkOperation : GetCollectionChunkOperation
    {
        public GetHashSetChunkOperation(string name, DistributedDataType type, string lockId, TimeSpan lockTimeout) : base(name, type, lockId, lockTimeout)
        {
        }

        public KeyValuePairedEnumerationFilter Filter { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The filter is stored as a single byte, so only values from 0 to 255 survive the
            // round trip unchanged.
            Filter = (KeyValuePairedEnumerationFilter)reader.ReadByte();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)Filter);
        }
    }
}
