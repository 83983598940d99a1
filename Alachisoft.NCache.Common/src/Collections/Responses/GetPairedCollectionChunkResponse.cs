/*
 * Carries one chunk of a dictionary enumeration as key and value pairs, on top of the base chunk
 * fields. The pairs are written by hand: first a count, then each key as a string followed by its
 * value as an object. Deserialize reads them back in that same order, after the base fields.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Collections.Responses
{
    /// <summary>
    /// A chunk of a dictionary: key and value pairs.
    /// </summary>
    public class GetPairedCollectionChunkResponse : GetCollectionChunkResponseBase
    {
        public GetPairedCollectionChunkResponse(int version, int nextIndex, bool isLastChunk, IList<KeyValuePair<string, ExtendedJsonValueBase>> dataChunk)
            : base(version, nextIndex, isLastChunk)
        {
            DataChunk = dataChunk;
        }

        public IList<KeyValuePair<string, ExtendedJsonValueBase>> DataChunk { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            int count = reader.ReadInt32();
            // The count read from the stream sizes the list up front. A count of zero gives an
            // empty list, not null.
            DataChunk = new List<KeyValuePair<string, ExtendedJsonValueBase>>(count);
            for (int i = 0; i < count; i++)
                DataChunk.Add(new KeyValuePair<string, ExtendedJsonValueBase>(reader.ReadString(), (ExtendedJsonValueBase)reader.ReadObject()));
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            // DataChunk must be set before serializing, since its Count is read directly. The
            // count written here is what Deserialize uses to know how many pairs follow.
            writer.Write(DataChunk.Count);
            foreach (KeyValuePair<string, ExtendedJsonValueBase> pair in DataChunk)
            {
                writer.Write(pair.Key);
                // The value goes through WriteObject, so it carries its own type information;
                // Deserialize casts ReadObject's result back to ExtendedJsonValueBase.
                writer.WriteObject(pair.Value);
            }
        }
    }
}
