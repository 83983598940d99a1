namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>
    /// Progress of a cache startup loader or of one of its datasets.
    /// </summary>
    public enum LoaderStatus
    {
        NotStarted,
        Assigned,
        InProgress,
        Completed,
        Failed,
        Interrupted,
        Stopped
    }
}
