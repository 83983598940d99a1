namespace Alachisoft.NCache.Runtime.CacheManagement
{
    /// <summary>
    /// Whether a cache runs on at least one of its nodes.
    /// </summary>
    public enum CacheStatus
    {
        Stopped,
        Running
    }
}
