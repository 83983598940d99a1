namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// What a logged operation did to a cache item. The store keeps an added or updated item the
    /// same way, over what it had, so Add and Update are InsertOrAdd under the operation log's names.
    /// </summary>
    public enum CacheItemOpType : byte
    {
        InsertOrAdd,
        Delete,
        Add = InsertOrAdd,
        Update = InsertOrAdd
    }
}
