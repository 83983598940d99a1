/*
 * Carries one chunk of values from a list, queue or set enumeration, on top of the base version,
 * next-index and last-chunk fields. Serialize and Deserialize call the base first, so the base
 * fields come before the list in the stream. Both ends must keep that order.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Collections.Responses
{
    /// <summary>
    /// A chunk of a list, queue or set: the values only.
    /// </summary>
    public class GetCollectionChunkResponse : GetCollectionChunkResponseBase
    {
        public GetCollectionChunkResponse(int version, int nextIndex, bool isLastChunk, IList<ExtendedJsonValueBase> dataChunk)
            : base(version, nextIndex, isLastChunk)
        {
            DataChunk = dataChunk;
        }

        public IList<ExtendedJsonValueBase> DataChunk { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The list is read only after the base fields. Reading it first would take the version
            // and index ints as list data.
            DataChunk = SerializationUtility.DeserializeList<ExtendedJsonValueBase>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            SerializationUtility.SerializeList(DataChunk, writer);
        }
    }
}
