namespace Alachisoft.NCache.Caching.DataTypes
{
    /// <summary>
    /// Marks a cache entry that holds the counter data type.
    /// </summary>
    public interface ICounterEntry
    {
    }
}
