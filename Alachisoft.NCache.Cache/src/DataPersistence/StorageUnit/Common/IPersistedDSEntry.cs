namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// An element of a data structure in the form the persistence store keeps it.
    /// </summary>
    public interface IPersistedDSEntry
    {
    }
}
