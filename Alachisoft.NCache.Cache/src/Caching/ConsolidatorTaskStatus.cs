namespace Alachisoft.NCache.Caching
{
    /// <summary>How the consolidator's last merge task ended.</summary>
    internal enum ConsolidatorTaskStatus
    {
        None,
        Success,
        Failure,
        Failed
    }
}
