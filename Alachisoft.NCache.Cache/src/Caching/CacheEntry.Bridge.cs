using System.Collections;
using Alachisoft.NCache.Caching.EvictionPolicies;

namespace Alachisoft.NCache.Caching
{
    /// <summary>What a bridge's target cache reads of an entry it stores.</summary>
    public partial class CacheEntry : CacheItemBase
    {
        /// <summary>What ranks the item for eviction; null when no policy ranks it.</summary>
        public EvictionHint EvictionHint { get; set; }

        /// <summary>The item's query attributes (tags, named tags, indexed values); null when it has none.</summary>
        public Hashtable QueryInfo { get; set; }

        /// <summary>Forgets a size given before, so that the value's own size counts from now on.</summary>
        public void UpdateActualDataLength()
        {
            _dataSize = -1;
        }
    }
}
