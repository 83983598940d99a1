using System;
using Alachisoft.NCache.Runtime;

namespace Alachisoft.NCache.Caching.EvictionPolicies
{
    /// <summary>Ranks an item for eviction by the priority it was stored with.</summary>
    [Serializable]
    public class PriorityEvictionHint : EvictionHint
    {
        public PriorityEvictionHint(CacheItemPriority priority)
        {
            Priority = priority;
        }

        public CacheItemPriority Priority { get; }
    }
}
