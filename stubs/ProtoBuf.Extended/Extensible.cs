// Stand-in for the protobuf-net fork's extension types (the fork is not served). They derive from
// protobuf-net's own, so the served serializer keeps unknown fields of a message in them.
using System.IO;

namespace ProtoBuf.Extended
{
    public interface IExtension : ProtoBuf.IExtension
    {
    }

    public interface IExtensible : ProtoBuf.IExtensible
    {
        new IExtension GetExtensionObject(bool createIfMissing);

        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) => GetExtensionObject(createIfMissing);
    }

    public static class Extensible
    {
        public static IExtension GetExtensionObject(ref IExtension extensionObject, bool createIfMissing)
        {
            if (createIfMissing && extensionObject == null)
            {
                extensionObject = new BufferExtension();
            }
            return extensionObject;
        }

        /// <summary>
        /// Keeps the raw bytes of unknown fields in protobuf-net's BufferExtension.
        /// </summary>
        private sealed class BufferExtension : IExtension, ProtoBuf.IExtensionResettable
        {
            private readonly ProtoBuf.BufferExtension _buffer = new ProtoBuf.BufferExtension();

            private ProtoBuf.IExtension Inner => _buffer;

            public Stream BeginAppend() => Inner.BeginAppend();
            public void EndAppend(Stream stream, bool commit) => Inner.EndAppend(stream, commit);
            public Stream BeginQuery() => Inner.BeginQuery();
            public void EndQuery(Stream stream) => Inner.EndQuery(stream);
            public int GetLength() => Inner.GetLength();
            public void Reset() => ((ProtoBuf.IExtensionResettable)_buffer).Reset();
        }
    }
}
