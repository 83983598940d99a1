using System;
using System.Collections;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.DataTypes.Collection;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Locking;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// What a bridge's target-side handler applies on the cache: the operations come with the
    /// cache-invalidation context, which the cache does not send back to its own bridge.
    /// </summary>
    public partial class Cache
    {
        /// <returns>The version of the item now stored.</returns>
        public ulong Insert(object key, object value, ExpirationHint expiryHint, CacheSyncDependency syncDependency, EvictionHint evictionHint,
            string group, string subGroup, Hashtable queryInfo, BitSet flag, ulong version, OperationContext operationContext,
            DateTime? bridgeOperationTime, Notifications notification, string groupType)
        {
            if (bridgeOperationTime.HasValue)
                operationContext.Add(OperationContextFieldName.BridgeOperationTime, bridgeOperationTime.Value);
            return Insert(key, value, expiryHint, syncDependency, evictionHint, group, subGroup, queryInfo, flag, null, version,
                LockAccessType.IGNORE_LOCK, null, null, operationContext, notification, groupType);
        }

        /// <summary>Adds a data type's items carried by a state transfer to the data type the operation names.</summary>
        public void ApplyCollectionState(DataTransferOperation operation, OperationContext operationContext)
        {
            CheckRunning();
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.MinValue;
            CollectionEntry entry = _context.CacheImpl.Get(operation.Key, ref version, ref lockId, ref lockDate, null, LockAccessType.IGNORE_LOCK, operationContext) as CollectionEntry;
            if (entry == null) return;
            lock (entry)
                entry.ApplyCollectionState(operation, operationContext);
        }

        /// <returns>False when there is no such item.</returns>
        public bool AddSyncDependency(object key, CacheSyncDependency syncDependency, OperationContext operationContext)
        {
            CheckKey(key);
            CheckRunning();
            return _context.CacheImpl.Add(key, syncDependency, operationContext);
        }

        /// <summary>The item, or null when the key holds nothing.</summary>
        public CompressedValueEntry Get(object key)
        {
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.MinValue;
            CacheEntry e = GetEntry(key, ref lockId, ref lockDate, TimeSpan.Zero, LockAccessType.IGNORE_LOCK,
                new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation), ref version);
            return e == null ? null : ToValueEntry(e);
        }

        public void RegisterKeyNotificationCallback(string key, CallbackInfo updateCallback, CallbackInfo removeCallback, OperationContext operationContext)
        {
            CheckRunning();
            _context.CacheImpl.RegisterKeyNotification(key, updateCallback, removeCallback, operationContext);
        }

        public void UnregisterKeyNotificationCallback(string key, CallbackInfo updateCallback, CallbackInfo removeCallback, OperationContext operationContext)
        {
            CheckRunning();
            _context.CacheImpl.UnregisterKeyNotification(key, updateCallback, removeCallback, operationContext);
        }

        public bool OpenStream(string key, string lockHandle, StreamModes mode, string group, string subGroup, ExpirationHint hint, EvictionHint evictionHint, OperationContext operationContext)
        {
            CheckRunning();
            return _context.CacheImpl.OpenStream(key, lockHandle, mode, group, subGroup, hint, evictionHint, operationContext);
        }

        public void CloseStream(string key, string lockHandle, OperationContext operationContext)
        {
            CheckRunning();
            _context.CacheImpl.CloseStream(key, lockHandle, operationContext);
        }

        public void WriteToStream(string key, string lockHandle, VirtualArray buffer, int srcOffset, int dstOffset, int length, OperationContext operationContext)
        {
            CheckRunning();
            _context.CacheImpl.WriteToStream(key, lockHandle, buffer, srcOffset, dstOffset, length, operationContext);
        }

        /// <summary>
        /// The bridge makes the cache its active cache or its passive target, as a clustered
        /// topology does it: a target is emptied and its bridge client's queue with it.
        /// </summary>
        public void MakeBridgeTargetCacheActive(bool makeActive)
        {
            CheckRunning();
            if (_context.IsClusteredImpl)
            {
                _context.CacheImpl.MakeBridgeTargetCacheActive(makeActive);
                return;
            }
            _context.IsBridgeTargetCache = !makeActive;
            IsBridgeTargetCache = !makeActive;
            BridgeClient.BridgeReplicator replicator = _context.BridgeReplicator;
            if (!makeActive)
            {
                _context.CacheImpl.Clear(new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation));
                replicator?.EqueueClearFromBridge();
            }
            if (replicator != null)
                replicator.IsStartReplication = makeActive;
        }

        /// <summary>Whether an operation is one a bridge applied here, which goes back to no bridge.</summary>
        private static bool IsFromBridge(OperationContext operationContext)
        {
            return operationContext != null
                && OperationContextOperationType.CacheInvalidation.Equals(operationContext.GetValueByField(OperationContextFieldName.OperationType));
        }
    }
}
