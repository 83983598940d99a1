using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Collections.Responses
{
    /// <summary>
    /// One chunk of a collection's enumeration: the collection's version when it was read, where
    /// the next chunk starts, and whether this is the last one.
    /// </summary>
    public abstract class GetCollectionChunkResponseBase : ICompactSerializable
    {
        protected GetCollectionChunkResponseBase(int version, int nextIndex, bool isLastChunk)
        {
            Version = version;
            NextIndex = nextIndex;
            IsLastChunk = isLastChunk;
        }

        public int Version { get; set; }
        public int NextIndex { get; set; }
        public bool IsLastChunk { get; set; }

        public virtual void Deserialize(CompactReader reader)
        {
            Version = reader.ReadInt32();
            NextIndex = reader.ReadInt32();
            IsLastChunk = reader.ReadBoolean();
        }

        public virtual void Serialize(CompactWriter writer)
        {
            writer.Write(Version);
            writer.Write(NextIndex);
            writer.Write(IsLastChunk);
        }
    }
}
