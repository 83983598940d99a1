using Alachisoft.NCache.Common.Pooling;

namespace Alachisoft.NCache.Caching
{
    public static class CompressedValueEntryFactory
    {
        /// <summary>A new, empty value entry; the pool managers here keep no pool to take one from.</summary>
        public static CompressedValueEntry CreateCompressedCacheEntry(PoolManager poolManager)
        {
            return new CompressedValueEntry();
        }
    }
}
