namespace Alachisoft.NCache.Caching.CacheSynchronization
{
    /// <summary>Whether the item a client cache keeps a copy of changed in the cache behind it.</summary>
    public enum DependencyStatus
    {
        UnChanged,
        Changed
    }
}
