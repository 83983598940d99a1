namespace Alachisoft.NCache.Runtime.DataPersistence
{
    /// <summary>
    /// The write a persistence store applies for an entry. Insert is the name the stores read for
    /// the Add the cache sets.
    /// </summary>
    public enum StoreOperationType
    {
        Add,
        Insert = Add,
        AddIfNotExists,
        Update,
        Upsert,
        Remove
    }
}
