using System;

namespace Alachisoft.NCache.Runtime.BinaryProtocol
{
    /// <summary>
    /// A value that writes itself into, and reads itself from, a span that each call advances;
    /// TotalSize is the exact number of bytes Serialize writes.
    /// </summary>
    public interface IBinaryProtocolSerializable
    {
        int TotalSize { get; }

        void Serialize(ref Span<byte> buffer);

        void Deserialize(ref Span<byte> buffer);
    }
}
