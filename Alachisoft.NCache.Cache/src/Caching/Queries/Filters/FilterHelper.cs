using System.Text;
using Alachisoft.NCache.Caching.Topologies.Local;

namespace Alachisoft.NCache.Caching.Queries.Filters
{
    /// <summary>
    /// Bucket lookups for code that holds a key but no cache.
    /// </summary>
    public static class FilterHelper
    {
        /// <summary>The bucket the cache keeps the key in: the same hash as HashedLocalCache.GetBucketId.</summary>
        public static int GetBucketID(string key)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(key))
            {
                hash ^= b;
                hash *= 16777619;
            }
            return (int)(hash % HashedLocalCache.MaxBuckets);
        }
    }
}
