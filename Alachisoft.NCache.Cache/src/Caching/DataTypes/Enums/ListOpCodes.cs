namespace Alachisoft.NCache.Caching.DataTypes.Enums
{
    /// <summary>
    /// List operations as routed between nodes and replayed on replicas; stored as one byte.
    /// </summary>
    public enum ListOpCodes : byte
    {
        AddWithoutIndex = 1,
        AddWithPivot,
        InsertWithIndex,
        RemoveWithIndex,
        RemoveWithoutIndex,
        BulkIndexRemove,
        GetItem,
        GetBulk,
        Search
    }
}
