/*
 * Holds one byte array and carries it through compact serialization as a single object.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching
{
    /// <summary>A run of bytes read from or written to an item opened as a stream.</summary>
    public class VirtualArray : ICompactSerializable
    {
        public VirtualArray()
        {
        }

        public VirtualArray(byte[] bytes)
        {
            BaseArray = bytes;
        }

        public byte[] BaseArray { get; private set; }

        public int Size
        {
            // Reads 0 when no array is held, as after the parameterless constructor.
            get { return BaseArray == null ? 0 : BaseArray.Length; }
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(BaseArray);
        }

        public void Deserialize(CompactReader reader)
        {
            // The as cast leaves the array null when the object read is not a byte array, and Size
            // then reads 0.
            BaseArray = reader.ReadObject() as byte[];
        }
    }
}
