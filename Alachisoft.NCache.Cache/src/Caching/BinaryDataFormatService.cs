using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Clients of the socket server get every value as bytes: binary values as they are, any
    /// other object serialized in the cache's serialization context.
    /// </summary>
    internal class BinaryDataFormatService : IDataFormatService
    {
        private readonly CacheRuntimeContext _context;

        public BinaryDataFormatService(CacheRuntimeContext context)
        {
            _context = context;
        }

        public object GetClientData(object data, ref BitSet flag, IBackingSourceEnvironment backingSourceEnvironment = null)
        {
            if (data == null || data is UserBinaryObject)
                return data;

            byte[] bytes = data as byte[];
            if (bytes == null)
                bytes = CompactBinaryFormatter.ToByteBuffer(data, _context.SerializationContext);
            return UserBinaryObject.CreateUserBinaryObject(bytes, _context.FakeObjectPool);
        }

        /// <summary>The cache keeps a client's bytes as they came.</summary>
        public object GetCacheData(object data, BitSet flag)
        {
            return data;
        }
    }
}
