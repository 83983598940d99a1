namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>Writes the cache's changes to the data source behind it, after the changes are made.</summary>
    internal class WriteBehindAsyncProcessor
    {
        /// <summary>Where a write-behind task stands.</summary>
        public enum TaskState
        {
            Execute,
            /// <summary>Queued again, to be retried, after a write through failed for a while.</summary>
            AddedInSecondaryQueue
        }
    }
}
