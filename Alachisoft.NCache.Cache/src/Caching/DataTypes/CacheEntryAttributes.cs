namespace Alachisoft.NCache.Caching.DataTypes
{
    /// <summary>
    /// Property names of a data type entry in the persistence store's JSON.
    /// </summary>
    public enum CacheEntryAttributes
    {
        Version,
        CacheCounter,
        Value
    }
}
