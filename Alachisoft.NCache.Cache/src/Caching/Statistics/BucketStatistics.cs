/*
 * Travels between members through compact serialization; Deserialize must read Count before
 * DataSize, in the order Serialize writes the two 64-bit values.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>How many items a bucket holds and their size in bytes.</summary>
    public class BucketStatistics : ICompactSerializable
    {
        public long Count { get; set; }

        public long DataSize { get; set; }

        public void Deserialize(CompactReader reader)
        {
            Count = reader.ReadInt64();
            DataSize = reader.ReadInt64();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Count);
            writer.Write(DataSize);
        }
    }
}
