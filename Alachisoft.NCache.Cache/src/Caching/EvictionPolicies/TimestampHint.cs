using System;

namespace Alachisoft.NCache.Caching.EvictionPolicies
{
    /// <summary>Ranks an item for eviction by when it was last used.</summary>
    [Serializable]
    public class TimestampHint : EvictionHint
    {
        public DateTime TimeStamp { get; set; } = DateTime.UtcNow;
    }
}
