namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// What a logged data structure operation writes to the store.
    /// </summary>
    internal enum DSPersistenceOperationType : byte
    {
        Create,
        Update,
        Remove,
        // The operations' names for the same kinds, which the data structure persister switches on.
        EntryStorage = Update,
        DistributedStructureStorage = Create,
        DistributedStructureRemoval = Remove
    }
}
