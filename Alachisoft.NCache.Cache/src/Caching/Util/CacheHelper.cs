using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Topologies;

namespace Alachisoft.NCache.Caching.Util
{
    public static class CacheHelper
    {
        /// <summary>
        /// The items kept on this node: those of the cache beneath the topology when there is one,
        /// else the topology's own.
        /// </summary>
        public static long GetLocalCount(CacheBase cache)
        {
            if (cache == null)
                return 0;
            return cache.InternalCache != null ? cache.InternalCache.Count : cache.Count;
        }

        /// <summary>
        /// The keys an expiration hint makes its item depend on; null, as no hint of this cache
        /// names keys: key dependencies are refused where items come in.
        /// </summary>
        public static object[] GetKeyDependencyTable(ExpirationHint hint)
        {
            return null;
        }

        /// <summary>The keys, with what each dependency watches, an expiration hint makes its item depend on; none, as <see cref="GetKeyDependencyTable"/>.</summary>
        public static KeyDependencyInfo[] GetKeyDependencyInfoTable(ExpirationHint hint)
        {
            return null;
        }
    }
}
