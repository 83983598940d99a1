/*
 * Turns the bytes of a CompactWriter back into values. The untagged Read methods mirror the
 * writer's Write overloads one for one, so a caller must read in exactly the order it wrote, since
 * nothing in the stream marks where a field ends. ReadObject reads a one-byte tag and dispatches
 * on it, recursing for elements, entries and members. Recorded types go through ReadType, which
 * tries the binder, then a process-wide cache, then FindType. CreateInstance makes containers and
 * compact objects before they are filled.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace Alachisoft.NCache.Runtime.Serialization.IO
{
    /// <summary>
    /// Reads what CompactWriter wrote, in the same order. Recorded types are resolved through the
    /// binder when one is given, otherwise by name among the loaded and loadable assemblies.
    /// </summary>
    public class CompactReader
    {
        /// <summary>
        /// Shared by every reader and thread and keyed by "typeName, assemblyName". It holds only
        /// names the binder did not bind, and a name that failed to resolve is never stored, so it
        /// is tried again next time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> ResolvedTypes = new ConcurrentDictionary<string, Type>();

        private readonly BinaryReader _reader;
        private readonly SerializationBinder _binder;

        public CompactReader(Stream stream) : this(stream, null)
        {
        }

        public CompactReader(Stream stream, SerializationBinder binder)
        {
            // UTF-8 matches the writer's encoding of length-prefixed strings; leaveOpen true
            // leaves the stream usable by its owner.
            _reader = new BinaryReader(stream, Encoding.UTF8, true);
            _binder = binder;
        }

        public bool ReadBoolean() => _reader.ReadBoolean();
        public byte ReadByte() => _reader.ReadByte();
        public sbyte ReadSByte() => _reader.ReadSByte();
        /// <summary>
        /// The writer stores a char as a fixed two-byte UInt16; BinaryReader.ReadChar would decode
        /// UTF-8 instead and take one to three bytes, putting the stream out of step.
        /// </summary>
        public char ReadChar() => (char)_reader.ReadUInt16();
        public short ReadInt16() => _reader.ReadInt16();
        public ushort ReadUInt16() => _reader.ReadUInt16();
        public int ReadInt32() => _reader.ReadInt32();
        public uint ReadUInt32() => _reader.ReadUInt32();
        public long ReadInt64() => _reader.ReadInt64();
        public ulong ReadUInt64() => _reader.ReadUInt64();
        public float ReadSingle() => _reader.ReadSingle();
        public double ReadDouble() => _reader.ReadDouble();
        public decimal ReadDecimal() => _reader.ReadDecimal();
        /// <summary>
        /// FromBinary undoes the writer's ToBinary, so the DateTimeKind survives; a Local value
        /// comes back in this machine's time zone.
        /// </summary>
        public DateTime ReadDateTime() => DateTime.FromBinary(_reader.ReadInt64());
        public TimeSpan ReadTimeSpan() => new TimeSpan(_reader.ReadInt64());
        public Guid ReadGuid() => new Guid(_reader.ReadBytes(16));

        /// <summary>
        /// A presence byte comes first, as Write(string) puts it: false gives null and nothing more
        /// is read.
        /// </summary>
        public string ReadString() => _reader.ReadBoolean() ? _reader.ReadString() : null;

        public byte[] ReadBytes()
        {
            // A length of -1 marks null, and so does any other negative length, while 0 gives an
            // empty array.
            int length = _reader.ReadInt32();
            return length < 0 ? null : ReadExactly(length);
        }

        /// <summary>
        /// The cast unboxes, so T must be the recorded type itself: an Int32 value read as long
        /// throws InvalidCastException.
        /// </summary>
        public T ReadObjectAs<T>() => (T)ReadObject();

        public object ReadObject()
        {
            CompactTypeCode code = (CompactTypeCode)_reader.ReadByte();
            switch (code)
            {
                case CompactTypeCode.Null: return null;
                case CompactTypeCode.Boolean: return ReadBoolean();
                case CompactTypeCode.Byte: return ReadByte();
                case CompactTypeCode.SByte: return ReadSByte();
                case CompactTypeCode.Char: return ReadChar();
                case CompactTypeCode.Int16: return ReadInt16();
                case CompactTypeCode.UInt16: return ReadUInt16();
                case CompactTypeCode.Int32: return ReadInt32();
                case CompactTypeCode.UInt32: return ReadUInt32();
                case CompactTypeCode.Int64: return ReadInt64();
                case CompactTypeCode.UInt64: return ReadUInt64();
                case CompactTypeCode.Single: return ReadSingle();
                case CompactTypeCode.Double: return ReadDouble();
                case CompactTypeCode.Decimal: return ReadDecimal();
                // No presence byte here, unlike ReadString, because a null string was written
                // under the Null tag.
                case CompactTypeCode.String: return _reader.ReadString();
                case CompactTypeCode.DateTime: return ReadDateTime();
                case CompactTypeCode.TimeSpan: return ReadTimeSpan();
                case CompactTypeCode.Guid: return ReadGuid();
                case CompactTypeCode.ByteArray: return ReadExactly(_reader.ReadInt32());
                case CompactTypeCode.Enum:
                    {
                        // The enum type comes first, then its underlying value as a nested tagged
                        // value; a byte-based enum ends with the Byte tag and one byte, which
                        // ToObject turns back into the enum.
                        Type enumType = ReadType();
                        return System.Enum.ToObject(enumType, ReadObject());
                    }
                case CompactTypeCode.Array:
                    {
                        // Only the element type is recorded and each element carries its own tag,
                        // so an object[] holding an int and a string gets both back with their
                        // types.
                        Type elementType = ReadType();
                        Array array = Array.CreateInstance(elementType, _reader.ReadInt32());
                        for (int i = 0; i < array.Length; i++)
                            array.SetValue(ReadObject(), i);
                        return array;
                    }
                case CompactTypeCode.Dictionary:
                    {
                        // The recorded type is the concrete collection, checked to implement
                        // IDictionary and created empty before the entries are read.
                        IDictionary dictionary = (IDictionary)CreateInstance(ReadType(), typeof(IDictionary));
                        int count = _reader.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            object key = ReadObject();
                            // The key is read before the value, as the writer wrote them; indexer
                            // assignment lets a repeated key overwrite the earlier value rather
                            // than throw.
                            dictionary[key] = ReadObject();
                        }
                        return dictionary;
                    }
                case CompactTypeCode.List:
                    {
                        IList list = (IList)CreateInstance(ReadType(), typeof(IList));
                        int count = _reader.ReadInt32();
                        for (int i = 0; i < count; i++)
                            list.Add(ReadObject());
                        return list;
                    }
                case CompactTypeCode.Compact:
                    {
                        // The object is created first and then reads its own fields from this
                        // reader, so its Deserialize must read what its Serialize wrote, in the
                        // same order.
                        ICompactSerializable compact = (ICompactSerializable)CreateInstance(ReadType(), typeof(ICompactSerializable));
                        compact.Deserialize(this);
                        return compact;
                    }
                case CompactTypeCode.Surrogate:
                    {
                        // The recorded type is the registered one the writer found, not the
                        // object's own; FindSurrogate here may move it further up to a base that
                        // is registered on this end.
                        Type type = ReadType();
                        ISerializationSurrogate surrogate = CompactWriter.FindSurrogate(ref type)
                            ?? throw new SerializationException($"Type '{type.FullName}' has no registered surrogate.");
                        SerializationInfo info = new SerializationInfo(type, new FormatterConverter());
                        int count = _reader.ReadInt32();
                        for (int i = 0; i < count; i++)
                            info.AddValue(_reader.ReadString(), ReadObject());
                        // The object is made without running a constructor and handed to the
                        // surrogate; whatever SetObjectData returns is the result.
                        return surrogate.SetObjectData(RuntimeHelpers.GetUninitializedObject(type), info, default, null);
                    }
                default:
                    throw new SerializationException($"Unknown compact type code {(byte)code}.");
            }
        }

        private byte[] ReadExactly(int length)
        {
            // BinaryReader.ReadBytes returns fewer bytes at the end of the stream instead of
            // failing; this turns a short read into an exception.
            byte[] bytes = _reader.ReadBytes(length);
            if (bytes.Length != length)
                throw new EndOfStreamException();
            return bytes;
        }

        private Type ReadType()
        {
            string typeName = _reader.ReadString();
            string assemblyName = _reader.ReadString();

            // A binder's answer is used as it is and never cached; a null answer falls through to
            // the lookup by name.
            Type type = _binder?.BindToType(assemblyName, typeName);
            if (type != null)
                return type;

            string key = typeName + ", " + assemblyName;
            // Two threads may resolve the same name at once; both store the same Type, and the
            // later write replaces the earlier one.
            if (!ResolvedTypes.TryGetValue(key, out type))
            {
                type = FindType(typeName, assemblyName);
                if (type == null)
                    throw new SerializationException($"Type '{typeName}' from '{assemblyName}' could not be found.");
                ResolvedTypes[key] = type;
            }
            return type;
        }

        /// <summary>
        /// Tries the exact assembly first, then any loaded assembly of the same simple name, so a
        /// differing version still binds, then the core library of this end.
        /// </summary>
        internal static Type FindType(string typeName, string assemblyName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName, false);
            if (type != null)
                return type;

            string simpleName = new AssemblyName(assemblyName).Name;
            // Last, the type as this end's core library has it: the writer's core library may be
            // named otherwise (System.Private.CoreLib, mscorlib).
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name == simpleName)
                .Select(a => a.GetType(typeName, false))
                .FirstOrDefault(t => t != null) ?? Type.GetType(typeName, false);
        }

        /// <summary>
        /// Uses a parameterless constructor, public or not, when the type has one; otherwise the
        /// object is created without running a constructor, and Deserialize fills it.
        /// </summary>
        private static object CreateInstance(Type type, Type expected)
        {
            if (!expected.IsAssignableFrom(type))
                throw new SerializationException($"Type '{type.FullName}' is not {expected.Name}.");

            // Value types usually expose no parameterless ConstructorInfo, yet Activator can still
            // create them as a zeroed default, so only reference types that have no such
            // constructor skip it.
            ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (constructor == null && !type.IsValueType)
                return RuntimeHelpers.GetUninitializedObject(type);
            return Activator.CreateInstance(type, true);
        }
    }
}
