/*
 * Forwards each cache operation to the one cache beneath it and relays that cache's events to the
 * listener above. Setting Internal is what joins the two layers: it copies the lower cache's name
 * and makes this object the lower cache's listener, so its events reach the explicit
 * ICacheEventsListener methods below, which pass them on to Listener. Counts, sizes and statistics
 * are read from the lower cache on each call, and this layer keeps no state but the reference, so
 * Internal must be set before any operation is forwarded.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Locking;

namespace Alachisoft.NCache.Caching.Topologies.Local
{
    /// <summary>
    /// The local topology: the cache's top layer when it lives on one node. It hands every
    /// operation to the local cache beneath it.
    /// </summary>
    internal partial class LocalCacheImpl : CacheBase, ICacheEventsListener
    {
        /// <summary>
        /// The lower cache; null until Internal is set and again after Dispose.
        /// </summary>
        private CacheBase _cache;

        /// <summary>
        /// The base gets a null name; the name comes from the lower cache when Internal is assigned
        /// below.
        /// </summary>
        public LocalCacheImpl(CacheBase cache, ICacheEventsListener listener, CacheRuntimeContext context)
            : base(null, listener, context)
        {
            // Assigned through the property, not the field, so the name is copied and this layer
            // registers as the lower cache's listener.
            Internal = cache;
        }

        /// <summary>The cache beneath; this layer listens to its events and passes them up.</summary>
        protected CacheBase Internal
        {
            get { return _cache; }
            set
            {
                _cache = value;
                // A null cache is accepted and leaves the name and listener untouched, as in the
                // client-cache path where Attach sets the cache later.
                if (_cache != null)
                {
                    _name = _cache.Name;
                    // The lower cache now reports its events to this layer, which forwards them
                    // upward.
                    _cache.Listener = this;
                }
            }
        }

        /// <summary>
        /// Reads the field directly, so it gives null after Dispose; CacheHelper.GetLocalCount uses
        /// it to count the items kept on this node.
        /// </summary>
        public override CacheBase InternalCache
        {
            get { return _cache; }
        }

        public override long Count
        {
            get { return Internal.Count; }
        }

        public override long Size
        {
            get { return Internal.Size; }
        }

        public override long MaxSize
        {
            get { return Internal.MaxSize; }
            // Sets the limit on the lower cache; this layer holds no limit of its own.
            set { Internal.MaxSize = value; }
        }

        public override CacheStatistics Statistics
        {
            get { return Internal.Statistics; }
        }

        public override bool Contains(object key, OperationContext operationContext)
        {
            return Internal.Contains(key, operationContext);
        }

        public override CacheAddResult Add(object key, CacheEntry cacheEntry, bool notify, OperationContext operationContext)
        {
            return Internal.Add(key, cacheEntry, notify, operationContext);
        }

        public override bool Add(object key, ExpirationHint eh, OperationContext operationContext)
        {
            return Internal.Add(key, eh, operationContext);
        }

        public override CacheInsResultWithEntry Insert(object key, CacheEntry cacheEntry, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            return Internal.Insert(key, cacheEntry, notify, lockId, version, accessType, operationContext);
        }

        public override CacheEntry Remove(object key, ItemRemoveReason ir, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            return Internal.Remove(key, ir, notify, lockId, version, accessType, operationContext);
        }

        public override CacheEntry Get(object key, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext)
        {
            return Internal.Get(key, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);
        }

        public override void Clear(OperationContext operationContext)
        {
            Internal.Clear(operationContext);
        }

        public override bool Lock(object key, LockExpiration lockExpiration, ref object lockId, ref DateTime lockDate, OperationContext operationContext)
        {
            return Internal.Lock(key, lockExpiration, ref lockId, ref lockDate, operationContext);
        }

        public override void UnLock(object key, object lockId, bool isPreemptive, OperationContext operationContext)
        {
            Internal.UnLock(key, lockId, isPreemptive, operationContext);
        }

        public override void Touch(List<string> keys, OperationContext operationContext)
        {
            Internal.Touch(keys, operationContext);
        }

        public override EnumerationDataChunk GetNextChunk(EnumerationPointer pointer, OperationContext operationContext)
        {
            return Internal.GetNextChunk(pointer, operationContext);
        }

        /// <summary>
        /// Disposes the lower cache once, because nulling the field makes a second call skip it;
        /// the base class then releases its own part.
        /// </summary>
        public override void Dispose()
        {
            if (_cache != null)
            {
                _cache.Dispose();
                _cache = null;
            }
            base.Dispose();
        }

        #region ICacheEventsListener

        void ICacheEventsListener.OnItemAdded(object key, OperationContext operationContext, EventContext eventContext)
        {
            // Listener is read once into a local so the null check and the call see the same
            // object even if Listener changes meanwhile; with no listener above, the event is
            // dropped.
            ICacheEventsListener listener = Listener;
            if (listener != null) listener.OnItemAdded(key, operationContext, eventContext);
        }

        void ICacheEventsListener.OnItemUpdated(object key, OperationContext operationContext, EventContext eventContext)
        {
            ICacheEventsListener listener = Listener;
            if (listener != null) listener.OnItemUpdated(key, operationContext, eventContext);
        }

        void ICacheEventsListener.OnItemRemoved(object key, object value, ItemRemoveReason reason, OperationContext operationContext, EventContext eventContext)
        {
            ICacheEventsListener listener = Listener;
            if (listener != null) listener.OnItemRemoved(key, value, reason, operationContext, eventContext);
        }

        void ICacheEventsListener.OnCacheCleared(OperationContext operationContext, EventContext eventContext)
        {
            ICacheEventsListener listener = Listener;
            if (listener != null) listener.OnCacheCleared(operationContext, eventContext);
        }

        void ICacheEventsListener.OnPollNotify(string clientId, short callbackId, Events.EventTypeInternal eventType)
        {
            ICacheEventsListener listener = Listener;
            if (listener != null) listener.OnPollNotify(clientId, callbackId, eventType);
        }

        #endregion
    }
}
