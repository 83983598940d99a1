namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// What a logged operation did to a cache item.
    /// </summary>
    public enum CacheItemOpType : byte
    {
        Add,
        Update,
        Delete,
        InsertOrAdd
    }
}
