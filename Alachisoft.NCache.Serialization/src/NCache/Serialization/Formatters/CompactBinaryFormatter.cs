using System.IO;
using System.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Serialization.Formatters
{
    /// <summary>
    /// Writes an object graph with CompactWriter.WriteObject and reads it back with
    /// CompactReader.ReadObject, to a stream or a byte array. The format records every type by
    /// name, so the cache context argument the callers pass selects nothing; a binder, when
    /// given, maps recorded names to the types to create; otherwise registered types
    /// (CompactFormatterServices) are found by name.
    /// </summary>
    public static class CompactBinaryFormatter
    {
        public static void Serialize(Stream stream, object graph, string cacheContext)
        {
            new CompactWriter(stream).WriteObject(graph);
        }

        public static object Deserialize(Stream stream)
        {
            return Deserialize(stream, null, null);
        }

        public static object Deserialize(Stream stream, string cacheContext, SerializationBinder binder)
        {
            return new CompactReader(stream, binder ?? CompactFormatterServices.Binder).ReadObject();
        }

        public static byte[] ToByteBuffer(object graph, string cacheContext)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Serialize(stream, graph, cacheContext);
                return stream.ToArray();
            }
        }

        public static object FromByteBuffer(byte[] buffer, string cacheContext)
        {
            return FromByteBuffer(buffer, cacheContext, null);
        }

        public static object FromByteBuffer(byte[] buffer, string cacheContext, SerializationBinder binder)
        {
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                return Deserialize(stream, cacheContext, binder);
            }
        }
    }
}
