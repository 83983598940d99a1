/*
 * Extends the collection chunk request with a filter that says whether keys, values or both come
 * back. The filter is sent as one byte after the base fields and cast back to the enum when read.
 */
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations
{
    /// <summary>
    /// Chunk request for dictionaries that says whether keys, values or both come back.
    /// </summary>
    public class GetDictionaryChunkOperation : GetCollectionChunkOperation
    {
        public GetDictionaryChunkOperation(string name, DistributedDataType type, string lockId, TimeSpan lockTimeout) : base(name, type, lockId, lockTimeout)
        {
        }

        public KeyValuePairedEnumerationFilter Filter { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            Filter = (KeyValuePairedEnumerationFilter)reader.ReadByte();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            // One byte is written here and one byte is read back in Deserialize, so the filter has
            // a fixed place right after the base fields.
            writer.Write((byte)Filter);
        }
    }
}
