namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Where a split-brain log entry goes: <see cref="All"/> to e-mail alerts, the event log and the
    /// cache log, <see cref="EventViewer"/> to the event log and the cache log,
    /// <see cref="CacheLog"/> to the cache log; the other levels the split-brain logger drops.
    /// </summary>
    internal enum LogLevel
    {
        CacheLog,
        EventViewer,
        All,
        Error,
        Warn,
        Fatal
    }
}
