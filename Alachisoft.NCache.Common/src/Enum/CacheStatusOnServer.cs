namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>How a node holds a cache: not at all, as a local cache, or as a clustered one; and whether it runs.</summary>
    public enum CacheStatusOnServer
    {
        notRegistered,
        localCache,
        clusteredCache,
        Running,
        Stopped,
        STOPPED = Stopped
    }
}
