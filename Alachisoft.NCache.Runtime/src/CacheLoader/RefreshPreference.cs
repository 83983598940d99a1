namespace Alachisoft.NCache.Runtime.CacheLoader
{
    /// <summary>
    /// When a dataset due for refresh is refreshed.
    /// </summary>
    public enum RefreshPreference
    {
        RefreshNow,
        RefreshOnNextTimeOfDay
    }
}
