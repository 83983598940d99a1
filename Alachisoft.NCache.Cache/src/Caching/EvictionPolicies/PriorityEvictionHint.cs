using System;
using Alachisoft.NCache.Runtime;

namespace Alachisoft.NCache.Caching.EvictionPolicies
{
    /// <summary>Ranks an item for eviction by the priority it was stored with.</summary>
    [Serializable]
    public class PriorityEvictionHint : EvictionHint
    {
        /// <summary>A new hint of the pool (the pool hands out new objects).</summary>
        public static PriorityEvictionHint Create(Common.Pooling.PoolManager poolManager, CacheItemPriority priority)
        {
            return new PriorityEvictionHint(priority);
        }

        public PriorityEvictionHint(CacheItemPriority priority)
        {
            Priority = priority;
        }

        public CacheItemPriority Priority { get; }
    }
}
