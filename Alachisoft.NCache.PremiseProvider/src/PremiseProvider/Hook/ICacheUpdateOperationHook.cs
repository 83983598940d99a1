namespace Alachisoft.NCache.PremiseProvider.Hook
{
    /// <summary>
    /// Receives a cache manager's changes (added, updated, removed) through the CacheChanged event.
    /// </summary>
    public interface ICacheUpdateOperationHook
    {
    }
}
