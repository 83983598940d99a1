namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>A write to the data source that is done after the change, in the background.</summary>
    public class DSWriteBehindOperation
    {
        public DSWriteBehindOperation(CacheRuntimeContext context, object key, DSWriteOperation dsWriteOperation, CacheEntry entry, OpCode opCode,
            string providerName, long delay, string taskId, string source, WriteBehindAsyncProcessor.TaskState state)
        {
            Key = key;
            DsWriteOperation = dsWriteOperation;
            TaskId = taskId;
            Source = source;
            State = state;
        }

        /// <summary>The member the change was made on.</summary>
        public string Source { get; }

        public object Key { get; }

        public DSWriteOperation DsWriteOperation { get; }

        public string TaskId { get; }

        public WriteBehindAsyncProcessor.TaskState State { get; }
    }
}
