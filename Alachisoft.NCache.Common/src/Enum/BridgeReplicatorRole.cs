namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>Role of a cache on the bridge: its replicator sends (Active) or holds (Passive).</summary>
    public enum BridgeReplicatorRole
    {
        Active,
        Passive
    }

    /// <summary>Events the bridge raises to a connected cache.</summary>
    public enum BridgeToCacheEventType
    {
        CacheRemovedFromBridge,
        /// <summary>The cache's target was removed from the bridge.</summary>
        CacheRemoval
    }
}
