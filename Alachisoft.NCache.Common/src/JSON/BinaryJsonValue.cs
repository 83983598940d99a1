using System;
using System.Text;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Common.JSON
{
    /// <summary>
    /// A data structure value held as bytes; two values are equal when their bytes are.
    /// </summary>
    public class BinaryJsonValue : ExtendedJsonValueBase
    {
        /// <summary>Object header and array header of the held bytes.</summary>
        private const int Overhead = 48;

        private UserBinaryObject _value;
        private int _size;
        private int _inMemorySize;

        public BinaryJsonValue(UserBinaryObject value)
        {
            _value = value;
            _size = Bytes.Length;
            _inMemorySize = _size + Overhead;
        }

        /// <summary>The value as the persistence store's JSON carries it (<see cref="JsonBytes"/>).</summary>
        [JsonConstructor]
        private BinaryJsonValue(byte[] bytes)
            : this(UserBinaryObject.CreateUserBinaryObject(bytes ?? Array.Empty<byte>()))
        {
        }

        [JsonProperty("bytes")]
        private byte[] JsonBytes
        {
            get { return Bytes; }
        }

        /// <summary>A value that stands for another and keeps the sizes that one was counted with.</summary>
        internal BinaryJsonValue(UserBinaryObject value, int size, int inMemorySize)
        {
            _value = value;
            _size = size;
            _inMemorySize = inMemorySize;
        }

        private byte[] Bytes
        {
            get { return _value.GetFullObject() ?? Array.Empty<byte>(); }
        }

        /// <summary>The flag the client serialized the value with; null for values it did not write.</summary>
        public int? Flag { get; set; }

        public override JsonValueType JsonType
        {
            get { return JsonValueType.Binary; }
        }

        public override int Size
        {
            get { return _size; }
        }

        public override int InMemorySize
        {
            get { return _inMemorySize; }
        }

        public override string ToJson()
        {
            return Encoding.UTF8.GetString(Bytes);
        }

        public override UserBinaryObject ToUserBinaryObject()
        {
            return _value;
        }

        /// <summary>Distinct for distinct bytes, as the persistence store keys a set's members by this text.</summary>
        public override string ToString()
        {
            return Convert.ToBase64String(Bytes);
        }

        public override bool Equals(object obj)
        {
            BinaryJsonValue other = obj as BinaryJsonValue;
            return other != null && Bytes.AsSpan().SequenceEqual(other.Bytes);
        }

        public override int GetHashCode()
        {
            HashCode hash = new HashCode();
            hash.AddBytes(Bytes);
            return hash.ToHashCode();
        }

        public override void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_value);
            writer.Write(_size);
            writer.Write(_inMemorySize);
            writer.Write(Id);
            writer.WriteObject(Flag);
        }

        public override void Deserialize(CompactReader reader)
        {
            _value = (UserBinaryObject)reader.ReadObject();
            _size = reader.ReadInt32();
            _inMemorySize = reader.ReadInt32();
            Id = reader.ReadInt32();
            Flag = (int?)reader.ReadObject();
        }
    }
}
