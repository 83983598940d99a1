using System.Collections;
using Alachisoft.NCache.Caching.Queries;

namespace Alachisoft.NCache.Caching.Topologies.Local
{
    public partial class IndexedLocalCache
    {
        /// <summary>A local cache made with the cache's continuous-query analyzer.</summary>
        public IndexedLocalCache(IDictionary cacheClasses, CacheBase parentCache, IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context, ActiveQueryAnalyzer activeQueryAnalyzer)
            : this(cacheClasses, parentCache, properties, listener, context)
        {
        }
    }
}
