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
    }
}
