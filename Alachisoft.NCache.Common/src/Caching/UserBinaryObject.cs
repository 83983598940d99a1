using System.Collections.Generic;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Caching
{
    /// <summary>
    /// The bytes of an item's value as the client sent them; the cache stores them without
    /// looking inside.
    /// </summary>
    public class UserBinaryObject : ICompactSerializable
    {
        private byte[] _data;

        protected UserBinaryObject(byte[] data)
        {
            _data = data;
        }

        /// <summary>Rebuilds the object from its JSON form (the persistence store's), the buffers joined.</summary>
        [Newtonsoft.Json.JsonConstructor]
        protected UserBinaryObject(IList<byte[]> dataList) : this(CreateUserBinaryObject(dataList)._data)
        {
        }

        public static UserBinaryObject CreateUserBinaryObject(byte[] data, PoolManager poolManager = null)
        {
            return new UserBinaryObject(data);
        }

        /// <summary>One object of the buffers of a list, joined in order.</summary>
        public static UserBinaryObject CreateUserBinaryObject(ICollection<byte[]> dataList, PoolManager poolManager = null)
        {
            List<byte> joined = new List<byte>();
            foreach (byte[] buffer in dataList)
                joined.AddRange(buffer);
            return new UserBinaryObject(joined.ToArray());
        }

        /// <summary>The bytes as one list of buffers, the shape the client protocol carries.</summary>
        public IList<byte[]> DataList
        {
            get { return new List<byte[]> { _data }; }
        }

        /// <summary>The bytes as an array of buffers, as they travel beside a reply between members.</summary>
        public System.Array Data
        {
            get { return new byte[][] { _data }; }
        }

        /// <summary>The stored array itself, not a copy.</summary>
        public byte[] GetInternalArray()
        {
            return _data;
        }

        public byte[] GetFullObject()
        {
            return _data;
        }

        public void Deserialize(CompactReader reader)
        {
            _data = reader.ReadBytes();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_data);
        }
    }
}
