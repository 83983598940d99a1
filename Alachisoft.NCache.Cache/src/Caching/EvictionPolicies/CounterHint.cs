using System;

namespace Alachisoft.NCache.Caching.EvictionPolicies
{
    /// <summary>Ranks an item for eviction by how often it was used.</summary>
    [Serializable]
    public class CounterHint : EvictionHint
    {
        public long Count { get; set; }
    }
}
