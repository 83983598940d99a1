/*
 * Serializes values into the layout CompactReader expects. The Write overloads put raw, untagged
 * primitives, and the reader has to read them back in the same order. WriteObject picks a case by
 * runtime type, writes the tag, records the type where the reader has to rebuild one, and recurses
 * into elements, entries and surrogate members. The surrogate table is static and is also searched
 * by the reader, so a surrogate has to be registered on both ends before values of its type can
 * cross.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Alachisoft.NCache.Runtime.Serialization.IO
{
    /// <summary>
    /// Writes primitives in a fixed little-endian layout and whole object graphs through
    /// WriteObject, which tags each value with a CompactTypeCode and, for enums, arrays,
    /// collections, ICompactSerializable objects and objects with a registered surrogate, records
    /// the type so CompactReader can recreate it. Strings and byte arrays may be null in both forms.
    /// </summary>
    public class CompactWriter
    {
        /// <summary>Exceptions travel with their type, message and error code (ExceptionSurrogate).</summary>
        private static readonly ConcurrentDictionary<Type, ISerializationSurrogate> Surrogates = new ConcurrentDictionary<Type, ISerializationSurrogate> { [typeof(Exception)] = new ExceptionSurrogate() };

        /// <summary>
        /// leaveOpen true leaves flushing and closing the stream to its owner.
        /// </summary>
        private readonly BinaryWriter _writer;

        /// <summary>
        /// Objects of <paramref name="type"/>, or of a type derived from it that has no surrogate of
        /// its own, are written as the members the surrogate's GetObjectData fills and read back as
        /// what its SetObjectData returns.
        /// </summary>
        public static void RegisterSurrogate(Type type, ISerializationSurrogate surrogate) => Surrogates[type] = surrogate;

        /// <summary>The surrogate of the nearest registered type, and that type; null when there is none.</summary>
        internal static ISerializationSurrogate FindSurrogate(ref Type type)
        {
            // Walks base classes, not interfaces. With only Exception registered, an
            // InvalidOperationException is tried as InvalidOperationException, then
            // SystemException, then Exception, where the walk stops and type is set to Exception.
            for (Type registered = type; registered != null; registered = registered.BaseType)
            {
                if (Surrogates.TryGetValue(registered, out ISerializationSurrogate surrogate))
                {
                    type = registered;
                    return surrogate;
                }
            }
            return null;
        }

        public CompactWriter(Stream stream)
        {
            _writer = new BinaryWriter(stream, Encoding.UTF8, true);
        }

        public void Write(bool value) => _writer.Write(value);
        public void Write(byte value) => _writer.Write(value);
        public void Write(sbyte value) => _writer.Write(value);
        /// <summary>
        /// A fixed two bytes as UInt16, because BinaryWriter.Write(char) would write UTF-8 of
        /// varying length and throw on a lone surrogate half.
        /// </summary>
        public void Write(char value) => _writer.Write((ushort)value);
        public void Write(short value) => _writer.Write(value);
        public void Write(ushort value) => _writer.Write(value);
        public void Write(int value) => _writer.Write(value);
        public void Write(uint value) => _writer.Write(value);
        public void Write(long value) => _writer.Write(value);
        public void Write(ulong value) => _writer.Write(value);
        public void Write(float value) => _writer.Write(value);
        public void Write(double value) => _writer.Write(value);
        public void Write(decimal value) => _writer.Write(value);
        /// <summary>
        /// ToBinary packs the ticks and the DateTimeKind into one long for FromBinary.
        /// </summary>
        public void Write(DateTime value) => _writer.Write(value.ToBinary());
        public void Write(TimeSpan value) => _writer.Write(value.Ticks);
        public void Write(Guid value) => _writer.Write(value.ToByteArray());

        /// <summary>
        /// A presence flag, then the length-prefixed UTF-8 text.
        /// </summary>
        public void Write(string value)
        {
            // For example null is the single byte 00, and "ab" is 01 02 61 62: the flag, the UTF-8
            // byte count as a 7-bit encoded length, then the bytes.
            _writer.Write(value != null);
            if (value != null)
                _writer.Write(value);
        }

        /// <summary>
        /// The length, -1 for null, then the bytes.
        /// </summary>
        public void Write(byte[] value)
        {
            // For example null is FF FF FF FF, the little-endian -1, and an empty array is 00 00
            // 00 00 with nothing after it.
            _writer.Write(value?.Length ?? -1);
            if (value != null)
                _writer.Write(value);
        }

        public void WriteObject(object graph)
        {
            // Case order matters: ICompactSerializable comes before the collection cases, so such
            // a type writes itself even if it is also a list; byte[] comes before the general
            // array case, and IDictionary before IList.
            switch (graph)
            {
                case null:
                    Write(CompactTypeCode.Null);
                    return;
                case ICompactSerializable compact:
                    Write(CompactTypeCode.Compact);
                    WriteType(graph.GetType());
                    // Serialize runs after the tag and type, so the reader can create the object
                    // before handing it the rest of the stream.
                    compact.Serialize(this);
                    return;
                case System.Enum _:
                    Write(CompactTypeCode.Enum);
                    WriteType(graph.GetType());
                    // The underlying value goes through WriteObject again and so gets its own tag;
                    // an int-based enum ends with the Int32 tag and four bytes.
                    WriteObject(Convert.ChangeType(graph, System.Enum.GetUnderlyingType(graph.GetType())));
                    return;
                case bool v: Write(CompactTypeCode.Boolean); Write(v); return;
                case byte v: Write(CompactTypeCode.Byte); Write(v); return;
                case sbyte v: Write(CompactTypeCode.SByte); Write(v); return;
                case char v: Write(CompactTypeCode.Char); Write(v); return;
                case short v: Write(CompactTypeCode.Int16); Write(v); return;
                case ushort v: Write(CompactTypeCode.UInt16); Write(v); return;
                case int v: Write(CompactTypeCode.Int32); Write(v); return;
                case uint v: Write(CompactTypeCode.UInt32); Write(v); return;
                case long v: Write(CompactTypeCode.Int64); Write(v); return;
                case ulong v: Write(CompactTypeCode.UInt64); Write(v); return;
                case float v: Write(CompactTypeCode.Single); Write(v); return;
                case double v: Write(CompactTypeCode.Double); Write(v); return;
                case decimal v: Write(CompactTypeCode.Decimal); Write(v); return;
                // A raw length-prefixed string with no presence flag, because null was taken by
                // the Null case.
                case string v: Write(CompactTypeCode.String); _writer.Write(v); return;
                case DateTime v: Write(CompactTypeCode.DateTime); Write(v); return;
                case TimeSpan v: Write(CompactTypeCode.TimeSpan); Write(v); return;
                case Guid v: Write(CompactTypeCode.Guid); Write(v); return;
                case byte[] v:
                    Write(CompactTypeCode.ByteArray);
                    Write(v.Length);
                    _writer.Write(v);
                    return;
                case Array array when array.Rank == 1:
                    Write(CompactTypeCode.Array);
                    // Only the element type is recorded and each element is tagged on its own, so
                    // elements of derived types keep their type.
                    WriteType(array.GetType().GetElementType());
                    Write(array.Length);
                    foreach (object item in array)
                        WriteObject(item);
                    return;
                case IDictionary dictionary:
                    Write(CompactTypeCode.Dictionary);
                    // The concrete dictionary type is recorded so the reader can create the same
                    // kind; each entry is written key first, then value.
                    WriteType(graph.GetType());
                    Write(dictionary.Count);
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        WriteObject(entry.Key);
                        WriteObject(entry.Value);
                    }
                    return;
                case IList list:
                    Write(CompactTypeCode.List);
                    WriteType(graph.GetType());
                    Write(list.Count);
                    foreach (object item in list)
                        WriteObject(item);
                    return;
                default:
                    Type surrogateType = graph.GetType();
                    // The surrogate is found and the info filled before any byte of this value is
                    // written, so when either step throws, this value leaves nothing in the
                    // stream.
                    ISerializationSurrogate surrogate = FindSurrogate(ref surrogateType)
                        ?? throw new SerializationException($"Type '{graph.GetType().FullName}' cannot be written by the compact writer.");
                    SerializationInfo info = new SerializationInfo(surrogateType, new FormatterConverter());
                    surrogate.GetObjectData(graph, info, default);
                    Write(CompactTypeCode.Surrogate);
                    // The registered type found above is recorded, not the object's own type, and
                    // the reader starts its own surrogate search from it.
                    WriteType(surrogateType);
                    Write(info.MemberCount);
                    foreach (SerializationEntry entry in info)
                    {
                        // Member names go as raw strings with no presence flag, which is how the
                        // reader reads them.
                        _writer.Write(entry.Name);
                        WriteObject(entry.Value);
                    }
                    return;
            }
        }

        private void Write(CompactTypeCode code) => _writer.Write((byte)code);

        /// <summary>
        /// The type's full name and its assembly's full name, the pair a SerializationBinder takes.
        /// </summary>
        private void WriteType(Type type)
        {
            _writer.Write(type.FullName);
            _writer.Write(type.Assembly.FullName);
        }
    }
}
