using System;
using System.Collections.Generic;

using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Collections;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Counter;
using Alachisoft.NCache.Caching.DataTypes.List;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.DataTypes.Counter.Operations;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.SocketServer.Resp.DataTypes
{
    /// <summary>
    /// Facade over NCache's collection / counter / expiry operation API, used by the RESP
    /// command tables.
    ///
    /// Two rules are baked in here so every command that uses this class is safe by default:
    /// &#160;1. every read / write / administrative call passes an <see cref="OperationContext"/>;
    /// &#160;2. every call re-reads the live cache through <see cref="RespCacheGateway.CacheOrNull"/>
    /// &#160;&#160;&#160;rather than holding a captured reference.  If the cache is down a call throws
    /// &#160;&#160;&#160;"cache is not running".
    ///
    /// A per-key RespKeyLock is available through <see cref="Lock"/> for read-modify-write sequences.
    /// </summary>
    internal sealed class RespDataTypeGateway
    {
        /// <summary>
        /// Module name used for logging; the log calls below pass their own
        /// "RespDataTypeGateway.Method" strings instead.
        /// </summary>
        private const string Module = "RespDataTypeGateway";

        // Collection operations run without a lock handle.
        private const string NoLock = null;

        // The collection operations want an explicit TimeSpan; reads run without a timeout.
        private static readonly TimeSpan NoTimeout = TimeSpan.Zero;

        private readonly RespCacheGateway _gateway;

        public RespDataTypeGateway(RespCacheGateway gateway)
        {
            _gateway = gateway;
        }

        /// <summary>
        /// Read the gateway again on every access so a cache restarted or stopped since the last
        /// call is seen at once; throws InvalidOperationException when no cache is running.
        /// </summary>
        private Alachisoft.NCache.Caching.Cache Cache
        {
            get
            {
                Alachisoft.NCache.Caching.Cache c = _gateway.CacheOrNull;
                if (c == null) throw new InvalidOperationException("cache is not running");
                return c;
            }
        }

        // ------------------------------------------------------------------ context + locking

        private static OperationContext Context()
        {
            return RespCacheGateway.NewLookupContext();
        }

        /// <summary>Per-key advisory lock for a read-modify-write command sequence.</summary>
        public RespKeyLock Lock(string key)
        {
            // Passes CacheOrNull straight through, so this path does not throw "cache is not
            // running" the way the Cache property does.
            return RespKeyLock.Acquire(_gateway.CacheOrNull, key);
        }

        /// <summary>True if the key is bound to <paramref name="type"/>.  A key bound to a
        /// different type — or holding a non-collection value — is a WRONGTYPE error to Redis.</summary>
        public bool Exists(string key, DistributedDataType type, out bool wrongType)
        {
            // Must be set before the try so every return path, including the catch, leaves a
            // defined out value.
            wrongType = false;
            try
            {
                return Cache.GetDataType(new CreateOrGetOperation(key, type), RespCacheGateway.NewLookupContext());
            }
            catch (Exception e)
            {
                // Only a detected type mismatch sets wrongType; any other exception is reported as
                // "not there" with wrongType false.
                if (IsTypeMismatch(e))
                {
                    wrongType = true;
                    return false;
                }
                // Anything else (transient cluster failure, no cache running) is not evidence
                // the key has a different type — report it as plain "not there".
                return false;
            }
        }

        /// <summary>True if the key is bound to <paramref name="type"/> or just created so.
        /// False means the key exists with some other type (WrongType for the caller).</summary>
        public bool Ensure(string key, DistributedDataType type)
        {
            bool wrongType;
            // Order matters: check first, and only when the key is neither present nor of another
            // type fall through to creation.
            if (Exists(key, type, out wrongType)) return true;
            if (wrongType) return false;
            try
            {
                // Another writer may create the key between the Exists check above and this call;
                // the catch handles that race.
                Cache.CreateDataType(NewEntry(type), new CreateOrGetOperation(key, type), Context());
                return true;
            }
            catch (Exception e)
            {
                // A mismatch here means the key appeared with another type after the first check.
                if (IsTypeMismatch(e)) return false;
                // Lost the creation race to another writer — fine, the key exists now.
                bool existsAfterError;
                // Re-check after the failure: if the key now exists with the wanted type, the
                // failed create was only a lost race and counts as success.
                if (Exists(key, type, out existsAfterError)) return true;
                // A key created meanwhile with a different type is reported as WrongType, not as
                // success.
                if (existsAfterError) return false;
                RespLog.Detail("RespDataTypeGateway.Ensure", key + ": " + e.Message);
                return false;
            }
        }

        private static DataTypeEntry NewEntry(DistributedDataType type)
        {
            switch (type)
            {
                case DistributedDataType.List:
                    return new ListEntry(null, null);
                case DistributedDataType.Dictionary:
                    return new DistributedDictionaryEntry(null, null);
                case DistributedDataType.Set:
                case DistributedDataType.HashSet:
                    return new HashSetEntry(null, null);
                case DistributedDataType.Counter:
                    // A new counter starts at 0, so the first INCR on a missing key returns 1.
                    return new CounterEntry(0L, null, null);
                default:
                    throw new NotSupportedException("no entry type for " + type);
            }
        }

        /// <summary>NCache signals "that key holds a different type" by throwing an exception
        /// whose message names the mismatch.  Keep the detection loose — it must never turn an
        /// unrelated failure into a successful Ensure.</summary>
        private static bool IsTypeMismatch(Exception e)
        {
            if (e == null) return false;
            // Match on the exception type name first, then fall back to message text; an exception
            // that fails both tests is not treated as a mismatch.
            string typeOfException = e.GetType().Name;
            if (typeOfException.IndexOf("CollectionTypeMismatch", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // A null message is replaced by the empty string so IndexOf is never called on null.
            string message = e.Message ?? string.Empty;
            return message.IndexOf("is not a", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("not a valid", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ------------------------------------------------------------------ shared list / set / hash

        /// <summary>Cardinality of the item at <paramref name="key"/> — list length, hash field
        /// count or set cardinality.</summary>
        public int Count(string key, DistributedDataType type)
        {
            // Throws, rather than returning 0, when the cache is down or the server call fails;
            // callers handle that.
            CollectionOperation op = new CollectionOperation(key, type, NoLock, NoTimeout);
            op.OperationType = CollectionOperation.OpType.GetCount;
            return Cache.GetCollectionCount(op, Context());
        }

        /// <summary>DEL: remove the whole item, regardless of type, through the cache's ordinary
        /// Remove path.  Failures are logged, not thrown.</summary>
        public void DeleteKey(string key)
        {
            try
            {
                // Failures are logged and swallowed, so DEL on a missing key or during a transient
                // failure never reaches the client as an error.
                _gateway.Remove(key);
            }
            catch (Exception e)
            {
                RespLog.Detail("RespDataTypeGateway.DeleteKey", key + ": " + e.Message);
            }
        }

        // ------------------------------------------------------------------ expiry / ttl

        public long GetTtlMilliseconds(string key)
        {
            try
            {
                return _gateway.GetTtlMilliseconds(key);
            }
            catch (Exception e)
            {
                RespLog.Detail("RespDataTypeGateway.GetTtlMilliseconds", key + ": " + e.Message);
                // Any failure reads as -1, the same value callers receive for a key with no
                // expiry, so the two cases cannot be told apart here.
                return -1L;
            }
        }

        public void SetTtlMilliseconds(string key, long milliseconds)
        {
            // A negative TTL leaves the key untouched; zero sets an absolute expiry of the current
            // UTC instant.
            if (milliseconds < 0L) return;
            try
            {
                // Relative milliseconds become an absolute UTC time, e.g. 1500 ms at 12:00:00.000
                // expires at 12:00:01.500.
                _gateway.AddExpiration(key, _gateway.CreateAbsoluteExpiration(DateTime.UtcNow.AddMilliseconds(milliseconds)));
            }
            catch (Exception e)
            {
                RespLog.Detail("RespDataTypeGateway.SetTtlMilliseconds", key + ": " + e.Message);
            }
        }

        /// <summary>Raw byte[] value of <paramref name="key"/> when it is a string item
        /// (EntryType.String), null otherwise.</summary>
        public byte[] GetString(string key)
        {
            try
            {
                EntryType? entryType;
                byte[] raw = _gateway.Get(key, out entryType, RespCacheGateway.NewLookupContext());
                // Items of any other entry type return null, as does a failure in the catch below,
                // so null means "no string value here" for every reason.
                return entryType == EntryType.String ? raw : null;
            }
            catch (Exception e)
            {
                RespLog.Detail("RespDataTypeGateway.GetString", key + ": " + e.Message);
                return null;
            }
        }

        // ------------------------------------------------------------------ shared maintenance

        /// <summary>Wipe one collection's contents in the cluster (not the container itself).</summary>
        public void Clear(string key, DistributedDataType type)
        {
            CollectionOperation op = new CollectionOperation(key, type, NoLock, NoTimeout);
            op.OperationType = CollectionOperation.OpType.Clear;
            // Throws on failure, unlike the delete and TTL helpers above.
            Cache.ClearCollection(op, Context());
        }

        /// <summary>Every item of a list / hash-set in cluster order.  Walks the operation's
        /// chunk cursor until the server has nothing more, with a repeated-version guard so a
        /// buggy server response can never hang the command thread.</summary>
        public List<ExtendedJsonValueBase> All(string key, DistributedDataType type)
        {
            List<ExtendedJsonValueBase> values = new List<ExtendedJsonValueBase>();
            int index = 0;
            int version = 0;
            // Cursor loop: each round asks for the chunk at (index, version) and moves to the
            // server's NextIndex and Version.
            for (;;)
            {
                GetCollectionChunkOperation op = new GetCollectionChunkOperation(key, type, NoLock, NoTimeout);
                op.OperationType = CollectionOperation.OpType.GetChunk;
                op.Index = index;
                op.Version = version;

                GetCollectionChunkResponseBase response = Cache.GetCollectionChunk(op, Context());
                // A null response ends the walk with whatever was collected so far.
                if (response == null) break;

                // Only list-shaped chunk responses carry values here; any other response type adds
                // nothing but still advances the cursor.
                GetCollectionChunkResponse asList = response as GetCollectionChunkResponse;
                if (asList != null && asList.DataChunk != null)
                    values.AddRange(asList.DataChunk);

                // Stop on the last chunk, or when the server hands back the same cursor it was
                // given; e.g. asking with index 40, version 3 and getting NextIndex 40, Version 3
                // again would otherwise loop forever.
                if (response.IsLastChunk || (response.NextIndex == index && response.Version == version))
                    break;
                index = response.NextIndex;
                version = response.Version;
            }
            return values;
        }

        /// <summary>Every field→value pair of a hash (dictionary).</summary>
        public List<KeyValuePair<string, ExtendedJsonValueBase>> AllPairs(string key)
        {
            List<KeyValuePair<string, ExtendedJsonValueBase>> pairs = new List<KeyValuePair<string, ExtendedJsonValueBase>>();
            int index = 0;
            int version = 0;
            for (;;)
            {
                GetCollectionChunkOperation op = new GetCollectionChunkOperation(key, DistributedDataType.Dictionary, NoLock, NoTimeout);
                op.OperationType = CollectionOperation.OpType.GetChunk;
                op.Index = index;
                op.Version = version;

                GetCollectionChunkResponseBase response = Cache.GetCollectionChunk(op, Context());
                if (response == null) break;

                // Hashes return field/value pairs, so only the paired response type is read; the
                // stop rules match All.
                GetPairedCollectionChunkResponse asPaired = response as GetPairedCollectionChunkResponse;
                if (asPaired != null && asPaired.DataChunk != null)
                    pairs.AddRange(asPaired.DataChunk);

                if (response.IsLastChunk || (response.NextIndex == index && response.Version == version))
                    break;
                index = response.NextIndex;
                version = response.Version;
            }
            return pairs;
        }

        // ------------------------------------------------------------------ strings + counter

        /// <summary>INCR / DECR family: apply a signed delta and return the new value.</summary>
        public long CounterAdd(string key, long delta)
        {
            CounterOperation op = new CounterOperation(key, NoLock, NoTimeout);
            // The operation takes a magnitude plus a direction, e.g. delta -5 becomes Subtract 5.
            // Math.Abs throws OverflowException for long.MinValue.
            op.Value = Math.Abs(delta);
            op.OperationType = delta >= 0
                ? CounterOperation.OpType.Add
                : CounterOperation.OpType.Subtract;
            // Returns the counter value after the change.
            return Cache.CounterOperations(op, Context());
        }

        /// <summary>SET on a counter-typed key: replace the stored value outright.</summary>
        public long CounterSet(string key, long value)
        {
            CounterOperation op = new CounterOperation(key, NoLock, NoTimeout);
            op.Value = value;
            op.OperationType = CounterOperation.OpType.Set;
            return Cache.CounterOperations(op, Context());
        }

        public long CounterGet(string key)
        {
            CounterGetOperation op = new CounterGetOperation(key, NoLock, NoTimeout);
            return Cache.CounterGetOperation(op, Context());
        }

        // ------------------------------------------------------------------ hash (dictionary)

        public void HashSet(string key, IDictionary<string, byte[]> fields)
        {
            // Fields come from an IDictionary, so there are no duplicate field names to merge;
            // every value is stored raw.
            HashVector<string, ExtendedJsonValueBase> pairs = new HashVector<string, ExtendedJsonValueBase>();
            foreach (KeyValuePair<string, byte[]> field in fields)
                pairs[field.Key] = RespValueCodec.Raw(field.Value);

            DictionaryAddOperation op = new DictionaryAddOperation(key, NoLock, NoTimeout);
            // AddForceful writes every field whether or not it already exists, matching HSET
            // overwrite.
            op.OperationType = DictionaryAddOperation.OpType.AddForceful;
            op.Collection = pairs;
            Cache.DictionaryAdd(op, Context());
        }

        /// <summary>Values for <paramref name="fields"/>.</summary>
        public ICollection<ExtendedJsonValueBase> HashGet(string key, IList<string> fields)
        {
            DictionaryGetOperation op = new DictionaryGetOperation(key, NoLock, NoTimeout);
            // The returned collection comes from the cache; its order and handling of absent
            // fields are set there.
            op.Collection = new ClusteredList<string>(fields);
            return Cache.DictionaryGet(op, Context());
        }

        /// <returns>How many of <paramref name="fields"/> actually existed.</returns>
        public int HashRemove(string key, IList<string> fields)
        {
            DictionaryRemoveOperation op = new DictionaryRemoveOperation(key, NoLock, NoTimeout);
            op.OperationType = DictionaryRemoveOperation.OpType.MultipleKeys;
            op.Collection = new ClusteredList<string>(fields);
            return Cache.DictionaryRemove(op, Context());
        }

        public bool HashContains(string key, string field)
        {
            DictionaryContainsOperation op = new DictionaryContainsOperation(key, NoLock, NoTimeout);
            op.Key = field;
            op.OperationType = DictionaryContainsOperation.OpType.Key;
            return Cache.DictionaryContains(op, Context());
        }

        // ------------------------------------------------------------------ list

        public void ListPush(string key, IList<byte[]> values, bool atHead)
        {
            // Only tail pushes of more than one value are batched; a single RPUSH and every LPUSH
            // take the per-value path below.
            if (!atHead && values.Count > 1)
            {
                // Multi-value RPUSH: one chunk instead of N round trips.
                ClusteredList<ExtendedJsonValueBase> entries = new ClusteredList<ExtendedJsonValueBase>();
                foreach (byte[] value in values) entries.Add(RespValueCodec.Raw(value));
                ListAddWithoutIndexOperation op = new ListAddWithoutIndexOperation(key, NoLock, NoTimeout);
                op.Collection = entries;
                op.OperationType = ListAddWithoutIndexOperation.OpType.AddRangeAtEnd;
                Cache.ListAddWithoutIndex(op, Context());
                return;
            }

            // Head pushes go one value at a time so each lands in front of the previous one:
            // pushing a, b, c gives c, b, a, as LPUSH requires.
            foreach (byte[] value in values)
            {
                ClusteredList<ExtendedJsonValueBase> one = new ClusteredList<ExtendedJsonValueBase> { RespValueCodec.Raw(value) };
                ListAddWithoutIndexOperation op = new ListAddWithoutIndexOperation(key, NoLock, NoTimeout);
                op.Collection = one;
                op.OperationType = atHead
                    ? ListAddWithoutIndexOperation.OpType.AddAtStart
                    : ListAddWithoutIndexOperation.OpType.AddAtEnd;
                Cache.ListAddWithoutIndex(op, Context());
            }
        }

        public ExtendedJsonValueBase ListItemAt(string key, int index)
        {
            ListGetItemOperation op = new ListGetItemOperation(key, NoLock, NoTimeout);
            op.Index = index;
            op.OperationType = ListGetItemOperation.OpType.Get;
            return Cache.ListGetItem(op, Context());
        }

        /// <summary>Up to <paramref name="count"/> items starting at <paramref name="index"/>.</summary>
        public IList<ExtendedJsonValueBase> ListRange(string key, int index, int count)
        {
            ListGetBulkOperation op = new ListGetBulkOperation(key, NoLock, NoTimeout);
            op.Index = index;
            op.Count = count;
            // Count is an upper bound; fewer items may come back near the end of the list.
            return Cache.ListGetBulk(op, Context());
        }

        public void ListRemoveAt(string key, int index)
        {
            ListRemoveWithIndexOperation op = new ListRemoveWithIndexOperation(key, NoLock, NoTimeout);
            op.Arg1 = index;
            op.OperationType = ListRemoveWithIndexOperation.OpType.RemoveSingle;
            Cache.ListRemoveWithIndex(op, Context());
        }

        public void ListSet(string key, int index, byte[] value)
        {
            ListInsertWithIndexOperation op = new ListInsertWithIndexOperation(key, NoLock, NoTimeout);
            op.Index = index;
            op.Item = RespValueCodec.Raw(value);
            // Update replaces the element at index; ListInsertAt uses Insert, which shifts later
            // elements right.
            op.OperationType = ListInsertWithIndexOperation.OpType.Update;
            Cache.ListInsertWithIndex(op, Context());
        }

        /// <summary>LINSERT: insert <paramref name="value"/> at <paramref name="index"/>.</summary>
        public void ListInsertAt(string key, int index, byte[] value)
        {
            ListInsertWithIndexOperation op = new ListInsertWithIndexOperation(key, NoLock, NoTimeout);
            op.Index = index;
            op.Item = RespValueCodec.Raw(value);
            op.OperationType = ListInsertWithIndexOperation.OpType.Insert;
            Cache.ListInsertWithIndex(op, Context());
        }

        /// <summary>Remove <paramref name="count"/> items starting at <paramref name="index"/>;
        /// a non-positive count removes nothing.</summary>
        public void ListRemoveRange(string key, int index, int count)
        {
            // A non-positive count returns before any cache call, so it never reaches the server.
            if (count <= 0) return;
            ListRemoveWithIndexOperation op = new ListRemoveWithIndexOperation(key, NoLock, NoTimeout);
            op.Arg1 = index;
            op.Arg2 = count;
            op.OperationType = ListRemoveWithIndexOperation.OpType.RemoveWithReturnValue;
            Cache.ListRemoveWithIndex(op, Context());
        }

        // ------------------------------------------------------------------ set

        /// <summary>Adds <paramref name="members"/> forcefully (no type/shape validation —
        /// callers pre-create the key with Ensure() when one is needed).</summary>
        public void SetAdd(string key, IList<byte[]> members)
        {
            // Set members use the Tagged encoding while lists and hashes use Raw; SetRemove and
            // SetContains must use Tagged as well or their lookups would not match stored members.
            ClusteredHashSet<ExtendedJsonValueBase> set = new ClusteredHashSet<ExtendedJsonValueBase>();
            foreach (byte[] member in members)
                set.Add(RespValueCodec.Tagged(member));

            HashSetAddOperation op = new HashSetAddOperation(key, NoLock, NoTimeout);
            // Members equal under the set's comparison collapse to one entry before sending.
            op.OperationType = HashSetAddOperation.OpType.AddRangeForceful;
            op.Collection = set;
            Cache.HashSetAdd(op, Context());
        }

        /// <returns>How many members were actually removed.</returns>
        public int SetRemove(string key, IList<byte[]> members)
        {
            ClusteredHashSet<ExtendedJsonValueBase> set = new ClusteredHashSet<ExtendedJsonValueBase>();
            foreach (byte[] member in members)
                set.Add(RespValueCodec.Tagged(member));

            HashSetRemoveOperation op = new HashSetRemoveOperation(key, NoLock, NoTimeout);
            op.Collection = set;
            // Returns the server's removed count, which can be lower than the number of members
            // passed.
            return Cache.HashSetRemove(op, Context());
        }

        public bool SetContains(string key, byte[] member)
        {
            HashSetContainsOperation op = new HashSetContainsOperation(key, NoLock, NoTimeout);
            op.Item = RespValueCodec.Tagged(member);
            return Cache.HashSetContains(op, Context());
        }

        public ICollection<ExtendedJsonValueBase> SetRandom(string key, int count)
        {
            try
            {
                HashSetGetRandomOperation op = new HashSetGetRandomOperation(key, NoLock, NoTimeout);
                op.Count = count;
                // Any failure returns an empty list, so callers see the same reply as for an empty
                // set.
                return Cache.HashSetGet(op, Context());
            }
            catch (Exception e)
            {
                RespLog.Detail("RespDataTypeGateway.SetRandom", key + ": " + e.Message);
                return new List<ExtendedJsonValueBase>();
            }
        }

        /// <summary>SPOP: removes and returns one random member, or null if none was returned.
        /// The removed member is read from the response's Values, then OldValues.</summary>
        public ExtendedJsonValueBase SetPop(string key)
        {
            try
            {
                HashSetRemoveRandomOperation op = new HashSetRemoveRandomOperation(key, NoLock, NoTimeout);
                InsertCollectionResponse response = Cache.HashSetRemoveRndom(op, Context());
                if (response == null) return null;
                // The popped member is taken from Values first and from OldValues only when Values
                // is empty; null covers both an empty set and a failure.
                if (response.Values != null && response.Values.Count > 0) return response.Values[0];
                if (response.OldValues != null && response.OldValues.Count > 0) return response.OldValues[0];
                return null;
            }
            catch (Exception e)
            {
                RespLog.Detail("RespDataTypeGateway.SetPop", key + ": " + e.Message);
                return null;
            }
        }
    }
}
