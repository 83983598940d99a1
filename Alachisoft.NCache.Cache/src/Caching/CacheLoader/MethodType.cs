namespace Alachisoft.NCache.Caching.CacheLoader
{
    /// <summary>
    /// The calls a cache makes on the loader service. The startup loader names some calls by
    /// other names; each such name is the same call.
    /// </summary>
    public enum MethodType
    {
        StartLoader,
        StopLoader,
        TaskCompletedStatus,
        ServiceRunning,
        GetRefreshedHints,
        RegisterLoader = StartLoader,
        GetLoaderStatus = TaskCompletedStatus,
        IsLoaderServerFree = ServiceRunning,
        GetRefreshedDatasets = GetRefreshedHints
    }
}
