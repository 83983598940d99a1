namespace Alachisoft.NCache.Caching.DataTypes
{
    /// <summary>
    /// Marks a cache entry that holds the queue data type.
    /// </summary>
    public interface IQueueEntry
    {
    }
}
