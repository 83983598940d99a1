using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Common.Pooling;

namespace Alachisoft.NCache.Util
{
    public static partial class MiscUtil
    {
        // The pool managers here hand out new objects and take none back (PoolManager keeps no
        // pool), so a layer done with an entry or a result it took from one simply drops it.

        public static void ReturnEntryToPool(CacheEntry entry, PoolManager poolManager)
        {
        }

        public static void ReturnEntriesToPool(CacheEntry[] entries, PoolManager poolManager)
        {
        }

        public static void ReturnOperationContextToPool(OperationContext context, PoolManager poolManager)
        {
        }

        public static void ReturnCacheInsResultToPool(CacheInsResultWithEntry result, PoolManager poolManager)
        {
        }
    }
}
