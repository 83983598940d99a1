/*
 * Holds a cache entry's set of distinct JSON values and serves the set operations sent to it: add,
 * remove, random pick or removal, membership, clear, count and chunked reading. When Add, Remove
 * or RemoveRandom change the set, they adjust the counted size, build an idempotent operation
 * stamped with the version they applied on, then move the version forward. Replicas replay those
 * operations through ExecuteIdempotentOperation, and chunked readers use the version to notice
 * changes between chunks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Collection;
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.DataTypes.IdempotentOperations;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Collections
{
    /// <summary>
    /// Set cache entry: distinct JSON values, with the counted size and version moving with every
    /// change.
    /// </summary>
    public class HashSetEntry : CollectionEntry
    {
        /// <summary>
        /// Members are kept distinct by the element type's own Equals and GetHashCode. Clone hands
        /// this same set object to the copy, while CloneWithoutValue starts with an empty set.
        /// </summary>
        private HashSet<ExtendedJsonValueBase> _data = new HashSet<ExtendedJsonValueBase>();

        public HashSetEntry()
        { }

        public HashSetEntry(ExpirationHint expiryHint, EvictionHint evictionHint)
            : base(expiryHint, evictionHint)
        { }

        public HashSetEntry(object value, ExpirationHint expiryHint, EvictionHint evictionHint)
            : base(value, expiryHint, evictionHint)
        { }

        private HashSetEntry(HashSet<ExtendedJsonValueBase> data, object value, ExpirationHint expiryHint, EvictionHint evictionHint)
            : base(value, expiryHint, evictionHint)
        {
            _data = data;
        }

        public override EntryType Type => EntryType.Set;

        /// <summary>
        /// collectionSize is kept by IncrementSize and DecrementSize as members come and go, so the
        /// total grows with the set's contents.
        /// </summary>
        public override int InMemorySize => collectionSize + base.InMemorySize;

        public override object Clone()
        {
            HashSetEntry clone = new HashSetEntry(_data, this.Value, _exh, _evh);
            CloneInternal(clone);
            return clone;
        }

        public override CacheEntry CloneWithoutValue()
        {
            HashSetEntry clone = new HashSetEntry(this.Value, _exh, _evh);
            base.CloneWithoutValue(clone);
            return clone;
        }

        /// <summary>
        /// Adds the members not already present; the result counts only those.
        /// </summary>
        public InsertCollectionResponse Add(HashSetAddOperation operation, OperationContext context)
        {
            InsertCollectionResponse response = new InsertCollectionResponse();
            ClusteredList<ExtendedJsonValueBase> added = new ClusteredList<ExtendedJsonValueBase>();

            foreach (ExtendedJsonValueBase item in operation.Collection)
            {
                // HashSet.Add returns false for a member already present, so duplicates change
                // neither the size nor the added list. Example: on {a, b}, adding [b, c] adds only
                // c.
                if (_data.Add(item))
                {
                    IncrementSize(item.InMemorySize);
                    added.Add(item);
                }
            }

            // Added members are returned only when write-through or add notifiers need them.
            if (operation.WriteThruOptions.Mode != WriteMode.None || HasAddNotifiers)
                response.Values = added;

            if (added.Count > 0)
            {
                // dataTypeVersion is read before UpdateVersion, so the replica operation carries
                // the version the change was made on. If nothing changed, there is no replica
                // operation and no new version.
                response.IdempotentOperation = new HashSetIdempotentOperation(HashSetOpCodes.Add, dataTypeVersion, operation, context);
                response.IdempotentOperation.HasExternalDependency = HasExternalDependency;
                UpdateVersion();
            }
            response.KeysDependingOnMe = KeysDependingOnMe;
            return response;
        }

        public CollectionResponse<int> Remove(HashSetRemoveOperation operation, OperationContext context)
        {
            CollectionResponse<int> response = new CollectionResponse<int>();
            ClusteredList<ExtendedJsonValueBase> removed = new ClusteredList<ExtendedJsonValueBase>();

            foreach (ExtendedJsonValueBase item in operation.Collection)
            {
                // Only members actually found are counted: removing [b, x] from {a, b} gives a
                // Result of 1.
                if (_data.Remove(item))
                {
                    DecrementSize(item.InMemorySize);
                    removed.Add(item);
                }
            }
            response.Result = removed.Count;

            if (operation.WriteThruOptions.Mode != WriteMode.None || HasRemoveNotifiers)
                response.Values = removed;

            if (removed.Count > 0)
            {
                response.IdempotentOperation = new HashSetIdempotentOperation(HashSetOpCodes.Remove, dataTypeVersion, operation, context);
                response.IdempotentOperation.HasExternalDependency = HasExternalDependency;
                UpdateVersion();
            }
            response.KeysDependingOnMe = KeysDependingOnMe;
            return response;
        }

        /// <summary>
        /// Removes one member picked at random and hands it back in Values; it is replicated as a
        /// plain remove of that member so replicas drop the same one.
        /// </summary>
        public InsertCollectionResponse RemoveRandom(HashSetRemoveRandomOperation operation, OperationContext context)
        {
            InsertCollectionResponse response = new InsertCollectionResponse();
            response.KeysDependingOnMe = KeysDependingOnMe;
            // An empty set returns a response with no Values and no replica operation, and the
            // version stays as it is.
            if (_data.Count == 0)
                return response;

            // Next(Count) yields an index from 0 to Count minus one, so any member can be picked.
            ExtendedJsonValueBase item = _data.ElementAt(Random.Shared.Next(_data.Count));
            _data.Remove(item);
            DecrementSize(item.InMemorySize);
            response.Values = new ClusteredList<ExtendedJsonValueBase> { item };

            // The remove keeps the original operation's name, lock id, lock timeout and
            // write-through options, so replicas apply it as an ordinary remove.
            HashSetRemoveOperation removeOperation = new HashSetRemoveOperation(operation.Name, operation.LockId, operation.LockTimeout)
            {
                Collection = new ClusteredHashSet<ExtendedJsonValueBase> { item },
                WriteThruOptions = operation.WriteThruOptions
            };
            response.IdempotentOperation = new HashSetIdempotentOperation(HashSetOpCodes.Remove, dataTypeVersion, removeOperation, context);
            response.IdempotentOperation.HasExternalDependency = HasExternalDependency;
            UpdateVersion();
            return response;
        }

        /// <summary>
        /// Up to Count distinct members picked at random, without removing them.
        /// </summary>
        public CollectionGetResponse Get(HashSetGetRandomOperation operation, OperationContext context)
        {
            ClusteredList<ExtendedJsonValueBase> values = new ClusteredList<ExtendedJsonValueBase>();
            // Ordering by a fresh random key shuffles the members. Take then returns at most Count
            // of them: none when Count is zero or negative, and all of them when Count exceeds the
            // set's size.
            foreach (ExtendedJsonValueBase item in _data.OrderBy(x => Random.Shared.Next()).Take(Math.Max(operation.Count, 0)))
                values.Add(item);
            return new CollectionGetResponse { Values = values };
        }

        public bool Contains(HashSetContainsOperation operation, OperationContext context)
        {
            return _data.Contains(operation.Item);
        }

        public override CollectionResponseBase ClearCollection(CollectionOperation operation, OperationContext context)
        {
            // The ids are collected before the set is emptied, because GetAffectedDataIds reads
            // the current members.
            ArrayList affectedKeys = GetAffectedDataIds();
            _data.Clear();
            CollectionResponseBase response = base.ClearCollection(operation, context);
            (response.IdempotentOperation as ClearCollectionIdempotentOperation).AffectedKeys = affectedKeys;
            return response;
        }

        /// <summary>
        /// Same chunk rules as the list: a later chunk must carry the version the first one
        /// returned.
        /// </summary>
        public override GetCollectionChunkResponseBase GetCollectionChunk(GetCollectionChunkOperation operation, OperationContext context)
        {
            // A chunk at index 0 starts a new enumeration and is not checked; any later chunk
            // whose version differs from the current one throws.
            if (operation.Index > 0 && operation.Version != dataTypeVersion)
                throw new InvalidOperationException("Enumeration has been modified.");

            ClusteredList<ExtendedJsonValueBase> block = new ClusteredList<ExtendedJsonValueBase>();
            int index = operation.Index;
            int blockSize = 0;
            foreach (ExtendedJsonValueBase item in _data.Skip(index))
            {
                block.Add(item);
                index++;
                blockSize += item.Size;
                // The check comes after adding, so a chunk holds at least one member when any
                // remain and may pass the limit by its last member. Example: with a chunk size of
                // 100 and members of size 40, the third member brings the total to 120 and ends
                // the chunk at index 3.
                if (blockSize >= ServiceConfiguration.CollectionChunkSize)
                    break;
            }
            // Returns the version to send back with the next chunk, the next index, and whether
            // the end was reached.
            return new GetCollectionChunkResponse(dataTypeVersion, index, index >= _data.Count, block);
        }

        public override int GetCollectionCount(CollectionOperation operation, OperationContext context)
        {
            return _data.Count;
        }

        public void ExecuteIdempotentOperation(HashSetIdempotentOperation operation)
        {
            // An operation whose version VerifyVersion rejects is dropped without effect.
            if (!VerifyVersion(operation.Version))
                return;

            // Replay goes through the same Add and Remove as the primary, so size and version move
            // alike. RemoveRandom is sent as a Remove, so only these two opcodes come from this
            // class.
            switch (operation.OpCode)
            {
                case HashSetOpCodes.Add:
                    Add((HashSetAddOperation)operation.DataTypeOp, operation.Context);
                    break;
                case HashSetOpCodes.Remove:
                    Remove((HashSetRemoveOperation)operation.DataTypeOp, operation.Context);
                    break;
                default:
                    throw new Exception("Unhandled Case for" + operation.OpCode.ToString() + " in ExecuteHashSetIdempotentOperation on Performing Replication");
            }
        }

        protected override ICollection GetDataState()
        {
            return new ClusteredList<ExtendedJsonValueBase>(_data);
        }

        public override void ApplyCollectionState(DataTransferOperation operation, OperationContext context)
        {
            // Values the set already holds are ignored.
            foreach (CollectionValue value in operation.Data)
                _data.Add(value.Value);
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The set is replaced by an empty one after the base class reads its part, and before
            // ApplyTransferredState runs.
            _data = new HashSet<ExtendedJsonValueBase>();
            ApplyTransferredState();
        }

        public override void Serialize(CompactWriter writer)
        {
            // Members are not written here; only the base class's part goes out.
            base.Serialize(writer);
        }

        public override ArrayList GetAffectedDataIds()
        {
            // With an external dependency no ids are given; otherwise each member's Id is listed.
            if (HasExternalDependency)
                return null;

            ArrayList ids = new ArrayList();
            foreach (ExtendedJsonValueBase item in _data)
                ids.Add(item.Id);
            return ids;
        }
    }
}
