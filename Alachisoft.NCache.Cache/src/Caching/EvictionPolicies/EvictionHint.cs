using System;

namespace Alachisoft.NCache.Caching.EvictionPolicies
{
    /// <summary>
    /// What an eviction policy keeps with an item to rank it for eviction.
    /// </summary>
    [Serializable]
    public abstract class EvictionHint
    {
    }
}
