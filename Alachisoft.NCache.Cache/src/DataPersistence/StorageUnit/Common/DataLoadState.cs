namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// How far a bucket's data has been loaded from the store.
    /// </summary>
    public enum DataLoadState : byte
    {
        NotInitialized,
        RequiresLoading,
        Loading,
        Loaded,
        NotLoadedDueToIssues,
        Unloaded
    }
}
