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
        EntryStorage,
        DistributedStructureStorage,
        DistributedStructureRemoval
    }
}
