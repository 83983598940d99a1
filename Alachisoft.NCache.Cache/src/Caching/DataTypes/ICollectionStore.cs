namespace Alachisoft.NCache.Caching.DataTypes
{
    /// <summary>
    /// Marks a cache entry that holds a collection data type (list, queue, set, dictionary).
    /// </summary>
    public interface ICollectionStore
    {
    }
}
