using Alachisoft.NCache.Common.Pooling;

namespace Alachisoft.NCache.Common.Caching
{
    /// <summary>
    /// The bytes of a data structure element's value, held in one buffer.
    /// </summary>
    public class SmallUserBinaryObject : UserBinaryObject
    {
        protected SmallUserBinaryObject(byte[] data) : base(data)
        {
        }

        public static new SmallUserBinaryObject CreateUserBinaryObject(byte[] data, PoolManager poolManager = null)
        {
            return new SmallUserBinaryObject(data);
        }
    }
}
