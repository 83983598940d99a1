/*
 * Carries out the public cache operations of one node by taking _syncRoot, reading the entry with
 * GetInternal and dropping it first if its expiration has passed. It then checks item locks, sets
 * versions and times, and calls the abstract store methods that subclasses implement. Each change
 * is queued for the persistence store and counted in the performance counters. Add, update and
 * remove events go to the listener after the lock is released, but expirations found during an
 * operation are announced while it is still held. Enumerations keep a key snapshot per pointer id
 * and hand it out in fixed-size chunks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching.Topologies.Local
{
    /// <summary>
    /// The rules of a cache on one node: locks, versions, expiration on use, statistics, events
    /// and enumeration, over the store operations its subclasses carry out.
    /// </summary>
    public abstract partial class LocalCacheBase : CacheBase
    {
        /// <summary>Keys handed out per chunk of an enumeration.</summary>
        private const int EnumerationChunkSize = 1000;

        /// <summary>An enumeration left untouched this long is dropped.</summary>
        private static readonly TimeSpan EnumerationIdleTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Holds the hit and miss counts; Count and MaxSize are refreshed each time Statistics is
        /// read.
        /// </summary>
        protected CacheStatistics _stats;
        protected CacheBase _parentCache;
        /// <summary>
        /// Guards the store and _enumerations; HashedLocalCache takes the same lock around its
        /// bucket table and direct removals.
        /// </summary>
        protected readonly object _syncRoot = new object();

        /// <summary>
        /// Keyed by pointer id; a state lives from the first chunk until the last chunk, a Clear,
        /// or EnumerationIdleTimeout without use.
        /// </summary>
        private readonly Dictionary<string, EnumerationState> _enumerations = new Dictionary<string, EnumerationState>();

        private class EnumerationState
        {
            /// <summary>
            /// Keys is the snapshot taken at the first chunk, Position the index of the next key to
            /// hand out, and LastAccess is in UTC.
            /// </summary>
            public object[] Keys;
            public int Position;
            public DateTime LastAccess;
        }

        protected LocalCacheBase(IDictionary properties, CacheBase parentCache, ICacheEventsListener listener, CacheRuntimeContext context)
            : base(properties, listener, context)
        {
            _stats = new CacheStatistics();
            _parentCache = parentCache;
        }

        #region Store operations

        /// <summary>
        /// The store methods below are called by this class with _syncRoot already held, and they
        /// apply no expiration, item-lock or version rules of their own.
        /// </summary>
        internal abstract CacheAddResult AddInternal(object key, CacheEntry cacheEntry, bool isUserOperation, OperationContext operationContext);

        internal abstract bool AddInternal(object key, ExpirationHint eh, OperationContext operationContext);

        internal abstract CacheInsResult InsertInternal(object key, CacheEntry cacheEntry, bool isUserOperation, CacheEntry oldEntry, OperationContext operationContext, bool updateIndex);

        internal abstract CacheEntry RemoveInternal(object key, ItemRemoveReason removalReason, bool isUserOperation, OperationContext operationContext, bool cloneEntry, bool needUserPayload);

        internal abstract CacheEntry GetInternal(object key, bool isUserOperation, OperationContext operationContext, bool cloneEntry, bool needUserPayload);

        internal abstract bool ContainsInternal(object key);

        internal abstract void ClearInternal();

        /// <summary>A snapshot of the keys in the store.</summary>
        internal abstract object[] GetKeysInternal();

        #endregion

        /// <summary>
        /// Returns the same shared object on every call, with its count and size overwritten.
        /// </summary>
        public override CacheStatistics Statistics
        {
            get
            {
                _stats.Count = Count;
                _stats.MaxSize = MaxSize;
                return _stats;
            }
        }

        /// <summary>
        /// An expired entry is removed as a side effect and the key reports as absent.
        /// </summary>
        public override bool Contains(object key, OperationContext operationContext)
        {
            lock (_syncRoot)
            {
                CacheEntry e = GetInternal(key, false, operationContext, false, false);
                return e != null && !RemoveIfExpired(key, e, operationContext);
            }
        }

        public override CacheAddResult Add(object key, CacheEntry cacheEntry, bool notify, OperationContext operationContext)
        {
            CacheAddResult result;
            lock (_syncRoot)
            {
                // An expired entry under the key is removed first so the add can take its place; a
                // live one is left for AddInternal to report as existing.
                CacheEntry existing = GetInternal(key, false, operationContext, false, false);
                if (existing != null)
                    RemoveIfExpired(key, existing, operationContext);

                // Only an unset version is changed: a new entry with 0 becomes 1, one that already
                // carries 5 keeps 5.
                if (cacheEntry.Version == 0)
                    cacheEntry.Version = 1;
                result = AddInternal(key, cacheEntry, true, operationContext);
                PersistAdd(key, result, operationContext);
                if (result == CacheAddResult.Success || result == CacheAddResult.SuccessNearEviction)
                    _context.PerfStatsColl?.IncrementAddPerSecStats();
                // The count counter is refreshed whatever the outcome, including a refused add.
                _context.PerfStatsColl?.IncrementCountStats(Count);
            }

            // Listeners are called outside the lock, so they may call back into the cache.
            if (notify && (result == CacheAddResult.Success || result == CacheAddResult.SuccessNearEviction))
                NotifyItemAdded(key, operationContext);
            return result;
        }

        /// <summary>
        /// Adds the hint only to a live entry; false when the key is missing or has just expired.
        /// </summary>
        public override bool Add(object key, ExpirationHint eh, OperationContext operationContext)
        {
            lock (_syncRoot)
            {
                CacheEntry e = GetInternal(key, false, operationContext, false, false);
                if (e == null || RemoveIfExpired(key, e, operationContext))
                    return false;
                return AddInternal(key, eh, operationContext);
            }
        }

        public override CacheInsResultWithEntry Insert(object key, CacheEntry cacheEntry, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            CacheInsResultWithEntry result = new CacheInsResultWithEntry();
            lock (_syncRoot)
            {
                CacheEntry oldEntry = GetInternal(key, false, operationContext, false, false);
                if (oldEntry != null && RemoveIfExpired(key, oldEntry, operationContext))
                    oldEntry = null;

                // The lock is checked only when a live item exists and the caller does not ignore
                // locks. A mismatch returns ItemLocked with nothing stored, counted or announced.
                if (oldEntry != null && accessType != LockAccessType.IGNORE_LOCK && !oldEntry.CompareLock(lockId))
                {
                    result.Result = CacheInsResult.ItemLocked;
                    return result;
                }

                // Versions count up across replacements: a new key starts at 1, and replacing an
                // entry at version 4 gives 5. The creation time survives a replacement, while the
                // modified time is always now in UTC.
                cacheEntry.Version = oldEntry == null ? 1 : oldEntry.Version + 1;
                if (oldEntry != null)
                    cacheEntry.CreationTime = oldEntry.CreationTime;
                cacheEntry.LastModifiedTime = DateTime.UtcNow;

                result.Result = InsertInternal(key, cacheEntry, true, oldEntry, operationContext, true);
                PersistInsert(key, result.Result, operationContext);
                if (result.Result == CacheInsResult.Success)
                    _context.PerfStatsColl?.IncrementAddPerSecStats();
                else if (result.Result == CacheInsResult.SuccessOverwrite)
                    _context.PerfStatsColl?.IncrementUpdPerSecStats();
                _context.PerfStatsColl?.IncrementCountStats(Count);
                // The caller gets the previous live entry back, or null when the key was new or
                // had just expired.
                result.Entry = oldEntry;
            }

            // A new key raises an added event and a replacement raises an updated event; other
            // results raise none.
            if (notify)
            {
                if (result.Result == CacheInsResult.Success)
                    NotifyItemAdded(key, operationContext);
                else if (result.Result == CacheInsResult.SuccessOverwrite)
                    NotifyItemUpdated(key, operationContext);
            }
            return result;
        }

        public override CacheEntry Remove(object key, ItemRemoveReason ir, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            CacheEntry e;
            lock (_syncRoot)
            {
                // A missing or just-expired key returns null. The expired case has already fired
                // its own removal event with the Expired reason.
                e = GetInternal(key, false, operationContext, false, false);
                if (e == null || RemoveIfExpired(key, e, operationContext))
                    return null;

                // A live item whose lock does not match throws instead of returning a result.
                if (accessType != LockAccessType.IGNORE_LOCK && !e.CompareLock(lockId))
                    throw new OperationFailedException("Item is locked.");

                e = RemoveInternal(key, ir, true, operationContext, false, true);
                PersistRemove(key, e, operationContext);
                _context.PerfStatsColl?.IncrementDelPerSecStats();
                _context.PerfStatsColl?.IncrementCountStats(Count);
            }

            if (e != null && notify)
                NotifyItemRemoved(key, e, ir, operationContext);
            return e;
        }

        /// <summary>
        /// The lock id and date are in/out: on a lock conflict they come back holding the current
        /// holder's values, with a null entry.
        /// </summary>
        public override CacheEntry Get(object key, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext)
        {
            lock (_syncRoot)
            {
                CacheEntry e = GetInternal(key, true, operationContext, false, true);
                // The cache's own looks at a key (InternalOperation) are neither hits nor misses.
                bool counted = operationContext == null || !operationContext.Contains(OperationContextFieldName.InternalOperation);
                if (counted) _context.PerfStatsColl?.IncrementGetPerSecStats();
                // A miss counts both a missing key and one that has just expired here.
                if (e == null || RemoveIfExpired(key, e, operationContext))
                {
                    if (counted)
                    {
                        _stats.BumpMissCount();
                        _context.PerfStatsColl?.IncrementMissPerSecStats();
                    }
                    return null;
                }

                // ACQUIRE tries to take the lock and DONT_ACQUIRE only checks that the caller's
                // lock id matches. Either failure returns null after the get was counted, but
                // counts it neither as a hit nor a miss.
                if (accessType == LockAccessType.ACQUIRE)
                {
                    // A lock held by another comes back in lockId and lockDate, with no entry.
                    if (!e.Lock(lockExpiration, ref lockId, ref lockDate))
                        return null;
                }
                else if (accessType == LockAccessType.DONT_ACQUIRE)
                {
                    if (!e.CompareLock(lockId))
                    {
                        lockId = e.LockId;
                        lockDate = e.LockDate;
                        return null;
                    }
                }

                version = e.Version;
                // Only a variant (sliding) hint is reset by a read, which pushes its expiry back;
                // absolute hints are left as they are.
                if (e.ExpirationHint != null && e.ExpirationHint.IsVariant)
                {
                    e.ExpirationHint.Reset(_context);
                    // A full-data client cache's read slides the item in the cache behind it too.
                    _context.DatasetSyncManager?.AddToTouch((string)key);
                }
                if (counted)
                {
                    _stats.BumpHitCount();
                    _context.PerfStatsColl?.IncrementHitsPerSecStats();
                }
                return e;
            }
        }

        /// <summary>
        /// The store and the persistence store are emptied, and every open enumeration is dropped.
        /// A pointer in the middle of an enumeration therefore starts again from a fresh snapshot
        /// on its next call.
        /// </summary>
        public override void Clear(OperationContext operationContext)
        {
            lock (_syncRoot)
            {
                ClearInternal();
                PersistClear();
                _enumerations.Clear();
                _context.PerfStatsColl?.IncrementCountStats(Count);
            }

            // Listeners get one cleared event, not a removal per item.
            ICacheEventsListener listener = Listener;
            if (listener != null)
                listener.OnCacheCleared(operationContext, new EventContext());
        }

        /// <summary>
        /// Returns false with lockId set to null when the key has no live entry; otherwise the
        /// result of the entry's own Lock.
        /// </summary>
        public override bool Lock(object key, LockExpiration lockExpiration, ref object lockId, ref DateTime lockDate, OperationContext operationContext)
        {
            lock (_syncRoot)
            {
                CacheEntry e = GetInternal(key, false, operationContext, false, false);
                if (e == null || RemoveIfExpired(key, e, operationContext))
                {
                    lockId = null;
                    return false;
                }
                return e.Lock(lockExpiration, ref lockId, ref lockDate);
            }
        }

        /// <summary>
        /// A preemptive unlock releases any holder. Otherwise the lock is released only when the id
        /// equals the holder's, and a null id releases nothing; a missing key is ignored.
        /// </summary>
        public override void UnLock(object key, object lockId, bool isPreemptive, OperationContext operationContext)
        {
            lock (_syncRoot)
            {
                CacheEntry e = GetInternal(key, false, operationContext, false, false);
                if (e == null)
                    return;
                if (isPreemptive || (lockId != null && lockId.Equals(e.LockId)))
                    e.ReleaseLock();
            }
        }

        /// <summary>
        /// Expired keys are removed on the way, and live keys without an expiration hint are left
        /// untouched.
        /// </summary>
        public override void Touch(List<string> keys, OperationContext operationContext)
        {
            lock (_syncRoot)
            {
                foreach (string key in keys)
                {
                    CacheEntry e = GetInternal(key, false, operationContext, false, false);
                    if (e == null || RemoveIfExpired(key, e, operationContext))
                        continue;
                    if (e.ExpirationHint != null)
                        e.ExpirationHint.Reset(_context);
                }
            }
        }

        /// <summary>
        /// The next chunk of keys of the enumeration behind <paramref name="pointer"/>. The keys are
        /// taken when the first chunk is asked for, so each key that was then in the cache comes
        /// back exactly once.
        /// </summary>
        public override EnumerationDataChunk GetNextChunk(EnumerationPointer pointer, OperationContext operationContext)
        {
            lock (_syncRoot)
            {
                // Idle states are dropped before the lookup, so a pointer unused past the timeout
                // starts over with a new snapshot.
                DropIdleEnumerations();

                EnumerationState state;
                if (!_enumerations.TryGetValue(pointer.Id, out state))
                {
                    state = new EnumerationState();
                    state.Keys = GetKeysInternal();
                    _enumerations[pointer.Id] = state;
                }
                state.LastAccess = DateTime.UtcNow;

                // With 2500 keys the chunks hold 1000, 1000 and 500; the third reaches the end and
                // is marked last. An empty cache returns an empty last chunk on the first call.
                int count = Math.Min(EnumerationChunkSize, state.Keys.Length - state.Position);
                List<string> data = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    object key = state.Keys[state.Position + i];
                    // Keys that are not strings are converted with Convert.ToString.
                    data.Add(key as string ?? Convert.ToString(key));
                }
                state.Position += count;

                EnumerationDataChunk chunk = new EnumerationDataChunk();
                chunk.Data = data;
                chunk.Pointer = pointer;
                if (state.Position >= state.Keys.Length)
                {
                    pointer.HasFinished = true;
                    chunk.IsLastChunk = true;
                    // The state is dropped at the last chunk, so reusing the same pointer id
                    // begins a new enumeration.
                    _enumerations.Remove(pointer.Id);
                }
                return chunk;
            }
        }

        /// <summary>
        /// Removes the item when its expiration has passed, and tells the listener. Used by the
        /// expiration manager's cleanup.
        /// </summary>
        internal bool RemoveIfExpired(object key, ItemRemoveReason reason = ItemRemoveReason.Expired)
        {
            // Takes _syncRoot itself, so the expiration manager can call it from its own thread. A
            // missing key returns false.
            lock (_syncRoot)
            {
                CacheEntry e = GetInternal(key, false, null, false, false);
                return e != null && RemoveIfExpired(key, e, null, reason);
            }
        }

        private bool RemoveIfExpired(object key, CacheEntry e, OperationContext operationContext, ItemRemoveReason reason = ItemRemoveReason.Expired)
        {
            // The hint alone decides; an entry without one never expires here.
            if (e.ExpirationHint == null || !e.ExpirationHint.DetermineExpiration(_context))
                return false;

            // Once the hint reports expiry this returns true, and the listener is told while the
            // caller still holds _syncRoot.
            CacheEntry removed = RemoveInternal(key, reason, false, operationContext, false, true);
            PersistRemove(key, removed, operationContext);
            _context.PerfStatsColl?.IncrementExpiryPerSecStats();
            _context.PerfStatsColl?.IncrementCountStats(Count);
            if (removed != null)
                NotifyItemRemoved(key, removed, reason, operationContext);
            return true;
        }

        private void DropIdleEnumerations()
        {
            List<string> idle = null;
            // Ids are collected first and removed afterwards, since a Dictionary cannot be changed
            // while it is enumerated; callers hold _syncRoot.
            foreach (KeyValuePair<string, EnumerationState> pair in _enumerations)
            {
                if (DateTime.UtcNow - pair.Value.LastAccess > EnumerationIdleTimeout)
                    (idle ?? (idle = new List<string>())).Add(pair.Key);
            }
            if (idle != null)
                foreach (string id in idle) _enumerations.Remove(id);
        }

        private void NotifyItemAdded(object key, OperationContext operationContext)
        {
            // Listener is read once into a local, so the null check and the call use the same
            // listener. Each event gets a new EventContext.
            ICacheEventsListener listener = Listener;
            if (listener != null)
                listener.OnItemAdded(key, operationContext, new EventContext());
        }

        private void NotifyItemUpdated(object key, OperationContext operationContext)
        {
            ICacheEventsListener listener = Listener;
            if (listener != null)
                listener.OnItemUpdated(key, operationContext, new EventContext());
        }

        private void NotifyItemRemoved(object key, CacheEntry e, ItemRemoveReason reason, OperationContext operationContext)
        {
            ICacheEventsListener listener = Listener;
            if (listener != null)
                listener.OnItemRemoved(key, e, reason, operationContext, new EventContext());
        }
    }
}
