using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>
    /// The operations every cache layer offers, from the topology at the top down to the store.
    /// </summary>
    public abstract partial class CacheBase : IDisposable
    {
        protected string _name;
        protected CacheRuntimeContext _context;
        private ICacheEventsListener _listener;
        private bool _hasDisposed;

        protected CacheBase(IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context)
        {
            _listener = listener;
            _context = context;
            if (properties != null && properties.Contains("id"))
                _name = Convert.ToString(properties["id"]);
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public CacheRuntimeContext Context
        {
            get { return _context; }
        }

        public ICacheEventsListener Listener
        {
            get { return _listener; }
            set { _listener = value; }
        }

        public ILogger NCacheLog
        {
            get { return _context.NCacheLog; }
        }

        public bool HasDisposed
        {
            get { return _hasDisposed; }
        }

        /// <summary>The cache this one keeps its items in, when it keeps them in another.</summary>
        public virtual CacheBase InternalCache
        {
            get { return null; }
        }

        public abstract long Count { get; }

        /// <summary>The bytes the items take.</summary>
        public abstract long Size { get; }

        /// <summary>The most bytes the items may take.</summary>
        public abstract long MaxSize { get; set; }

        public abstract CacheStatistics Statistics { get; }

        public abstract bool Contains(object key, OperationContext operationContext);

        public abstract CacheAddResult Add(object key, CacheEntry cacheEntry, bool notify, OperationContext operationContext);

        /// <summary>Adds an expiration hint to an item that exists.</summary>
        public abstract bool Add(object key, ExpirationHint eh, OperationContext operationContext);

        public abstract CacheInsResultWithEntry Insert(object key, CacheEntry cacheEntry, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext);

        public abstract CacheEntry Remove(object key, ItemRemoveReason ir, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext);

        public abstract CacheEntry Get(object key, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext);

        public abstract void Clear(OperationContext operationContext);

        /// <summary>
        /// Locks an item. When it is locked already, the holder's id and date come back and the
        /// call returns false.
        /// </summary>
        public abstract bool Lock(object key, LockExpiration lockExpiration, ref object lockId, ref DateTime lockDate, OperationContext operationContext);

        /// <summary>Releases a lock held with <paramref name="lockId"/>, or any lock when preemptive.</summary>
        public abstract void UnLock(object key, object lockId, bool isPreemptive, OperationContext operationContext);

        /// <summary>Counts the items as used, so their sliding expirations start again.</summary>
        public abstract void Touch(List<string> keys, OperationContext operationContext);

        public abstract EnumerationDataChunk GetNextChunk(EnumerationPointer pointer, OperationContext operationContext);

        public virtual void Dispose()
        {
            _hasDisposed = true;
            _listener = null;
        }
    }
}
