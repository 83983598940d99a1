/*
 * Serializes an object graph to a stream and reads it back with NrbfWriter and NrbfReader, passing
 * this formatter's surrogate selector, binder and streaming context to a fresh serializer or
 * deserializer engine on every call. Each call wraps the caller's stream in a writer or reader
 * created with leaveOpen: true and disposes that wrapper before returning. The byte-array,
 * round-trip and file helpers all route through Serialize and Deserialize, so null checks and
 * engine setup live in one place.
 */
using Alachisoft.NCache.Serialization.Formatters.Wire;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Alachisoft.NCache.Serialization.Formatters
{
    /// <summary>
    /// Implements (almost) the same surface as legacy
    /// <c>System.Runtime.Serialization.Formatters.Binary.BinaryFormatter</c>
    /// on top of <see cref="NrbfWriter"/> / <see cref="NrbfReader"/>.
    /// <para>
    /// The specified binder is handed to the engines for type binding.
    /// Use a binder such as <see cref="TypeAllowlistBinder"/> if accepting untrusted input.
    /// </para>
    /// </summary>
    public sealed class BinaryFormatter
    {
        public ISurrogateSelector SurrogateSelector { get; set; }   // optional
        public SerializationBinder Binder           { get; set; }   // optional
        /// <summary>
        /// Defaults to a context carrying every StreamingContextStates flag; only the two-argument
        /// constructor replaces it.
        /// </summary>
        public StreamingContext Context             { get; set; } = new StreamingContext(StreamingContextStates.All);

        public BinaryFormatter() { }

        public BinaryFormatter(ISurrogateSelector selector, StreamingContext context)
        {
            SurrogateSelector = selector;
            Context = context;
        }

        public void Serialize(Stream serializationStream, object graph)
        {
            if (serializationStream == null) throw new ArgumentNullException(nameof(serializationStream));
            if (graph == null) throw new ArgumentNullException(nameof(graph));

            using var writer = new NrbfWriter(serializationStream, leaveOpen: true);
            // A new engine is built per call, so engine state does not carry over between calls on
            // the same formatter.
            var engine = new NrbfSerializerEngine(writer, SurrogateSelector, Binder, Context);
            engine.Serialize(graph);
        }

        public object? Deserialize(Stream serializationStream)
        {
            if (serializationStream == null) throw new ArgumentNullException(nameof(serializationStream));

            // On a seekable, non-empty stream not at its start, one byte is read and then stepped
            // back over, leaving Position where it was; at end of stream ReadByte returns -1 and
            // no seek happens.
            if (serializationStream.CanSeek && serializationStream.Length > 0 && serializationStream.Position != 0)
            {
                if (serializationStream.ReadByte() >= 0)
                    serializationStream.Seek(-1, SeekOrigin.Current); // back 1
            }

            using var reader = new NrbfReader(serializationStream, leaveOpen: true);
            var engine = new NrbfDeserializerEngine(reader, SurrogateSelector, Binder, Context);
            return engine.Deserialize();
        }


        /// <summary>
        /// Serialize rejects a null graph, so this helper and the others below throw
        /// ArgumentNullException for it too.
        /// </summary>
        public byte[] SerializeToBytes(object graph)
        {
            using var ms = new MemoryStream();
            Serialize(ms, graph);
            // ToArray copies the whole buffer regardless of Position, so no rewind is needed here.
            return ms.ToArray();
        }

        public MemoryStream SerializeToStream(object graph)
        {
            var ms = new MemoryStream();
            Serialize(ms, graph);
            // Without this reset a reader would start at the end and see no data.
            ms.Position = 0; // ready to be consumed
            return ms;      // caller is supposed to dispose
        }

        public T? Deserialize<T>(byte[] bytes)
        {
            using var ms = new MemoryStream(bytes);
            // The cast throws InvalidCastException when the stored graph is not a T; a null result
            // stays null for reference types.
            return (T?)Deserialize(ms);
        }

        public T? RoundTrip<T>(T graph)
        {
            // Yields a deep copy through a full serialize and deserialize; the temporary stream is
            // disposed afterwards.
            using var ms = SerializeToStream(graph);
            return (T?)Deserialize(ms);
        }

        // File helpers

        public void SerializeToFile(string path, object graph)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Path must not be null or whitespace.", nameof(path));
            // FileMode.Create truncates an existing file, and FileShare.None blocks other openers
            // while writing.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            Serialize(fs, graph);
        }

        public T? DeserializeFromFile<T>(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Path must not be null or whitespace.", nameof(path));
            // FileMode.Open throws FileNotFoundException when the file does not exist.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return (T?)Deserialize(fs);
        }
    }
}
