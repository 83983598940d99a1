using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Caching
{
    /// <summary>Raised on the cache's nodes for a notification one of them sent.</summary>
    public delegate void CustomNotificationCallback(object notifId, object data, EventContext eventContext);

    /// <summary>Raised when a node joins the cache's cluster.</summary>
    public delegate void MemberJoinedCallback(object clusterAddress, object serverAddress, bool reconnecting, EventContext eventContext);

    /// <summary>Raised when a node leaves the cache's cluster.</summary>
    public delegate void MemberLeftCallback(object clusterAddress, object serverAddress, EventContext eventContext);

    /// <summary>What the bridge's queue asks of the cache that stores its operations.</summary>
    public partial class Cache
    {
        public event CustomNotificationCallback CustomNotif;

        /// <summary>Raised by a clustered cache's membership; these caches have no cluster, so no node joins or leaves.</summary>
        public event MemberJoinedCallback MemberJoined;

        public event MemberLeftCallback MemberLeft;

        /// <summary>Whether the cache is the passive target of its bridge, as its runtime context holds it too.</summary>
        public bool IsBridgeTargetCache { get; set; }

        /// <summary>The id the cache's metrics are published under.</summary>
        public string MonitoringId
        {
            get { return Name + ":" + System.Diagnostics.Process.GetCurrentProcess().Id; }
        }

        /// <summary>The running cache's log.</summary>
        public ILogger NCacheLog
        {
            get { return _context.NCacheLog; }
        }

        public void Stop(bool isGracefulShutdown)
        {
            Stop();
        }

        /// <summary>Walks the cache's items: keys with their stored values.</summary>
        public IEnumerator GetEnumerator()
        {
            List<string> keys = new List<string>();
            EnumerationPointer pointer = new EnumerationPointer();
            OperationContext context = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
            while (true)
            {
                EnumerationDataChunk chunk = GetNextChunk(pointer, context);
                if (chunk == null) break;
                if (chunk.Data != null) keys.AddRange(chunk.Data);
                if (chunk.IsLastChunk || chunk.Pointer == null || chunk.Pointer.HasFinished) break;
                pointer = chunk.Pointer;
            }
            return GetBulk(keys.ToArray(), new BitSet(), null, context).GetEnumerator();
        }

        /// <summary>
        /// The first member of a cache's cluster coordinates it; a cache on one node is that member.
        /// </summary>
        public bool IsCoordinator
        {
            get { return _context.CacheImpl == null || _context.CacheImpl.IsCoordinator; }
        }

        /// <summary>Stores a value over whatever the key held; bytes are kept as the cache keeps a client's.</summary>
        /// <returns>The version of the item now stored.</returns>
        public ulong Insert(object key, object value)
        {
            CheckKey(key);
            if (value is byte[] bytes) value = UserBinaryObject.CreateUserBinaryObject(bytes);
            return Insert(key, NewEntry(value, null, null), null, 0, LockAccessType.IGNORE_LOCK,
                new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));
        }

        public CompressedValueEntry Remove(object key, OperationContext operationContext)
        {
            return Remove(key, null, null, null, 0, LockAccessType.IGNORE_LOCK, null, operationContext);
        }

        public void Clear(OperationContext operationContext)
        {
            Clear(null, null, operationContext);
        }

        /// <summary>Empties the cache's own store (a client cache's copies; nothing reaches the cache behind it).</summary>
        public void Clear()
        {
            Clear(new OperationContext(OperationContextFieldName.IgnoreCacheSizeLimits, true));
        }

        /// <summary>The local store the cache keeps its items in (a client cache's copies).</summary>
        public Topologies.Local.IndexedLocalCache IndexedLocalCache
        {
            get { return _context.CacheImpl.InternalCache as Topologies.Local.IndexedLocalCache; }
        }

        /// <summary>Sends a notification to the cache's nodes: with no cluster, this node alone.</summary>
        public void SendNotification(object notifId, object data)
        {
            CheckRunning();
            CustomNotificationCallback callback = CustomNotif;
            if (callback != null) callback(notifId, data, new EventContext());
        }
    }
}
