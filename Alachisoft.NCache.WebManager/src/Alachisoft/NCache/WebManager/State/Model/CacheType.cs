namespace Alachisoft.NCache.WebManager.State.Model
{
    /// <summary>
    /// The kind of a remembered cache or bridge; picks its row in the state store's cache_type table.
    /// </summary>
    public enum CacheType
    {
        Local,
        Clustered,
        Client,
        Bridge
    }
}
