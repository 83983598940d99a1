namespace Alachisoft.NCache.Caching.CacheLoader
{
    /// <summary>Told when the loader service, once unreachable, runs again.</summary>
    public interface IServiceEventListener
    {
        void OnServiceConnected();
    }
}
