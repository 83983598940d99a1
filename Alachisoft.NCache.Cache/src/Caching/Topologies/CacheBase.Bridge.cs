using System;
using System.Collections;
using Alachisoft.NCache.Caching.DataTypes.Collection;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Locking;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>What a cache's bridge replicator asks of the topology it replicates.</summary>
    public abstract partial class CacheBase
    {
        private readonly string _bridgeSourceCacheId = Guid.NewGuid().ToString();

        /// <summary>The id this run of the cache is known by to its bridge.</summary>
        public virtual string BridgeSourceCacheId
        {
            get { return _bridgeSourceCacheId; }
        }

        /// <summary>
        /// Hands the operations a stopping replicator still holds to the member that replicates
        /// next. A cache with no other member has none to hand them to: they are logged, not sent.
        /// </summary>
        public virtual void NotifyBridgeReplicatorOperation(ArrayList operations)
        {
            if (NCacheLog != null)
                NCacheLog.Warn("CacheBase.NotifyBridgeReplicatorOperation", operations.Count + " bridge operations are not replicated: no other member takes over the replication.");
        }

        /// <summary>The items: keys with their entries.</summary>
        public virtual IDictionaryEnumerator GetEnumerator()
        {
            OperationContext context = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
            Hashtable items = new Hashtable();
            EnumerationPointer pointer = new EnumerationPointer();
            while (true)
            {
                EnumerationDataChunk chunk = GetNextChunk(pointer, context);
                if (chunk == null) break;
                if (chunk.Data != null)
                {
                    foreach (string key in chunk.Data)
                    {
                        ulong version = 0;
                        object lockId = null;
                        DateTime lockDate = DateTime.Now;
                        CacheEntry entry = Get(key, ref version, ref lockId, ref lockDate, null, LockAccessType.IGNORE_LOCK, context);
                        if (entry != null) items[key] = entry;
                    }
                }
                if (chunk.IsLastChunk || chunk.Pointer == null || chunk.Pointer.HasFinished) break;
                pointer = chunk.Pointer;
            }
            return items.GetEnumerator();
        }

        /// <summary>A collection's entry and items, for state transfer; null when the key holds no collection.</summary>
        public virtual CollectionState GetCollectionState(string key, OperationContext operationContext)
        {
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.Now;
            CollectionEntry entry = Get(key, ref version, ref lockId, ref lockDate, null, LockAccessType.IGNORE_LOCK, operationContext) as CollectionEntry;
            if (entry == null) return null;
            lock (entry)
            {
                return entry.GetCollectionState(key, operationContext);
            }
        }
    }
}
