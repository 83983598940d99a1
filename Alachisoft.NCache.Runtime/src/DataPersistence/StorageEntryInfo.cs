namespace Alachisoft.NCache.Runtime.DataPersistence
{
    /// <summary>
    /// One value to store and the operation the store is asked to apply with it.
    /// </summary>
    public class StorageEntryInfo
    {
        public string Data { get; set; }

        public StoreOperationType StoreOperationType { get; set; }
    }
}
