/*
 * Keeps a dictionary of string keys to JSON values inside a cache entry and applies add, update,
 * remove, lookup, clear and chunked enumeration requests to it. Add and Remove adjust the entry's
 * size total and bump the data type version. Their responses carry the changed pairs for
 * write-through or notifiers, plus an idempotent operation that ExecuteIdempotentOperation replays
 * after a version check. A second map records the bridge operation time last applied to each key,
 * so an asynchronous bridge write with an older time is dropped. Chunked reads use the version to
 * detect changes between chunks, and transactions and state transfer go through the underlying
 * HashVector.
 */
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.DataTypes.Collection;
using Alachisoft.NCache.Caching.DataTypes.Dictionary;
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.DataTypes.IdempotentOperations;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections;

namespace Alachisoft.NCache.Caching.DataTypes
{
    public class DistributedDictionaryEntry : CollectionEntry, IDistributedDictionaryEntry
    {
        /// <summary>
        /// Holds the dictionary contents; each change made here is paired with a size update so
        /// that InMemorySize stays in step with the pairs.
        /// </summary>
        private HashVector<string, ExtendedJsonValueBase> _data = new HashVector<string, ExtendedJsonValueBase>();
        // Map of key to hpTime when it was last updated. This map is used on the bridge operations
        // to ensure that only the most recently timestamped operation is applied.
        private IDictionary<string, HPTime> _operationTimeForKeys = new HashVector<string, HPTime>();

        public DistributedDictionaryEntry() : base() { }

        public DistributedDictionaryEntry(ExpirationHint expiryHint, EvictionHint evictionHint) : base(expiryHint, evictionHint) { }

        public DistributedDictionaryEntry(object value, ExpirationHint expiryHint, EvictionHint evictionHint) : base(value, expiryHint, evictionHint) { }

        /// <summary>
        /// Used only by Clone; it stores the given map itself rather than a new one.
        /// </summary>
        private DistributedDictionaryEntry(HashVector<string, ExtendedJsonValueBase> data, object value, ExpirationHint expiryHint, EvictionHint evictionHint) : base(value, expiryHint, evictionHint)
        {
            _data = data;
        }

        public override EntryType Type => EntryType.DistributedDictionaryEntry;

        /// <summary>
        /// Adds the running size of keys and values, which Add and Remove maintain through
        /// UpdateSize, IncrementSize and DecrementSize.
        /// </summary>
        public override int InMemorySize => base.InMemorySize + collectionSize;

        public override object Clone()
        {
            // The clone receives this entry's own _data instance, so both entries see the same
            // pairs, while the clone's bridge time map starts empty.
            DistributedDictionaryEntry entry = new DistributedDictionaryEntry(_data, this.Value, _exh, _evh);
            this.CloneInternal(entry);
            return entry;
        }
        
        public override CacheEntry CloneWithoutValue()
        {
            // Built through the public constructor, so the copy starts with an empty dictionary
            // and only base state is carried over.
            DistributedDictionaryEntry entry = new DistributedDictionaryEntry(this.Value, _exh, _evh);
            base.CloneWithoutValue(entry);
            return entry;
        }

        public InsertDictionaryResponse Add(DictionaryAddOperation operation, OperationContext operationContext)
        {
            // Only a request with at least one pair produces an idempotent operation for
            // replication; an empty request returns a response without one.
            bool isIdempotent = operation != null && operation.Collection != null &&
                                operation.Collection.Count > 0;

            var response = new InsertDictionaryResponse();
            bool versionUpdated = false;
            bool isPersistenceEnabled = DataPersistence.Util.PersistenceStoreUtil.IsPersistenceEnabled(operationContext);
            // Filled only when persistence is on, with keys that already existed before the
            // update; the set is passed to the persistence idempotent operation as the overwritten
            // keys.
            var putIfExistsKeys = new HashSet<string>();
            // Response lists are built only when write-through or add/update notifiers need them;
            // each later append checks the same condition, so the lists are never used while null.
            if (operation.WriteThruOptions.Mode != WriteMode.None || HasAddNotifiers || HasUpdateNotifiers)
            {
                response.keys = new ClusteredList<string>();
                response.Values = new ClusteredList<ExtendedJsonValueBase>();
                response.OldValues = new ClusteredList<ExtendedJsonValueBase>();
            }
            switch (operation.OperationType)
            {
                case DictionaryAddOperation.OpType.Update:
                foreach (var pair in operation.Collection)
                {
                    //Guards the transaction of bridge operations
                    if (ShouldUpdateBridgeOperationTime(operationContext))
                    {
                        _operationTimeForKeys[pair.Key] = (HPTime) operationContext.GetValueByField(OperationContextFieldName.BridgeOperationTime);
                    }


                    // Cache operations always apply; an asynchronous bridge operation applies only
                    // if its time is newer than the one recorded for the key. Cache operations
                    // that carry a bridge time stamp the key first, so a bridge write older than
                    // the last local write of that key is skipped.
                    if (!IsBridgeOperation(operationContext) || ShouldPerformBridgeOperation(pair.Key, operationContext))
                    {
                        ExtendedJsonValueBase oldValue;
                        // Example: a new key "ab" adds 24 + 2*2 = 28 bytes plus the value's size;
                        // replacing an existing key subtracts the old value's size and adds the
                        // new one's, so the key's bytes are counted once.
                        int removedObjectSize = 0, addedObjectSize = pair.Value.InMemorySize;
                        if (_data.TryGetValue(pair.Key, out oldValue))
                        {
                            removedObjectSize = oldValue.InMemorySize;

                            if (isPersistenceEnabled)
                                putIfExistsKeys.Add(pair.Key);
                        }
                        else
                            addedObjectSize += GetStringInMemorySize(pair.Key);

                        _data[pair.Key] = pair.Value;
                        UpdateSize(removedObjectSize, addedObjectSize);

                        if (operation.WriteThruOptions.Mode != WriteMode.None || HasAddNotifiers || HasUpdateNotifiers)
                        {
                            response.keys.Add(pair.Key);
                            response.Values.Add(pair.Value);
                            // Holds null when the key was new, so OldValues lines up index by
                            // index with keys and Values.
                            response.OldValues.Add(oldValue == null ? null : oldValue);
                        }
                        versionUpdated = true;
                    }
                }
                break;
                case DictionaryAddOperation.OpType.AddIfAbsent:
                foreach (var insertKeyValuePair in operation.Collection)
                {
                    //Guards the transaction of bridge operations
                    //Updates latest timestamp of key in the map
                    if (ShouldUpdateBridgeOperationTime(operationContext))
                    {
                        _operationTimeForKeys[insertKeyValuePair.Key] = (HPTime)operationContext.GetValueByField(OperationContextFieldName.BridgeOperationTime);
                    }


                    if (!IsBridgeOperation(operationContext) || ShouldPerformBridgeOperation(insertKeyValuePair.Key, operationContext))//Inserts KeyValue Pair into collection
                    {

                        _data.Add(insertKeyValuePair.Key, insertKeyValuePair.Value);
                        // This path counts key bytes and value bytes for every pair, treating each
                        // one as new.
                        IncrementSize(GetStringInMemorySize(insertKeyValuePair.Key) + insertKeyValuePair.Value.InMemorySize);
                        if (operation.WriteThruOptions.Mode != WriteMode.None || HasAddNotifiers || HasUpdateNotifiers)
                        {
                            // A null old value marks the pair as an insertion for notifiers and
                            // write-through.
                            response.OldValues.Add(null);
                            response.Values.Add(insertKeyValuePair.Value);
                            response.keys.Add(insertKeyValuePair.Key);
                        }
                        versionUpdated = true;
                    }
                }
                break;
            }

            response.KeysDependingOnMe = KeysDependingOnMe;
            if (isIdempotent)
            {
                // The persistence variant also carries the set of overwritten keys.
                if (isPersistenceEnabled)
                    response.IdempotentOperation = new PersistenceDictionaryIdempotentOperation(DictionaryOpCodes.Add, dataTypeVersion, operation, putIfExistsKeys, operationContext);
                else
                    response.IdempotentOperation = new DictionaryIdempotentOperation(DictionaryOpCodes.Add, dataTypeVersion, operation, operationContext);

                response.IdempotentOperation.HasExternalDependency = HasExternalDependency;
            }

            // The version changes only when at least one pair was written, so a request whose
            // pairs were all skipped leaves open chunk enumerations valid.
            if (versionUpdated) UpdateVersion();
            return response;
        }

        public DictionaryResponse<int> Remove(DictionaryRemoveOperation operation, OperationContext context)
        {
            int removeCount = 0;

            var dictionaryResponse = new DictionaryResponse<int>();
            // Lists are allocated only for write-through or remove notifiers, matching the guard
            // on each append below.
            if (operation.WriteThruOptions.Mode != WriteMode.None || HasRemoveNotifiers)
            {
                dictionaryResponse.keys = new ClusteredList<string>();
                dictionaryResponse.Values = new ClusteredList<ExtendedJsonValueBase>();
            }
            switch (operation.OperationType)
            {
                case DictionaryRemoveOperation.OpType.Remove:
                {
                    foreach (var key in operation.Collection)
                    {
                        ExtendedJsonValueBase value;
                        // The value is fetched before removal so its size can be subtracted and
                        // reported; absent keys are skipped and do not count.
                        if (_data.TryGetValue(key, out value) && _data.Remove(key))
                        {
                            DecrementSize(GetStringInMemorySize(key) + value.InMemorySize);
                            removeCount++;
                            if (operation.WriteThruOptions.Mode != WriteMode.None || HasRemoveNotifiers)
                            {
                                dictionaryResponse.Values.Add(value);
                                dictionaryResponse.keys.Add(key);
                            }
                            // Dropping the key's recorded bridge time makes a later bridge write
                            // for it count as first-seen.
                            if (ShouldRemoveBridgeOperationTime())
                            {
                                RemoveBridgeOperationTime(key);
                            }
                        }
                    }
                    }
                    break;
                case DictionaryRemoveOperation.OpType.RemovePair:
                {
                    // Removes only when the stored value equals the supplied one after both are
                    // deserialized; a key holding a different value is left in place and
                    // removeCount stays 0.
                    if (ContainsKeyValuePair(operation.KeyValue.Key, operation.KeyValue.Value) && _data.Remove(operation.KeyValue.Key))
                    {
                        DecrementSize(GetStringInMemorySize(operation.KeyValue.Key) + operation.KeyValue.Value.InMemorySize);
                        removeCount++;
                        if (operation.WriteThruOptions.Mode != WriteMode.None || HasRemoveNotifiers)
                        {
                            dictionaryResponse.Values.Add(operation.KeyValue.Value);
                            dictionaryResponse.keys.Add(operation.KeyValue.Key);
                        }

                        if (ShouldRemoveBridgeOperationTime())
                        {
                                RemoveBridgeOperationTime(operation.KeyValue.Key);
                        }
                    }
                    }
                    break;
            }
            dictionaryResponse.Result = removeCount;


            
            // No idempotent operation is created when nothing was removed, and unlike Add there is
            // no persistence variant here.
            if (dictionaryResponse.Result > 0)
            {
                dictionaryResponse.IdempotentOperation = new DictionaryIdempotentOperation(DictionaryOpCodes.Remove, dataTypeVersion, operation,context);
                dictionaryResponse.IdempotentOperation.HasExternalDependency = HasExternalDependency;
            }
            dictionaryResponse.KeysDependingOnMe = KeysDependingOnMe;

            if (removeCount > 0)
                UpdateVersion();

            return dictionaryResponse;
        }

        public CollectionGetResponse Get(DictionaryGetOperation operation, OperationContext context)
        {
            var response = new CollectionGetResponse();
            response.Values = new ClusteredList<ExtendedJsonValueBase>();

            foreach (var key in operation.Collection)
            {
                ExtendedJsonValueBase value;
                // Missing keys are skipped, so Values may be shorter than the request and its
                // positions need not match the requested keys; for keys [a, x, b] with x absent it
                // returns two values.
                if (_data.TryGetValue(key, out value))
                {
                    response.Values.Add(value);
                }
            }

            return response;
        }

        public bool Contains(DictionaryContainsOperation operation, OperationContext context)
        {
            bool contains = false;

            // Key checks presence only; Pair also compares the values; any other type returns
            // false.
            switch (operation.OperationType)
            {
                case DictionaryContainsOperation.OpType.Key:
                    contains = _data.ContainsKey(operation.Key);
                    break;
                case DictionaryContainsOperation.OpType.Pair:
                    contains = ContainsKeyValuePair(operation.Key, operation.Value);
                    break;
            }
            return contains;
        }

        private bool ContainsKeyValuePair(string key, ExtendedJsonValueBase value)
        {
            ExtendedJsonValueBase localValue;
            bool contains = false;

            if (_data.TryGetValue(key, out localValue))
            {
                ExtendedJsonValueBase tval;
                // If the stored value can be deserialized, the deserialized form replaces it in
                // _data, so later pair checks on this key reuse it.
                if (TryGetDeserializedJsonValue(localValue, out tval, false))
                {
                    _data[key] = tval;
                }
                ExtendedJsonValueBase tval1;
                // The supplied value is deserialized with the same flag before Equals, so both
                // sides are compared in the same form.
                TryGetDeserializedJsonValue(value, out tval1, false);
                contains = tval.Equals(tval1);
            }

            return contains;
        }

        public override CollectionResponseBase ClearCollection(CollectionOperation operation, OperationContext context)
        {
            // Keys are gathered before the clear, since GetAffectedDataIds reads _data and would
            // return an empty list afterwards.
            var ids = GetAffectedDataIds();
            _data.Clear();
            // With the time map cleared, bridge writes after the clear are treated as first-seen.
            _operationTimeForKeys.Clear();
            // The cast on the next line assumes the base response carries a
            // ClearCollectionIdempotentOperation; it receives the cleared keys, or null when the
            // entry has an external dependency.
            var response = base.ClearCollection(operation, context);

            ((response.IdempotentOperation as ClearCollectionIdempotentOperation)).AffectedKeys = ids;
            return response;
        }

        public override GetCollectionChunkResponseBase GetCollectionChunk(GetCollectionChunkOperation operation, OperationContext context)
        {
            // The first chunk (index 0) skips the check; each later chunk must carry the version
            // returned with the previous one, so any write in between makes the enumeration throw.
            if (operation.Index > 0 && operation.Version != this.dataTypeVersion)
                throw new InvalidOperationException("Enumeration has been modified.");

            var chunkSize = 0;
            int startIndex = operation.Index;
            var index = startIndex;

            var values = new ClusteredList<KeyValuePair<string, ExtendedJsonValueBase>>();
            // Works on a snapshot of the current keys; a position in this list is the enumeration
            // cursor sent back to the caller.
            var keys = _data == null ? new ClusteredList<string>() : new ClusteredList<string>(_data.Keys);
            var filter = (operation as GetDictionaryChunkOperation)?.Filter;

            // remainingKeys starts at startIndex, so it is indexed by index - startIndex.
            var remainingKeys = keys.Skip(index).ToArray();

            while (index < keys.Count)
            {
                var key = remainingKeys[index - startIndex];
                var kvPair = GetEntry(key, filter);
                values.Add(kvPair);
                index++;
                chunkSize += GetEntrySize(kvPair);
                // At least one entry is returned while keys remain, and the loop stops once the
                // summed size reaches CollectionChunkSize. Example: with a limit of 100 and
                // entries of 60 each, a chunk holds two entries (60, then 120) and the next index
                // is startIndex + 2.
                if (chunkSize >= ServiceConfiguration.CollectionChunkSize) break;
            }


            // Returns the version for the next chunk's check, the next start index, and whether
            // the end of the dictionary was reached.
            return new GetPairedCollectionChunkResponse(dataTypeVersion, index, (index == this._data.Count), values);
        }

        public override int GetCollectionCount(CollectionOperation operation, OperationContext context)
        {
            return _data.Count;
        }

        public void ExecuteIdempotentOperation(DictionaryIdempotentOperation operation)
        {
            // Without a matching version the replay is skipped entirely.
            if (!VerifyVersion(operation.Version))
                return;

            switch (operation.OpCode)
            {
                case DictionaryOpCodes.Add:
                    // Replay goes through the same Add and Remove, so sizes, bridge times and the
                    // version change as they did on the source.
                    Add((DictionaryAddOperation)operation.DataTypeOp, operation.Context);
                    break;
                case DictionaryOpCodes.Remove:
                    Remove((DictionaryRemoveOperation)operation.DataTypeOp, operation.Context);
                    break;
                default:
                    // Only Add and Remove are replayed here; any other op code throws.
                    throw new Exception("Unhandled Case for"+operation.OpCode.ToString()+" in ExecuteDictionaryIdempotentOperation on Performing Replication");
            }
            return;
        }
        #region ITransactionalPageEntry

        public override bool BeginTransaction()
        {
            base.BeginTransaction();
            // The base transaction starts first, and the result returned is the dictionary's own.
            return _data.BeginTransaction();
        }

        public override void CommitTransaction()
        {
            base.CommitTransaction();
            _data.CommitTransaction();
        }

        public override void RollbackTransaction()
        {
            // Rolls back base state first, then the dictionary, in the same order as begin and
            // commit.
            base.RollbackTransaction();
            _data.RollbackTransaction();
        }

        #endregion
        #region IEnumerable overrides

        protected override System.Collections.ICollection GetDataState()
        {
            // Returns a new HashVector built from _data instead of _data itself.
            return new HashVector<string, ExtendedJsonValueBase>(_data);
        }

        #endregion

        #region ICompactSerializable

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // Both maps are replaced with empty ones before ApplyTransferredState, so no pairs or
            // bridge times remain from before deserialization; Serialize below writes only base
            // state.
            _data = new HashVector<string, ExtendedJsonValueBase>();
            _operationTimeForKeys = new HashVector<string, HPTime>();
            ApplyTransferredState();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
        }
        #endregion

        #region IReplicator

        public override void ApplyCollectionState(DataTransferOperation operation, OperationContext context)
        {
            // Only DictionaryValue items are added and others are skipped; this path changes
            // neither the size total nor the version.
            foreach (var value in operation.Data)
            {
                var dictionaryValue = value as DictionaryValue;
                if (dictionaryValue != null)
                {
                    _data.Add(dictionaryValue.Key, dictionaryValue.Value);
                }
            }
        }

        #endregion
        
        private bool ShouldUpdateBridgeOperationTime(OperationContext operationContext)
        {
            // True only for a cache operation that carries a bridge time; such operations record
            // the key's time without being filtered by it.
            return operationContext.Contains(OperationContextFieldName.BridgeOperationTime) && IsCacheOperation(operationContext);
        }

        private bool ShouldRemoveBridgeOperationTime()
        {
            // Skips the per-key removal when no bridge times are recorded.
            return _operationTimeForKeys.Count != 0;
        }

        /// <summary>
        /// Example: with 10 recorded for a key, an incoming 12 is applied and stored, while 10 or 9
        /// is refused; a key with no record is applied and stamped, and a null time on either side
        /// is refused.
        /// </summary>
        private bool ShouldPerformBridgeOperation(string key, OperationContext operationContext)
        {
            HPTime thisHpTime = null;
            HPTime recordedHpTime = null;

            thisHpTime = (HPTime)operationContext.GetValueByField(OperationContextFieldName.BridgeOperationTime);

            // Perform operations arriving for the first time.
            if (!_operationTimeForKeys.ContainsKey(key))
            {
                _operationTimeForKeys[key] = thisHpTime;
                return true;
            }
            else
            {
                //Finds the hpTime of the key via its key
                recordedHpTime = _operationTimeForKeys[key];
                //Perform only newer bridge operations.
                if (recordedHpTime != null && thisHpTime != null && thisHpTime.CompareTo(recordedHpTime) > 0)
                {
                    _operationTimeForKeys[key] = thisHpTime;
                    return true;
                }
            }

            return false;
        }

        //This method determines which operation is to be performed depending upon the operation context:
        //returns true if it's a cache operation and that it should be performed
        private bool IsCacheOperation(OperationContext operationContext)
        {
            return (operationContext.GetValueByField(OperationContextFieldName.OperationType).Equals(OperationContextOperationType.CacheOperation));
        }

        //This method determines which operation is to be performed depending upon the operation context:
        //returns true if it's a bridge operation and that it should be performed
        private bool IsBridgeOperation(OperationContext operationContext)
        {
            // A null context, or one without an operation type, counts as not a bridge operation,
            // so its pairs are applied unfiltered.
            if (operationContext != null && operationContext.Contains(OperationContextFieldName.OperationType))
            {
                return (operationContext.GetValueByField(OperationContextFieldName.OperationType).Equals(OperationContextOperationType.AsyncOperation));
            }
            return false;
        }

        private void RemoveBridgeOperationTime(string key)
        {
            if (_operationTimeForKeys.ContainsKey(key))
            {
                _operationTimeForKeys.Remove(key);
            }
        }


        private int GetStringInMemorySize(string obj)
        {
            // Estimates a string as 24 bytes of overhead plus 2 bytes per character; "ab" gives
            // 28.
            return 24 + 2 * obj.Length;
        }

        private int GetEntrySize(KeyValuePair<string, ExtendedJsonValueBase> entry)
        {
            return GetEntrySize(entry.Key, entry.Value);
        }

        private int GetEntrySize(string key, ExtendedJsonValueBase value)
        {
            // Chunk sizing uses the value's Size rather than InMemorySize, and a null value counts
            // as 0.
            return 24 + MemoryUtil.GetStringSize(key) + (value == null ? 0 : value.Size);
        }

        private KeyValuePair<string, ExtendedJsonValueBase> GetEntry(string key, KeyValuePairedEnumerationFilter? filter)
        {
            // The Keys filter returns the key with an empty binary value, the Values filter
            // returns a null key with the value, and no filter returns both.
            if (filter.HasValue)
            {
                switch (filter.GetValueOrDefault())
                {
                    case KeyValuePairedEnumerationFilter.Keys:
                        return new KeyValuePair<string, ExtendedJsonValueBase>(key, new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(new byte[0])));

                    case KeyValuePairedEnumerationFilter.Values:
                        return new KeyValuePair<string, ExtendedJsonValueBase>(null, _data[key]);
                }
            }

            return new KeyValuePair<string, ExtendedJsonValueBase>(key, _data[key]);
        }

        public override System.Collections.ArrayList GetAffectedDataIds()
        {
            // With an external dependency the method returns null rather than a list, so callers
            // get no keys in that case.
            if (HasExternalDependency) 
                return null;
            
            var ids = new System.Collections.ArrayList();
            foreach (var k in _data.Keys)
            {
                ids.Add(k);
            }
            return ids;
        }
    }
}
