namespace Alachisoft.NCache.Caching.CacheSynchronization
{
    /// <summary>Makes the sync caches a client cache reaches the caches behind it through.</summary>
    public interface ISyncFactory
    {
    }
}
