/*
 * Extends the collection operation with an index and a version for requesting a chunk. Both are
 * written as 32-bit integers after the inherited operation byte.
 */
using System;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Collections.Operations
{
    public class GetCollectionChunkOperation : CollectionOperation
    {
        public GetCollectionChunkOperation(string name, DistributedDataType type, string lockId, TimeSpan lockTimeout) : base(name, type, lockId, lockTimeout)
        {
        }

        public int Index { get; set; }
        public int Version { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // Index is read before Version, matching the write order in Serialize.
            Index = reader.ReadInt32();
            Version = reader.ReadInt32();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(Index);
            writer.Write(Version);
        }
    }
}
