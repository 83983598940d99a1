using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>The writes of the items' changes to the data source behind the cache, after the changes are made.</summary>
    internal abstract partial class ClusterCacheBase
    {
        /// <summary>
        /// Whether this member raises the item events of an operation another member sent it: the
        /// member that holds the partition does; a replica replaying the operations does not.
        /// </summary>
        protected bool NotifyEvent
        {
            get { return !OperationContext.IsReplicationOperation; }
        }

        /// <summary>Has the change of one item written to the data source, as <see cref="AddWriteBehindTask(Address, Hashtable, Notifications, string, OpCode, WriteBehindAsyncProcessor.TaskState)"/>.</summary>
        protected void AddWriteBehindTask(Address source, string key, CacheEntry entry, string taskId, OpCode opCode, WriteBehindAsyncProcessor.TaskState state, OperationContext operationContext)
        {
            Hashtable entries = new Hashtable();
            entries[key] = entry;
            AddWriteBehindTask(source, entries, null, taskId, opCode, state, operationContext);
        }

        /// <summary>
        /// Has the changes of the entries (by key) written to the data source in the background,
        /// each through the provider its entry names. The member that holds the partition writes
        /// them; the replica keeps its copies (states Enqueue, NotStarted, Started, ReplicaTask)
        /// until it takes the partition over.
        /// </summary>
        protected void AddWriteBehindTask(Address source, Hashtable entries, Notifications notification, string taskId, OpCode opCode, WriteBehindAsyncProcessor.TaskState state)
        {
            AddWriteBehindTask(source, entries, notification, taskId, opCode, state, new OperationContext());
        }

        private void AddWriteBehindTask(Address source, Hashtable entries, Notifications notification, string taskId, OpCode opCode, WriteBehindAsyncProcessor.TaskState state, OperationContext operationContext)
        {
            if (Context.DsMgr == null || !Context.DsMgr.IsWriteBehindEnabled)
                throw new OperationFailedException("Cache '" + Name + "' has no data source to write behind to.");

            List<DSWriteBehindOperation> operations = new List<DSWriteBehindOperation>();
            foreach (DictionaryEntry item in entries)
            {
                CacheEntry entry = (CacheEntry)item.Value;
                DSWriteOperation write = new DSWriteOperation(Context, item.Key, entry, opCode, entry.ProviderName, operationContext);
                operations.Add(new DSWriteBehindOperation(Context, item.Key, write, entry, opCode, entry.ProviderName, 0, taskId, source?.ToString(), state));
            }
            Context.DsMgr._writeBehindAsyncProcess.Enqueue(operations);
        }
    }
}
