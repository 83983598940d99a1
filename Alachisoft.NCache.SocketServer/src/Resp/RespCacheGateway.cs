using System;
using System.Collections;
using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.SocketServer.Resp
{
    using Cache = Alachisoft.NCache.Caching.Cache; // Alachisoft.NCache.Cache is also a namespace
    /// <summary>
    /// Adapts the RESP listener to an NCache cache.
    ///
    /// The cache is resolved lazily through <see cref="CacheProvider.Provider"/>'s
    /// <c>GetCacheInstanceIgnoreReplica</c>. The listener therefore starts on every node
    /// independently and attaches to its cache once that cache is running.
    ///
    /// All cache types are referenced directly. This assembly already links the cache server,
    /// and reflection here would buy nothing but opacity.
    /// </summary>
    internal sealed class RespCacheGateway
    {
        private const string Module = "RespCacheGateway";

        private readonly string     _cacheName;
        private readonly Cluster.RespClusterRouter _router;

        // Volatile: written on the cache worker thread that raises CacheStopped, and read on
        // every RESP command thread. A stale non-null here would let GetCache return a Cache
        // object that is no longer usable.
        private volatile Cache _cache;

        // The cache last observed while it was stopping or after it stopped. Retained separately
        // from normal startup resolution so clients get a deterministic, re-routable condition
        // while the node's cluster leaves NCache's normal shutdown path to unregister it.
        private volatile Cache _stoppedCache;
        private readonly object _resolveLock = new object();

        public RespCacheGateway(string cacheName, int respPort, System.Net.IPAddress selfIp)
        {
            _cacheName = cacheName;
            _router    = new Cluster.RespClusterRouter(respPort, selfIp);
        }

        // ------------------------------------------------------------------
        //  Clustering
        //
        //  Read fresh on every call rather than latched at start, because the member set, and
        //  even whether the cache is partitioned, is not settled when the listener binds.
        // ------------------------------------------------------------------

        /// <summary>True when this cache is served by more than one node.</summary>
        public bool IsPartitioned
        {
            get
            {
                // This uses the attached cache when there is one and otherwise tries to resolve
                // it; any failure reads as not partitioned.
                try { return _router.IsPartitioned(_cache ?? TryPeekCache()); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Which node owns <paramref name="key"/>. Never throws; when routing fails the key is
        /// treated as local.
        /// </summary>
        public Cluster.RespRoute RouteFor(string key)
        {
            // A failure to resolve the cache also lands here and routes the key locally.
            try { return _router.Resolve(GetCache(), key); }
            catch { return Cluster.RespRoute.Local; }
        }

        public System.Collections.Generic.List<Cluster.RespSlotRange> GetSlotMap(int respPort)
        {
            try { return Cluster.RespSlotMap.Build(TryPeekCache(), respPort); }
            catch { return null; }
        }

        /// <summary>
        /// Entries held on this node rather than across the cache. Zero while the cache is
        /// unavailable.
        /// </summary>
        public long LocalKeyCount()
        {
            try
            {
                Cache cache = TryPeekCache();
                if (cache == null) return 0;

                CacheBase impl = cache.Context == null ? null : cache.Context.CacheImpl;
                // This is taken before the fallback is chosen, so the count is always computed
                // even when it is then set aside.
                long local     = CacheHelper.GetLocalCount(impl);

                // No InternalCache means there is no topology worth reading, so the whole-cache
                // count is the right answer.
                return impl != null && impl.InternalCache == null ? cache.Count : local;
            }
            catch (Exception ex)
            {
                RespLog.Detail("RespCacheGateway.LocalKeyCount", ex.Message);
                return 0;
            }
        }

        // ------------------------------------------------------------------
        //  Statistics
        // ------------------------------------------------------------------

        /// <summary>
        /// The counters for this node's part of the cache, falling back to the cache-wide ones
        /// when there is no internal cache to read them from.
        /// </summary>
        public Alachisoft.NCache.Caching.Statistics.CacheStatistics GetLocalStatistics()
        {
            try
            {
                Cache cache = TryPeekCache();
                if (cache == null) return null;

                CacheBase impl = cache.Context == null ? null : cache.Context.CacheImpl;

                Alachisoft.NCache.Caching.Statistics.CacheStatistics stats =
                    (impl == null || impl.InternalCache == null) ? null : impl.InternalCache.Statistics;

                // When the internal cache reports no counters, the cache-wide ones are returned
                // instead.
                return stats ?? cache.Statistics;
            }
            catch (Exception ex)
            {
                RespLog.Detail("RespCacheGateway.GetLocalStatistics", ex.Message);
                return null;
            }
        }

        /// <summary>The cache-wide counters, where the cache object publishes them.</summary>
        public Alachisoft.NCache.Caching.Statistics.CacheStatistics GetStatistics()
        {
            try
            {
                Cache cache = TryPeekCache();
                return cache == null ? null : cache.Statistics;
            }
            catch (Exception ex)
            {
                RespLog.Detail("RespCacheGateway.GetStatistics", ex.Message);
                return null;
            }
        }

        // ------------------------------------------------------------------
        //  KEYS and SCAN
        //
        //  Enumeration uses NCache's chunk enumerator rather than a snapshot of key names. The
        //  pointer returned with each chunk drives the next, so the whole store is never
        //  materialised.
        // ------------------------------------------------------------------

        /// <summary>
        /// The next chunk of keys from the enumeration behind <paramref name="pointer"/>, or a fresh
        /// enumeration when the pointer is null. <paramref name="finished"/> is set once the store is
        /// exhausted, and the caller should discard the pointer after that.
        /// </summary>
        public System.Collections.Generic.List<string> NextKeyChunk(ref Alachisoft.NCache.Common.DataStructures.EnumerationPointer pointer, out bool finished)
        {
            // This starts out as finished so that any early return or failure stops the caller's
            // loop rather than spinning.
            finished = true;
            var keys = new System.Collections.Generic.List<string>();

            try
            {
                if (pointer == null)
                    pointer = new Alachisoft.NCache.Common.DataStructures.EnumerationPointer();

                Cache cache = TryPeekCache();
                if (cache == null) return keys;

                Alachisoft.NCache.Common.DataStructures.EnumerationDataChunk chunk = cache.GetNextChunk(pointer, NewOperationContext());
                if (chunk == null) return keys;

                // The returned pointer replaces the caller's, so the next call continues where
                // this chunk ended.
                pointer = chunk.Pointer;
                // Any one of the three signals ends the scan. A null pointer is treated as the end
                // so that it is never passed back in.
                finished = chunk.IsLastChunk || chunk.Pointer == null || chunk.Pointer.HasFinished;

                if (chunk.Data != null)
                {
                    foreach (string key in chunk.Data)
                    {
                        // Keys are filtered per chunk, so a chunk can come back empty while the
                        // scan is not finished; callers must go by the finished flag.
                        if (key != null && !IsInternalKey(key)) keys.Add(key);
                    }
                }
            }
            catch (Exception ex)
            {
                RespLog.Error("RespCacheGateway.NextKeyChunk", ex.Message);
                finished = true;
            }

            return keys;
        }

        /// <summary>
        /// Internal metadata keys have the cache's unavoidable internal naming conventions.
        /// Redis clients should never see or manipulate those entries directly.
        /// </summary>
        internal static bool IsInternalKey(string key)
        {
            // These are ordinal substring matches anywhere in the key, so a user key containing
            // either marker is hidden too.
            return key.IndexOf(":xs:seq:", StringComparison.Ordinal) >= 0
                || key.IndexOf(":xs:meta:", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// The cache's size. Zero rather than an exception while the cache is unavailable,
        /// because it is polled.
        /// </summary>
        public long GetCacheSize()
        {
            try
            {
                Cache cache = TryPeekCache();
                return cache == null ? 0 : cache.Size;
            }
            catch (Exception ex)
            {
                RespLog.Detail("RespCacheGateway.GetCacheSize", ex.Message);
                return 0;
            }
        }

        private Cache TryPeekCache() { try { return GetCache(); } catch { return null; } }

        internal Cache CacheOrNull { get { return TryPeekCache(); } }

        internal static OperationContext NewOperationContext()
        {
            return NewContext();
        }

        /// <summary>
        /// A context for a look at a key that is no read of its value (its type, whether a data type
        /// is there): the cache counts it as neither hit nor miss.
        /// </summary>
        internal static OperationContext NewLookupContext()
        {
            OperationContext context = NewContext();
            context.Add(OperationContextFieldName.InternalOperation, true);
            return context;
        }

        internal static object ToUserBinaryObject(Cache cache, byte[] value)
        {
            return ToUserBinary(cache, value);
        }

        private Cache GetCache()
        {
            Cache current = _cache;
            // This is the fast path, taking no lock while the attached cache is still running.
            if (current != null && current.IsRunning) return current;

            Cache stopped = _stoppedCache;
            // After a stop, the old object may still report running. Refusing it here keeps
            // clients from reattaching to a cache that is shutting down.
            if (current == null && stopped != null && stopped.IsRunning)
                throw new RespErrorMapper.CacheUnavailableException("NCache cache '" + _cacheName + "' is not running");

            Cache resolved = null;
            try
            {
                Management.CacheServer provider = CacheProvider.Provider;
                if (provider != null)
                    resolved = provider.GetCacheInstanceIgnoreReplica(
                        _cacheName.ToLower(), null, null, false, false, true, "", false);
            }
            catch (Exception ex)
            {
                // Expected while the node is still starting.
                RespLog.Detail("RespCacheGateway.GetCache", "cache '" + _cacheName + "' not available yet: " + ex.Message);
                resolved = null;
            }

            // The provider may still hand back the object that just stopped, so it is matched by
            // reference and refused.
            if (resolved == null || !resolved.IsRunning || ReferenceEquals(resolved, _stoppedCache))
                throw new RespErrorMapper.CacheUnavailableException("NCache cache '" + _cacheName + "' is not running");

            lock (_resolveLock)
            {
                // This is a double check under the lock, so two racing threads subscribe to
                // CacheStopped only once, on the cache that wins.
                if (_cache != null && _cache.IsRunning)
                    return _cache;

                // The handler is attached before the cache is published, so a stop raised right
                // after publication still detaches it.
                resolved.CacheStopped += OnCacheStopped;
                _cache = resolved;
                RespLog.Critical("RespCacheGateway.GetCache", "RESP listener attached to cache '" + _cacheName + "'.");
                return resolved;
            }
        }

        /// <summary>
        /// The current cache object without triggering resolution, or null when unavailable.
        /// </summary>
        internal Cache ResolvedCacheOrNull
        {
            get
            {
                Cache cache = _cache;
                return cache != null && cache.IsRunning ? cache : null;
            }
        }

        private void OnCacheStopped(string cacheId, EventContext eventContext)
        {
            // Capture the live cache and depublish it before the cluster stop job runs. IsRunning
            // may still be true at this point, especially when shutdown is commanded by a peer.
            _stoppedCache = _cache;
            _cache = null;
            RespLog.Critical("RespCacheGateway.OnCacheStopped", "RESP listener detached from cache '" + _cacheName + "': the cache is stopping.");

            // Stopping runs synchronously on the cache's own thread, before it returns; its
            // failures are logged so they do not break the cache's stop.
            Action beforeStop = Stopping;
            if (beforeStop != null)
            {
                try { beforeStop(); }
                catch (Exception ex) { RespLog.Error("RespCacheGateway.OnCacheStopped", ex.ToString()); }
            }

            // The notification is raised from the cache's own worker thread, which is the one
            // carrying out the stop, so the listeners are stopped from the thread pool instead.
            Action stopped = Stopped;
            if (stopped != null)
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { stopped(); }
                    catch (Exception ex) { RespLog.Error("RespCacheGateway.OnCacheStopped", ex.ToString()); }
                });
        }

        /// <summary>
        /// Invoked when the cache this gateway attached to stops.
        ///
        /// Assigned after construction rather than passed in: the gateway exists before the
        /// cache object it comes to follow. Left null, stopping does nothing.
        /// </summary>
        internal Action Stopped { get; set; }
        internal Action Stopping { get; set; }

        /// <summary>
        /// Reports an NCache cache stopping as RESP's retryable unavailability rather than leaking
        /// the native error, while leaving all genuine command failures untouched.
        /// </summary>
        internal Exception TranslateStopped(Exception exception)
        {
            // This applies only after a stop has been observed. While the cache is attached,
            // errors pass through unchanged.
            if (_cache == null && _stoppedCache != null && !(exception is RespErrorMapper.CacheUnavailableException))
                return new RespErrorMapper.CacheUnavailableException("NCache cache '" + _cacheName + "' is not running");
            return exception;
        }

        private static OperationContext NewContext()
        {
            return new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
        }

        private static BitSet BinaryFlag()
        {
            BitSet flagMap = new BitSet();
            // Bit 128 is the flag used on every binary read and write in this class. Reads and
            // writes must agree on it for values to round-trip as bytes.
            flagMap.SetBit(128);
            return flagMap;
        }

        // ------------------------------------------------------------------
        //  String operations
        // ------------------------------------------------------------------

        public byte[] Get(string key)
        {
            EntryType? type;
            return Get(key, out type);
        }

        public byte[] Get(string key, out EntryType? type)
        {
            return Get(key, out type, NewContext());
        }

        internal byte[] Get(string key, out EntryType? type, OperationContext context)
        {
            Cache cache = GetCache();
            ulong lockId = 0;
            object lockHandle = null;
            // The lock fields are needed only to satisfy the call; the lock itself is ignored and
            // nothing is locked.
            DateTime lockDate = DateTime.Now;
            CompressedValueEntry entry = cache.GetGroup(key, BinaryFlag(), null, null,
                ref lockId, ref lockHandle, ref lockDate, TimeSpan.Zero,
                LockAccessType.IGNORE_LOCK, new ReadThruOptions(ReadMode.None, null),
                context);
            // A null type means the key is absent, the same condition under which ToBytes returns
            // null.
            type = entry != null && entry.Value != null ? (EntryType?) entry.Type : null;
            // A counter's entry holds a placeholder byte; its value is the number, read as GET answers it.
            if (type == EntryType.CounterValue)
                return System.Text.Encoding.ASCII.GetBytes(cache.CounterGetOperation(new Common.DataTypes.Counter.Operations.CounterGetOperation(key, null, TimeSpan.Zero), NewLookupContext()).ToString(System.Globalization.CultureInfo.InvariantCulture));
            return ToBytes(cache, entry);
        }

        /// <summary>RESP's (and Redis's) type of the entry, for TYPE and the collection commands.</summary>
        public EntryType? GetEntryType(string key)
        {
            EntryType? type;
            Get(key, out type, NewLookupContext());
            return type;
        }

        /// <summary>
        /// GET for many keys through the cache's bulk path.
        ///
        /// The cache GetBulk returns one table holding the keys that resolved, where null and
        /// missing both mean "not here". Position in <paramref name="keys"/> is preserved with
        /// a null for each miss, as redis-cli and every client expect.
        /// </summary>
        public byte[][] GetBulk(string[] keys)
        {
            EntryType?[] types;
            return GetBulk(keys, out types);
        }

        public byte[][] GetBulk(string[] keys, out EntryType?[] types)
        {
            Cache cache = GetCache();
            // This is sized to the request and pre-filled with nulls, so misses and a null table
            // both give a position-preserving array.
            var results = new byte[keys.Length][];
            types = new EntryType?[keys.Length];

            System.Collections.IDictionary found = cache.GetBulk(keys, BinaryFlag(),
                new ReadThruOptions(ReadMode.None, null), NewContext());

            if (found == null) return results;

            for (int i = 0; i < keys.Length; i++)
            {
                // A key that is duplicated in the request reads the same entry for each position.
                CompressedValueEntry entry = found[keys[i]] as CompressedValueEntry;
                types[i] = entry != null && entry.Value != null ? (EntryType?) entry.Type : null;
                results[i] = ToBytes(cache, entry);
            }
            return results;
        }

        /// <summary>Refreshes the idle/sliding expiration of the entries that exist.</summary>
        public void Touch(System.Collections.Generic.IList<string> keys)
        {
            GetCache().Touch(new System.Collections.Generic.List<string>(keys), NewContext());
        }

        /// <summary>Count of the given keys currently in the cache, for EXISTS and DEL.</summary>
        public int CountExisting(IList keys)
        {
            Hashtable found = GetCache().Contains(keys, NewContext());
            if (found == null) return 0;
            ArrayList present = found["items-found"] as ArrayList;
            return present == null ? 0 : present.Count;
        }

        public bool Contains(string key)
        {
            return CountExisting(new ArrayList { key }) > 0;
        }

        private static byte[] ToBytes(Cache cache, CompressedValueEntry entry)
        {
            if (entry == null || entry.Value == null) return null;

            // NCache caches arbitrary .NET objects, not bytes; a Redis client has nothing else
            // to ask for, so anything not already binary is converted unconditionally.
            UserBinaryObject ubo = entry.Value as UserBinaryObject;
            if (ubo == null)
            {
                BitSet flagMap = entry.Flag;
                ubo = cache.SocketServerDataService.GetClientData(entry.Value, ref flagMap, null) as UserBinaryObject;
            }
            // A value that is binary but has no backing array comes back as an empty value rather
            // than as a miss.
            return ubo == null ? null : ubo.GetInternalArray() ?? Empty;
        }

        public void Set(string key, byte[] value, ExpirationHint expiration)
        {
            Cache cache = GetCache();
            cache.Insert(key, ToUserBinary(cache, value), expiration, null, null,
                null, null, null, BinaryFlag(), null, 0, LockAccessType.IGNORE_LOCK,
                null, null, NewContext(), null, null);
        }

        /// <returns>True when the value was added; false when the key already existed.</returns>
        public bool Add(string key, byte[] value, ExpirationHint expiration)
        {
            Cache cache = GetCache();
            try
            {
                cache.Add(key, ToUserBinary(cache, value), expiration, null, null,
                    null, null, null, BinaryFlag(), null, null, NewContext(), null, null, null);
                return true;
            }
            catch (OperationFailedException ex)
            {
                // 80002: an entry with the same key already exists.
                if (ex.ErrorCode == 80002) return false;
                throw;
            }
        }

        /// <summary>Returns the previous value, or null when the key did not exist.</summary>
        public byte[] Remove(string key)
        {
            Cache cache = GetCache();
            CompressedValueEntry removed = cache.Remove(key, BinaryFlag(), null, null, 0,
                LockAccessType.IGNORE_LOCK, null, NewContext());
            return ToBytes(cache, removed);
        }

        public void Clear()
        {
            Cache cache = GetCache();
            OperationContext context = NewContext();
            // The clear is asked to run asynchronously, so it may return before the entries are
            // gone.
            context.Add(OperationContextFieldName.AsyncOperation, true);
            cache.Clear(BinaryFlag(), null, context);
        }

        public bool Delete(string key)
        {
            // This discards the value and reports only whether anything was removed.
            return GetCache().Remove(key, BinaryFlag(), null, null, 0,
                LockAccessType.IGNORE_LOCK, null, NewContext()) != null;
        }

        private static object ToUserBinary(Cache cache, byte[] value)
        {
            // Wraps the bytes in the UserBinaryObject shape the cache stores binary data in.
            return UserBinaryObject.CreateUserBinaryObject(value ?? new byte[0], null);
        }

        // ------------------------------------------------------------------
        //  Expiration
        // ------------------------------------------------------------------

        /// <summary>An absolute expiration at an exact UTC instant.</summary>
        public ExpirationHint CreateAbsoluteExpiration(System.DateTime utcDeadline)
        {
            // The deadline is normalised to UTC, so a local DateTime given here still lands on the
            // correct instant.
            return FixedExpiration.Create(GetCache().Context.FakeObjectPool, utcDeadline.ToUniversalTime());
        }

        /// <summary>Attaches an absolute expiry to an entry that has none.</summary>
        public bool AddExpiration(string key, ExpirationHint expiration)
        {
            return GetCache().AddExpirationHint(key, expiration, NewContext());
        }

        /// <summary>
        /// Replaces the whole expiration of an existing entry with an absolute one, or with
        /// none when <paramref name="deadline"/> is null.
        ///
        /// Returns false when the key does not exist. The entry is re-inserted rather than its
        /// hint mutated in place, which avoids mutating an entry shared with other readers.
        /// </summary>
        public bool ReplaceExpiration(string key, DateTime? deadline)
        {
            Cache cache = GetCache();
            object lockHandle = null;
            DateTime lockDate = DateTime.Now;
            ulong lockId = 0;
            CacheEntry entry = cache.GetCacheEntry(key, null, null, ref lockHandle,
                ref lockDate, TimeSpan.Zero, LockAccessType.IGNORE_LOCK, NewContext(), ref lockId) as CacheEntry;

            if (entry == null) return false;

            // Nothing to remove: an entry with no expiration needs no re-insert.
            if (deadline == null && entry.ExpirationHint == null) return true;

            // The entry is cloned and the clone re-inserted, so the cached original is never
            // changed under other readers.
            CacheEntry updated = entry.DeepClone(cache.Context.FakeObjectPool, false);
            updated.SetExpirationHintWithoutReturnToPool(
                deadline != null ? CreateAbsoluteExpiration(deadline.Value) : null);

            OperationContext context = NewContext();
            context.Add(OperationContextFieldName.AsyncOperation, true);
            // An asynchronous insert can return before the new hint applies, so an immediate TTL
            // read may still show the old one.
            cache.Insert(key, updated, context);
            return true;
        }

        /// <summary>
        /// The remaining lifetime in milliseconds, -1 when present without an expiration, or -2 when
        /// the key does not exist. This is Redis's PTTL convention exactly.
        ///
        /// Only an absolute expiration has an unambiguous remaining time, which is why sliding
        /// (idle) and dependency expirations are reported as having no TTL rather than being
        /// given a figure that would be wrong as a matter of course.
        /// </summary>
        public long GetTtlMilliseconds(string key)
        {
            Cache cache = GetCache();
            object lockHandle = null;
            DateTime lockDate = DateTime.Now;
            ulong lockId = 0;
            CacheEntry entry = cache.GetCacheEntry(key, null, null, ref lockHandle,
                ref lockDate, TimeSpan.Zero, LockAccessType.IGNORE_LOCK, NewLookupContext(), ref lockId) as CacheEntry;

            if (entry == null) return -2;

            DateTime? deadline = FindAbsoluteExpiry(entry.ExpirationHint, key);
            if (deadline == null) return -1;

            double remaining = (deadline.Value - DateTime.UtcNow).TotalMilliseconds;
            // A deadline already passed but not yet evicted reports 0, never a negative number,
            // which would be confused with -1 or -2.
            return remaining > 0 ? (long) remaining : 0;
        }

        /// <summary>
        /// Locates the absolute expiry inside a possibly aggregate hint, taking the earliest
        /// absolute expiry among an aggregate's children.
        /// </summary>
        private static DateTime? FindAbsoluteExpiry(ExpirationHint hint, string key)
        {
            if (hint == null) return null;

            FixedExpiration fixedHint = hint as FixedExpiration;
            // A fixed hint returns at once. Its AbsoluteTime is compared with UtcNow by the
            // caller, so it is assumed to be UTC.
            if (fixedHint != null) return fixedHint.AbsoluteTime;

            if (hint is IdleExpiration)
            {
                RespLog.Detail("RespCacheGateway.Ttl", "key '" + key + "' has a sliding (idle) expiration, which has no Redis equivalent; reporting no TTL.");
                return null;
            }

            AggregateExpirationHint aggregate = hint as AggregateExpirationHint;
            if (aggregate != null)
            {
                DateTime? earliest = null;
                foreach (ExpirationHint child in aggregate.Hints)
                {
                    DateTime? candidate = FindAbsoluteExpiry(child, key);
                    // For example, children expiring at 10:05 and 10:02 give 10:02, the first
                    // moment the aggregate can expire.
                    if (candidate != null && (earliest == null || candidate.Value < earliest.Value))
                        earliest = candidate;
                }
                return earliest;
            }

            // Dependency-based expiry has no time at all, so it is reported as no TTL.
            return null;
        }

        /// <summary>
        /// Removes the expiration from an entry. False when the key does not exist or has no
        /// expiration, as Redis answers PERSIST.
        /// </summary>
        public bool Persist(string key)
        {
            long ttl = GetTtlMilliseconds(key);
            // A key with only a sliding or dependency expiration also reports -1, so PERSIST
            // leaves it untouched and answers false.
            if (ttl == -2 || ttl == -1) return false;
            return ReplaceExpiration(key, null);
        }

        private static readonly byte[] Empty = new byte[0];
    }
}
