namespace Alachisoft.NCache.Caching.DataTypes
{
    /// <summary>
    /// Marks a cache entry that holds the list data type.
    /// </summary>
    public interface IListEntry
    {
    }
}
