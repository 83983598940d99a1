using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>
    /// Writes the cache's changes to the data source behind it, after the changes are made. The
    /// member that holds a partition writes its changes; its replica keeps, by that member, the
    /// latest change of each key, and writes them when it takes the partition over.
    /// </summary>
    public class WriteBehindAsyncProcessor
    {
        /// <summary>Where a write-behind task stands.</summary>
        public enum TaskState
        {
            Execute,
            /// <summary>Queued again, to be retried, after a write through failed for a while.</summary>
            AddedInSecondaryQueue,
            Enqueue,
            Pending,
            Started,
            NotStarted,
            Ended,
            PrimaryTask,
            ReplicaTask,
            ReadyForExecution,
            Failed
        }

        private readonly DatasourceMgr _dsMgr;
        private readonly CacheRuntimeContext _context;
        private readonly Dictionary<string, Dictionary<object, DSWriteBehindOperation>> _waiting = new Dictionary<string, Dictionary<object, DSWriteBehindOperation>>();

        internal WriteBehindAsyncProcessor(DatasourceMgr dsMgr, CacheRuntimeContext context)
        {
            _dsMgr = dsMgr;
            _context = context;
        }

        /// <summary>The states a replica's copy of a task is given.</summary>
        private static bool IsReplicaCopy(TaskState state)
        {
            return state == TaskState.Enqueue || state == TaskState.NotStarted || state == TaskState.Started || state == TaskState.ReplicaTask;
        }

        /// <summary>Writes the tasks of this member; a replica's copies wait under the member they came from.</summary>
        internal void Enqueue(IEnumerable<DSWriteBehindOperation> operations)
        {
            List<DSWriteBehindOperation> run = new List<DSWriteBehindOperation>();
            lock (_waiting)
            {
                foreach (DSWriteBehindOperation operation in operations)
                {
                    if (!IsReplicaCopy(operation.State))
                    {
                        run.Add(operation);
                        continue;
                    }
                    string source = operation.Source ?? string.Empty;
                    Dictionary<object, DSWriteBehindOperation> byKey;
                    if (!_waiting.TryGetValue(source, out byKey))
                        _waiting[source] = byKey = new Dictionary<object, DSWriteBehindOperation>();
                    byKey[operation.Key] = operation;
                }
            }
            if (run.Count > 0)
                _dsMgr.WriteBehind(run);
        }

        /// <summary>Writes the waiting changes of the member <paramref name="source"/>, which this member takes over from.</summary>
        public void StartExecutionOfTasksForSource(string source, bool sourceLeft)
        {
            Dictionary<object, DSWriteBehindOperation> byKey;
            lock (_waiting)
            {
                if (!_waiting.TryGetValue(source, out byKey))
                    return;
                _waiting.Remove(source);
            }
            _dsMgr.WriteBehind(byKey.Values);
        }

        /// <summary>Logs the changes waiting here, by the member they came from.</summary>
        public void GetCacheLogs()
        {
            lock (_waiting)
            {
                foreach (KeyValuePair<string, Dictionary<object, DSWriteBehindOperation>> source in _waiting)
                    _context.NCacheLog?.Info("WriteBehindAsyncProcessor", source.Value.Count + " write-behind changes of " + source.Key + " wait here.");
            }
        }
    }
}
