using System;
using System.Collections;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Storage;

namespace Alachisoft.NCache.Caching.Topologies.Local
{
    /// <summary>
    /// A local cache that keeps its items in a heap store and indexes those that expire.
    /// </summary>
    public partial class IndexedLocalCache : LocalCacheBase
    {
        protected ClrHeapStorageProvider _cacheStore;

        /// <param name="cacheClasses">The cache classes of the configuration.</param>
        /// <param name="properties">This cache's own properties: <c>storage</c> (with <c>heap</c>'s
        /// <c>max-size</c> in MB) and <c>clean-interval</c> in seconds.</param>
        public IndexedLocalCache(IDictionary cacheClasses, CacheBase parentCache, IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context)
            : base(properties, parentCache, listener, context)
        {
            _cacheStore = new ClrHeapStorageProvider(GetMaxSize(properties));
            _context.ExpiryMgr = new ExpirationManager(this, properties, _context);
        }

        /// <summary>The store the items are kept in.</summary>
        public ClrHeapStorageProvider CacheStore
        {
            get { return _cacheStore; }
        }

        /// <summary>The query indexes of the cache's types; null, as the cache defines none.</summary>
        public Queries.IndexManager IndexManager { get; set; }

        private static long GetMaxSize(IDictionary properties)
        {
            IDictionary storage = properties == null ? null : properties["storage"] as IDictionary;
            IDictionary heap = storage == null ? null : storage["heap"] as IDictionary;
            if (heap == null || !heap.Contains("max-size"))
                return 0;
            return Convert.ToInt64(heap["max-size"]) * 1024 * 1024;
        }

        public override long Count
        {
            get { return _cacheStore.Count; }
        }

        public override long Size
        {
            get { return _cacheStore.Size; }
        }

        public override long MaxSize
        {
            get { return _cacheStore.MaxSize; }
            set { _cacheStore.MaxSize = value; }
        }

        /// <summary>The eviction settings the running cache last took (on/off, policy, ratio); the store evicts nothing, so a write that does not fit <see cref="MaxSize"/> is refused.</summary>
        public HotConfig Eviction { get; private set; }

        /// <summary>Takes the size, clean-up interval and eviction settings of a hot apply in place; the items stay.</summary>
        public override void ApplyHotConfiguration(HotConfig hotConfig)
        {
            MaxSize = hotConfig.CacheMaxSize;
            _context.ExpiryMgr.CleanInterval = hotConfig.CleanInterval;
            Eviction = hotConfig;
        }

        internal override CacheAddResult AddInternal(object key, CacheEntry cacheEntry, bool isUserOperation, OperationContext operationContext)
        {
            switch (_cacheStore.Add(key, cacheEntry))
            {
                case StoreAddResult.KeyExists:
                    return CacheAddResult.KeyExists;
                case StoreAddResult.NotEnoughSpace:
                    return CacheAddResult.NeedsEviction;
            }
            _context.ExpiryMgr.UpdateIndex(key, cacheEntry);
            return CacheAddResult.Success;
        }

        internal override bool AddInternal(object key, ExpirationHint eh, OperationContext operationContext)
        {
            CacheEntry e = _cacheStore.Get(key);
            if (e == null)
                return false;

            e.ExpirationHint = e.ExpirationHint == null ? eh : AggregateExpirationHint.Create(_context.FakeObjectPool, e.ExpirationHint, eh);
            _context.ExpiryMgr.UpdateIndex(key, e);
            return true;
        }

        internal override CacheInsResult InsertInternal(object key, CacheEntry cacheEntry, bool isUserOperation, CacheEntry oldEntry, OperationContext operationContext, bool updateIndex)
        {
            StoreInsResult result = _cacheStore.Insert(key, cacheEntry);
            if (result == StoreInsResult.NotEnoughSpace)
                return CacheInsResult.NeedsEviction;

            _context.ExpiryMgr.UpdateIndex(key, cacheEntry);
            return result == StoreInsResult.SuccessOverwrite ? CacheInsResult.SuccessOverwrite : CacheInsResult.Success;
        }

        internal override CacheEntry RemoveInternal(object key, ItemRemoveReason removalReason, bool isUserOperation, OperationContext operationContext, bool cloneEntry, bool needUserPayload)
        {
            CacheEntry e = _cacheStore.Remove(key);
            if (e != null)
                _context.ExpiryMgr.RemoveFromIndex(key);
            return e;
        }

        internal override CacheEntry GetInternal(object key, bool isUserOperation, OperationContext operationContext, bool cloneEntry, bool needUserPayload)
        {
            return _cacheStore.Get(key);
        }

        internal override bool ContainsInternal(object key)
        {
            return _cacheStore.Contains(key);
        }

        internal override void ClearInternal()
        {
            _cacheStore.Clear();
            _context.ExpiryMgr.Clear();
        }

        internal override object[] GetKeysInternal()
        {
            return _cacheStore.Keys;
        }

        public override void Dispose()
        {
            if (_context.ExpiryMgr != null)
                _context.ExpiryMgr.Dispose();
            _cacheStore.Dispose();
            base.Dispose();
        }
    }
}
