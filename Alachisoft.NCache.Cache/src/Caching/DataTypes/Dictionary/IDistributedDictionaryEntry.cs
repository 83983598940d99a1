namespace Alachisoft.NCache.Caching.DataTypes.Dictionary
{
    /// <summary>
    /// Marks a cache entry that holds the dictionary data type.
    /// </summary>
    public interface IDistributedDictionaryEntry
    {
    }
}
