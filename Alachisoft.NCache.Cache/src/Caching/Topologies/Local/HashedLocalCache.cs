using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Alachisoft.NCache.Caching.Topologies.Local
{
    /// <summary>
    /// A local cache that keeps its keys by bucket, as the partitioned topologies hand whole
    /// buckets between nodes.
    /// </summary>
    public partial class HashedLocalCache : IndexedLocalCache
    {
        public const int MaxBuckets = 1000;

        private readonly Dictionary<int, HashSet<object>> _keysByBucket = new Dictionary<int, HashSet<object>>();

        /// <summary>The keys changed since they were last taken, kept when the store logs its entries (a partition's data, which its replica follows).</summary>
        private readonly HashSet<object> _changedKeys;

        /// <summary>The state kept for each bucket of this store, made by <see cref="InitializeBucketInfo"/>.</summary>
        protected BucketInfo[] _bucketsInfo;

        protected readonly object _bucketsInfoMutex = new object();

        public HashedLocalCache(IDictionary cacheClasses, CacheBase parentCache, IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context, bool logEntries)
            : base(cacheClasses, parentCache, properties, listener, context)
        {
            if (logEntries) _changedKeys = new HashSet<object>();
        }

        /// <summary>A store made with the cache's continuous-query analyzer.</summary>
        public HashedLocalCache(IDictionary cacheClasses, CacheBase parentCache, IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context, bool logEntries, Queries.ActiveQueryAnalyzer activeQueryAnalyzer)
            : this(cacheClasses, parentCache, properties, listener, context, logEntries)
        {
        }

        /// <summary>The info of the bucket, made when the bucket is first used.</summary>
        protected virtual BucketInfo InitializeBucketInfo(int bucket)
        {
            lock (_bucketsInfoMutex)
            {
                if (_bucketsInfo == null) _bucketsInfo = new BucketInfo[MaxBuckets];
                if (_bucketsInfo[bucket] == null) _bucketsInfo[bucket] = new BucketInfo(bucket);
                return _bucketsInfo[bucket];
            }
        }


        /// <summary>A replica's store (which logs no entries) leaves persisting to the member whose partition it holds.</summary>
        protected override bool PersistsChanges
        {
            get { return _changedKeys != null; }
        }

        /// <summary>The keys added, updated or removed since the last call; none when the store does not log its entries.</summary>
        public object[] TakeChangedKeys()
        {
            if (_changedKeys == null) return new object[0];
            lock (_changedKeys)
            {
                object[] keys = new object[_changedKeys.Count];
                _changedKeys.CopyTo(keys);
                _changedKeys.Clear();
                return keys;
            }
        }

        private void LogChange(object key)
        {
            if (_changedKeys == null) return;
            lock (_changedKeys) _changedKeys.Add(key);
        }

        protected override void OnDataTypeChanged(string key)
        {
            LogChange(key);
        }

        /// <summary>The bucket of a key: a hash of its characters that is the same on every node.</summary>
        public int GetBucketId(string key)
        {
            uint hash = 2166136261;
            foreach (char c in key)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)(hash % MaxBuckets);
        }

        /// <summary>The keys the bucket holds now.</summary>
        public ArrayList GetKeyList(int bucketId)
        {
            lock (_syncRoot)
            {
                HashSet<object> bucket;
                return _keysByBucket.TryGetValue(bucketId, out bucket) ? new ArrayList(new List<object>(bucket)) : new ArrayList();
            }
        }

        /// <summary>
        /// Removes every item of the bucket; the bucket's data lives on where it went, so its
        /// persistence store keeps it.
        /// </summary>
        public void RemoveBucketData(int bucketId)
        {
            object[] keys;
            lock (_syncRoot)
            {
                HashSet<object> bucket;
                if (!_keysByBucket.TryGetValue(bucketId, out bucket))
                    return;
                keys = new object[bucket.Count];
                bucket.CopyTo(keys);
            }
            foreach (object key in keys)
            {
                if (PersistsChanges && _context.DataPersistenceStore != null)
                    lock (_syncRoot) RemoveInternal(key, ItemRemoveReason.Removed, false, null, false, false);
                else
                    Remove(key, ItemRemoveReason.Removed, false, null, 0, Common.Locking.LockAccessType.IGNORE_LOCK, null);
            }
            lock (_bucketsInfoMutex)
                if (_bucketsInfo != null) _bucketsInfo[bucketId]?.Clear();
        }

        public override void RemoveExtraBuckets(List<int> myOwnedBuckets)
        {
            List<int> extra;
            lock (_syncRoot)
                extra = new List<int>(_keysByBucket.Keys);
            foreach (int bucketId in extra)
                if (!myOwnedBuckets.Contains(bucketId)) RemoveBucketData(bucketId);
        }

        public override void EmptyBucket(int bucketId)
        {
            RemoveBucketData(bucketId);
        }

        internal override CacheAddResult AddInternal(object key, CacheEntry cacheEntry, bool isUserOperation, OperationContext operationContext)
        {
            CacheAddResult result = base.AddInternal(key, cacheEntry, isUserOperation, operationContext);
            if (result == CacheAddResult.Success)
                AddToBucket(key);
            return result;
        }

        internal override CacheInsResult InsertInternal(object key, CacheEntry cacheEntry, bool isUserOperation, CacheEntry oldEntry, OperationContext operationContext, bool updateIndex)
        {
            CacheInsResult result = base.InsertInternal(key, cacheEntry, isUserOperation, oldEntry, operationContext, updateIndex);
            if (result == CacheInsResult.Success)
                AddToBucket(key);
            else if (result == CacheInsResult.SuccessOverwrite)
                LogChange(key);
            return result;
        }

        internal override CacheEntry RemoveInternal(object key, ItemRemoveReason removalReason, bool isUserOperation, OperationContext operationContext, bool cloneEntry, bool needUserPayload)
        {
            CacheEntry e = base.RemoveInternal(key, removalReason, isUserOperation, operationContext, cloneEntry, needUserPayload);
            if (e != null)
            {
                LogChange(key);
                HashSet<object> bucket;
                int bucketId = GetBucketId(key as string);
                if (_keysByBucket.TryGetValue(bucketId, out bucket))
                {
                    bucket.Remove(key);
                    if (bucket.Count == 0)
                        _keysByBucket.Remove(bucketId);
                }
            }
            return e;
        }

        internal override void ClearInternal()
        {
            // Every key goes as removed: the partition's replica empties too.
            foreach (HashSet<object> bucket in _keysByBucket.Values)
                foreach (object key in bucket) LogChange(key);
            base.ClearInternal();
            _keysByBucket.Clear();
        }

        private void AddToBucket(object key)
        {
            LogChange(key);
            int bucketId = GetBucketId(key as string);
            InitializeBucketInfo(bucketId);
            HashSet<object> bucket;
            if (!_keysByBucket.TryGetValue(bucketId, out bucket))
                _keysByBucket[bucketId] = bucket = new HashSet<object>();
            bucket.Add(key);
        }
    }

    /// <summary>What a store keeps of one bucket.</summary>
    public class BucketInfo
    {
        public int BucketId { get; }

        public BucketInfo(int bucketId)
        {
            BucketId = bucketId;
        }

        /// <summary>The bucket's data is gone from the store.</summary>
        internal virtual void Clear()
        {
        }
    }
}
