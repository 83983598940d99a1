/*
 * Stores a cached list value as a collection entry and runs list commands against it: adds at the
 * head, tail or range, inserts around a pivot, reads by index, updates, removes and searches. Each
 * mutating method changes the in-memory list, adjusts the entry's size, and sets the entry version
 * through the base class. When something changed, it also wraps the command in a
 * ListIdempotentOperation for replication, or a PersistenceListIdempotentOperation when
 * persistence is enabled for the context. Replicas feed those back through
 * ExecuteIdempotentOperation, which checks the data-type version and dispatches to the same public
 * methods. Chunked enumeration, state transfer and transactions pass through to the inner list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.DataTypes.Collection;
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.DataTypes.IdempotentOperations;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Common.DataPersistence;

namespace Alachisoft.NCache.Caching.DataTypes.List
{
    public class ListEntry : CollectionEntry, IListEntry
    {
        /// <summary>
        /// Holds the list's items. Each item carries an Id that the persistence-aware idempotent
        /// operations and GetAffectedDataIds read. The private constructor can replace this
        /// instance.
        /// </summary>
        ClusteredListWithId<ExtendedJsonValueBase> _data = new ClusteredListWithId<ExtendedJsonValueBase>();

        #region	/                 --- Constructors ---           /
        public ListEntry()
        { }

        public ListEntry(ExpirationHint expiryHint, EvictionHint evictionHint)
            : base(expiryHint, evictionHint)
        { }

        public ListEntry(object value, ExpirationHint expiryHint, EvictionHint evictionHint)
            : base(value, expiryHint, evictionHint)
        { }

        /// <summary>
        /// Used only by Clone. It adopts the given list instance as is rather than filling a new
        /// one.
        /// </summary>
        private ListEntry(ClusteredListWithId<ExtendedJsonValueBase> data, object value, ExpirationHint expiryHint, EvictionHint evictionHint)
            : base(value, expiryHint, evictionHint)
        {
            _data = data;
        }

        #endregion

        #region	/           --- Cache entry overloads ---           /

        public override EntryType Type
        {
            get { return EntryType.List; }
        }

        public override int InMemorySize
        {
            get { return collectionSize + base.InMemorySize; }
        }

        public override object Clone()
        {
            // Passes this entry's own _data, so the clone and the original refer to the same list
            // object.
            ListEntry clone = new ListEntry(_data, this.Value, _exh, _evh);
            base.CloneInternal(clone);
            return clone;
        }

        public override CacheEntry CloneWithoutValue()
        {
            // Goes through a public constructor, so the clone starts with a fresh empty _data and
            // carries none of the list items.
            ListEntry clone = new ListEntry(this.Value, _exh, _evh);
            base.CloneWithoutValue(clone);
            return clone;
        }

        #endregion

        #region	/                 --- ListEntry operations ---           /


        /// <summary>
        /// Appends a range, or a single item at the head or tail, and returns the added values only
        /// when write-through or add notifiers need them. The list reports how many it affected and
        /// the resulting version. The persistence variant of the replicated operation carries that
        /// version.
        /// </summary>
        public CollectionResponseBase AddWithoutIndex(ListAddWithoutIndexOperation operation, OperationContext context)
        {
            int affectedCount = 0;
            CollectionResponseBase response = new CollectionResponseBase();
            int version = int.MinValue;

            bool isPersistenceStoreEnabled = PersistenceStoreUtil.IsPersistenceEnabled(context);

            switch (operation.OperationType)
            {
                case ListAddWithoutIndexOperation.OpType.AddRange:
                    _data.AddRange(operation.Collection, out affectedCount, out version);
                    break;
                case ListAddWithoutIndexOperation.OpType.InsertAtHead:
                    // Head and tail inserts use only the first element of the supplied collection.
                    // Any further elements are ignored.
                    _data.InsertAtHead(operation.Collection.First(), out affectedCount, out version);
                    break;
                case ListAddWithoutIndexOperation.OpType.InsertAtTail:
                    _data.InsertAtTail(operation.Collection.First(), out affectedCount, out version);
                    break;
            }

            bool wasUpdated = affectedCount > 0;
            if (operation.WriteThruOptions.Mode != Runtime.Caching.WriteMode.None || HasAddNotifiers)
            {
                response.Values = operation.Collection;
            }

            // A replicated operation is produced only when the list reports a change, so a no-op
            // add is not sent to replicas.
            if (wasUpdated)
            {
                ListIdempotentOperation idempotentOperation = isPersistenceStoreEnabled ?
                    (new PersistenceListIdempotentOperation(ListOpCodes.AddWithoutIndex, this.dataTypeVersion, operation, version, context)) : 
                    (new ListIdempotentOperation(ListOpCodes.AddWithoutIndex, this.dataTypeVersion, operation, context));

                response.IdempotentOperation = idempotentOperation;
                response.IdempotentOperation.HasExternalDependency = this.HasExternalDependency;
            }

            // Size and version are updated even when nothing was affected. In that case
            // IncrementSize receives zero.
            IncrementSize(affectedCount);
            response.KeysDependingOnMe = this.KeysDependingOnMe;
            UpdateVersion();
            return response;
        }


        /// <summary>
        /// The pivot is looked up by value, but replication is done as a positional insert. The
        /// returned index is turned into a ListInsertWithIndexOperation, so replicas insert at the
        /// same slot without repeating the pivot search.
        /// </summary>
        public CollectionResponse<bool> AddWithPivot(ListAddWithPivotOperation operation, OperationContext context)
        {
            bool isPersistenceStoreEnabled = PersistenceStoreUtil.IsPersistenceEnabled(context);
            int index;

            int adjacentItemId;
            index = this.AddWithPivot(operation, out adjacentItemId);
            // A negative index means the pivot was not found and nothing was inserted. The result
            // is then false and no replicated operation is attached.
            CollectionResponse<bool> response = new CollectionResponse<bool> { Result = index >= 0 ? true : false };

            bool wasUpdated = response.Result;
            if (operation.WriteThruOptions.Mode != Runtime.Caching.WriteMode.None || HasAddNotifiers)
            {
                response.Values = new ClusteredList<ExtendedJsonValueBase>() { operation.Value };
            }

            // This insert operation is built even when the pivot is missing, but it is only used
            // inside the wasUpdated branch.
            ListInsertWithIndexOperation insertOperation = new ListInsertWithIndexOperation(operation.Name, operation.LockId, operation.LockTimeout)
            {
                OperationType = ListInsertWithIndexOperation.OpType.Insert,
                Index = index,
                WriteThruOptions = operation.WriteThruOptions,
                Item = operation.Value
            };

            if (wasUpdated)
            {
                ListIdempotentOperation idempotentOperation = isPersistenceStoreEnabled ?
                    (new PersistenceListIdempotentOperation(ListOpCodes.InsertWithIndex, this.dataTypeVersion, insertOperation, adjacentItemId, context)) : 
                    (new ListIdempotentOperation(ListOpCodes.InsertWithIndex, this.dataTypeVersion, insertOperation, context));

                response.IdempotentOperation = idempotentOperation;
                response.IdempotentOperation.HasExternalDependency = this.HasExternalDependency;
            }
            response.KeysDependingOnMe = this.KeysDependingOnMe;
            UpdateVersion();
            return response;
        }


        /// <summary>
        /// Reads Count items starting at Index straight from the inner list. Range checking is left
        /// to GetRange.
        /// </summary>
        public CollectionGetResponse GetBulk(ListGetBulkOperation operation, OperationContext context)
        {
            return new CollectionGetResponse { Values = _data.GetRange(operation.Index, operation.Count) };
        }

        /// <summary>
        /// Returns one item wrapped in a list. Head and tail come from the inner list's first and
        /// last elements, and GetFromIndex uses the indexer.
        /// </summary>
        public CollectionGetResponse GetItem(ListGetItemOperation operation, OperationContext context)
        {
            ExtendedJsonValueBase item = null;
            switch (operation.OperationType)
            {
                case ListGetItemOperation.OpType.GetHead:
                    item = _data.First();
                    break;
                case ListGetItemOperation.OpType.GetTail:
                    item = _data.Last();
                    break;
                case ListGetItemOperation.OpType.GetFromIndex:
                    item = _data[operation.Index];
                    break;
            }

            return new CollectionGetResponse { Values = new ClusteredList<ExtendedJsonValueBase>() { item } };
        }

        /// <summary>
        /// Handles both positional insert and in-place update. Insert reports the neighbouring
        /// item's Id, which the persistence variant records. Update returns the replaced item and
        /// the affected amount, which UpdateSize uses with the new item's size.
        /// </summary>
        public InsertCollectionResponse InsertWithIndex(ListInsertWithIndexOperation operation, OperationContext context)
        {
            bool isPersistenceStoreEnabled = PersistenceStoreUtil.IsPersistenceEnabled(context);
            int affectedCount = 0;
            ExtendedJsonValueBase oldItem = null;
            InsertCollectionResponse response = new InsertCollectionResponse();

            // Unlike the other mutators, replication here depends only on the operation carrying
            // an item, not on a reported change.
            bool shouldReplicate = ((operation != null) && (operation.Item != null));

            int adjacentItemId = int.MinValue;
            switch (operation.OperationType)
            {
                case ListInsertWithIndexOperation.OpType.Insert:
                    this._data.Insert(operation.Index, operation.Item, out adjacentItemId);
                    break;
                case ListInsertWithIndexOperation.OpType.Update:
                    oldItem = _data.Update(operation.Index, operation.Item, out affectedCount);
                    break;
            }

            if (operation.WriteThruOptions.Mode != Runtime.Caching.WriteMode.None || ((HasAddNotifiers || HasUpdateNotifiers == true)))
            {
                response.Values = new ClusteredList<ExtendedJsonValueBase>() { operation.Item };
                // For an Insert, oldItem stays null, so OldValues holds a single null entry.
                response.OldValues = new ClusteredList<ExtendedJsonValueBase>() { oldItem };
            }

            if (shouldReplicate)
            {
                ListIdempotentOperation idempotentOperation = isPersistenceStoreEnabled ?
                    (new PersistenceListIdempotentOperation(ListOpCodes.InsertWithIndex, this.dataTypeVersion, operation, adjacentItemId, context)) :
                    (new ListIdempotentOperation(ListOpCodes.InsertWithIndex, this.dataTypeVersion, operation, context));

                response.IdempotentOperation = idempotentOperation;
                response.IdempotentOperation.HasExternalDependency = this.HasExternalDependency;
            }

            UpdateSize(affectedCount, operation.Item.InMemorySize);
            response.KeysDependingOnMe = this.KeysDependingOnMe;
            UpdateVersion();
            return response;
        }

        /// <summary>
        /// Removes one item at Arg1, a range, or trims the list, depending on the operation type.
        /// The OpType named AddRange is the single-index removal case.
        /// </summary>
        public CollectionResponseBase RemoveWithIndex(ListRemoveWithIndexOperation operation, OperationContext context)
        {
            int affectedCount = 0;
            CollectionResponseBase response = new CollectionResponseBase();
            bool isPersistenceEnabled = PersistenceStoreUtil.IsPersistenceEnabled(context);
            // With write-through or persistence enabled, removeData asks the list to return the
            // removed items so they can be written out or their Ids recorded.
            bool removeData = operation.WriteThruOptions.Mode > Runtime.Caching.WriteMode.None || isPersistenceEnabled;

            switch (operation.OperationType)
            {
                case ListRemoveWithIndexOperation.OpType.AddRange:
                    response.Values = new ClusteredList<ExtendedJsonValueBase> { _data.RemoveAt(operation.Arg1, out affectedCount) };
                    break;
                case ListRemoveWithIndexOperation.OpType.RemoveRange:
                    response.Values = _data.RemoveRange(operation.Arg1, operation.Arg2, removeData, out affectedCount);
                    break;
                case ListRemoveWithIndexOperation.OpType.Resize:
                    response.Values = _data.Trim(operation.Arg1, operation.Arg2, removeData, out affectedCount);
                    break;
            }
            
            bool wasUpdated = affectedCount > 0;

            response.KeysDependingOnMe = this.KeysDependingOnMe;

            if (wasUpdated)
            {
                // The persistence variant records the Ids of the removed items. When no values
                // were returned it records null instead.
                ListIdempotentOperation idempotentOperation = isPersistenceEnabled ?
                    (new PersistenceListIdempotentOperation(ListOpCodes.RemoveWithIndex, this.dataTypeVersion, operation, response.Values == null ? null : response.Values.Select(x => x.Id).ToList(), context)) :
                    (new ListIdempotentOperation(ListOpCodes.RemoveWithIndex, this.dataTypeVersion, operation, context));


                response.IdempotentOperation = idempotentOperation;
                response.IdempotentOperation.HasExternalDependency = this.HasExternalDependency;
            }
            // Size and version change only when at least one item was removed.
            if (affectedCount > 0)
            {
                DecrementSize(affectedCount);
                UpdateVersion();
            }
            return response;
        }
  
        /// <summary>
        /// Removes the first occurrence of each requested value and returns how many were removed.
        /// It replicates the result as a list of indexes rather than values.
        /// </summary>
        public CollectionResponse<int> RemoveWithoutIndex(ListRemoveWithoutIndexOperation operation, OperationContext context)
        {
            ClusteredList<int> removedIndexes = new ClusteredList<int>();
            CollectionResponse<int> response = new CollectionResponse<int>();
            bool isPersistenceEnabled = PersistenceStoreUtil.IsPersistenceEnabled(context);
            bool removeData = operation.WriteThruOptions.Mode > Runtime.Caching.WriteMode.None || isPersistenceEnabled;
            
            if(removeData || HasRemoveNotifiers)
            {
                response.Values = new ClusteredList<ExtendedJsonValueBase>();
            }

            foreach (ExtendedJsonValueBase value in operation.Collection)
            {
                // Each lookup runs against the list as it stands after the earlier removals. A
                // value listed twice therefore removes two separate occurrences, if both exist.
                int index = IndexOf(value);
                if (index >= 0)
                {
                    int itemRemovedDataSize;
                    ExtendedJsonValueBase removedItem = _data.RemoveAt(index, out itemRemovedDataSize);
                    DecrementSize(itemRemovedDataSize);
                    response.Result++;

                    if(removeData || HasRemoveNotifiers)
                    {
                        response.Values.Add(removedItem);
                    }
                    // Each index is recorded at the moment of removal. For example, removing a and
                    // c from [a,b,c] records 0 and then 1. BulkIndexRemove replays them in order,
                    // [a,b,c] → [b,c] → [b], giving the same result.
                    removedIndexes.Add(index);
                }
            }

            bool wasUpdated = response.Result > 0;
            
            // The replicated operation sends only indexes, so replicas do not repeat the value
            // comparisons.
            ListBulkIndexRemoveOperation replicateOp = new ListBulkIndexRemoveOperation(operation.Name, operation.LockId, operation.LockTimeout) { Indexes = removedIndexes };
            replicateOp.WriteThruOptions = operation.WriteThruOptions;

            if (wasUpdated)
            {
                ListIdempotentOperation idempotentOperation = isPersistenceEnabled ?
                    (new PersistenceListIdempotentOperation(ListOpCodes.BulkIndexRemove, this.dataTypeVersion, replicateOp, response.Values == null ? null : response.Values.Select(x => x.Id).ToList(), context)) :
                    (new ListIdempotentOperation(ListOpCodes.BulkIndexRemove, this.dataTypeVersion, replicateOp, context));

                response.IdempotentOperation = idempotentOperation;
                response.IdempotentOperation.HasExternalDependency = this.HasExternalDependency;
            }

            response.KeysDependingOnMe = this.KeysDependingOnMe;
            if (response.Result > 0)
            {
                UpdateVersion();
            }
            return response;
        }

        /// <summary>
        /// Returns the zero-based position of the first equal item, or -1.
        /// </summary>
        public int Search(ListSearchOperation operation, OperationContext context)
        {
            return IndexOf(operation.Item);
        }

        public override CollectionResponseBase ClearCollection(CollectionOperation operation, OperationContext context)
        {
            // The Ids are gathered before the list is emptied, because afterwards there would be
            // nothing to collect. The result is null when the entry has an external dependency.
            ArrayList affectedKeys = GetAffectedDataIds();
            this._data.Clear();
            var response = base.ClearCollection(operation, context);
            
            (response.IdempotentOperation as ClearCollectionIdempotentOperation).AffectedKeys = affectedKeys;
            return response;
        }

        /// <summary>
        /// Returns items from operation.Index onward until their combined Size reaches the
        /// configured chunk size. The next index is returned so the caller can continue from there.
        /// </summary>
        public override GetCollectionChunkResponseBase GetCollectionChunk(GetCollectionChunkOperation operation, OperationContext context)
        {
            // A continuation request, with a non-zero index, fails if the list's version changed
            // since the enumeration began. A first request at index 0 is always accepted.
            if (operation.Index > 0 && operation.Version != dataTypeVersion)
                throw new InvalidOperationException("Enumeration has been modified.");

            var blockIndex = operation.Index;
            var blockSize = 0;
            IList<ExtendedJsonValueBase> block = new ClusteredList<ExtendedJsonValueBase>();
            while (blockIndex < _data.Count)
            {
                var page = this._data[blockIndex];
                block.Add(page);
                blockIndex += 1;
                blockSize += page.Size;
                // The item that crosses the threshold is still included. For example, with a chunk
                // size of 100 and items of size 40, three items (120) are returned. A request
                // below Count always gets at least one item.
                if (blockSize >= ServiceConfiguration.CollectionChunkSize)
                    break;
            }
            return new GetCollectionChunkResponse(dataTypeVersion, blockIndex,
                blockIndex == _data.Count, block);
        }

        public override int GetCollectionCount(CollectionOperation operation, OperationContext context)
        {
            return _data.Count;
        }

        /// <summary>
        /// Replays a replicated operation on this entry. Operations whose version does not pass
        /// VerifyVersion are silently skipped.
        /// </summary>
        public void ExecuteIdempotentOperation(ListIdempotentOperation operation)
        {
            if (!this.VerifyVersion(operation.Version))
            {
                return;
            }

            switch (operation.OpCode)
            {
                case ListOpCodes.AddWithoutIndex:
                    // Replay goes through the same public methods as the original call. Those
                    // methods build their own responses and idempotent operations, which are
                    // discarded here.
                    AddWithoutIndex((ListAddWithoutIndexOperation)operation.DataTypeOp, operation.Context);
                    break;
                case ListOpCodes.InsertWithIndex:
                    InsertWithIndex((ListInsertWithIndexOperation)operation.DataTypeOp, operation.Context);
                    break;
                case ListOpCodes.RemoveWithIndex:
                    RemoveWithIndex((ListRemoveWithIndexOperation)operation.DataTypeOp, operation.Context);
                    break;
                case ListOpCodes.BulkIndexRemove:
                    BulkIndexRemove((ListBulkIndexRemoveOperation)operation.DataTypeOp, operation.Context);
                    break;
                default:
                    throw new Exception("Unhandled Case for" + operation.OpCode.ToString() + " in ExecuteListIdempotentOperation on Performing Replication");
            }
        }
        #endregion

        #region	/                 --- Cache Entry Overloads ---           /


        /// <summary>
        /// The base entry's transaction is started first, but only the list's result is returned.
        /// </summary>
        public override bool BeginTransaction()
        {
            base.BeginTransaction();
            return _data.BeginTransaction();
        }

        public override void CommitTransaction()
        {
            base.CommitTransaction();
            _data.CommitTransaction();
        }

        public override void RollbackTransaction()
        {
            base.RollbackTransaction();
            _data.RollbackTransaction();
        }

        /// <summary>
        /// Hands state transfer a separate list holding the current items, so later changes to
        /// _data do not affect the snapshot.
        /// </summary>
        protected override ICollection GetDataState()
        {
            return new ClusteredList<ExtendedJsonValueBase>(_data);
        }

        /// <summary>
        /// Appends the transferred values in the order given. Items already in the list are kept.
        /// </summary>
        public override void ApplyCollectionState(DataTransferOperation operation, OperationContext context)
        {
            foreach (CollectionValue value in operation.Data)
                _data.Add(value.Value);
        }


        #endregion

        #region	/                 --- Internal Methods ---           /

        /// <summary>
        /// A linear scan comparing with Equals after both sides are deserialized. Matching list
        /// elements are written back in deserialized form, so later searches can skip that work.
        /// </summary>
        int IndexOf(ExtendedJsonValueBase item)
        {
            int index = -1;
            ExtendedJsonValueBase searchValue;

            TryGetDeserializedJsonValue(item, out searchValue);

            for (int i = 0; i < _data.Count; i++)
            {
                if (TryGetDeserializedJsonValue(_data[i], out var listvalue))
                {
                    _data[i] = listvalue;
                }
                if (listvalue.Equals(searchValue))
                {
                    index = i;
                    break;
                }
            }

            return index;
        }

        /// <summary>
        /// InsertAfter pre-increments the index. For example, with the pivot at 2 the value goes in
        /// at 3 and 3 is returned. InsertBefore inserts at 2 and pushes the pivot to 3. In both
        /// cases the returned index is the new item's position.
        /// </summary>
        int AddWithPivot(ListAddWithPivotOperation operation, out int adjacentItemId)
        {
            adjacentItemId = int.MinValue;
            int index = IndexOf(operation.Pivot);
            if (index < 0) return index;

            switch (operation.OperationType)
            {
                case ListAddWithPivotOperation.OpType.InsertAfter:
                    _data.Insert(++index, operation.Value, out adjacentItemId);
                    break;
                case ListAddWithPivotOperation.OpType.InsertBefore:
                    _data.Insert(index, operation.Value, out adjacentItemId);
                    break;
            }

            // Size grows by the inserted value's in-memory size, since this path gets no affected
            // count from the list.
            IncrementSize(operation.Value.InMemorySize);
            return index;
        }

        /// <summary>
        /// Applies the recorded indexes in their original order. The order matters because each
        /// removal shifts the later positions. Negative indexes are skipped, and the version is set
        /// even if nothing was removed.
        /// </summary>
        void BulkIndexRemove(ListBulkIndexRemoveOperation operation, OperationContext context)
        {
            foreach (int index in operation.Indexes)
            {
                if (index >= 0)
                {
                    int itemRemovedDataSize;
                    _data.RemoveAt(index, out itemRemovedDataSize);
                    DecrementSize(itemRemovedDataSize);
                }
            }

            UpdateVersion();
        }
        #endregion


        #region	/           --- ISizable ---           /

        /// <summary>
        /// After the base fields are read, the list starts empty and ApplyTransferredState fills
        /// it.
        /// </summary>
        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            this._data = new ClusteredListWithId<Alachisoft.NCache.Common.JSON.ExtendedJsonValueBase>();
            ApplyTransferredState();
        }

        /// <summary>
        /// Only base state is written. The items in _data are not written by this method.
        /// </summary>
        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
        }

        #endregion

        /// <summary>
        /// Returns the Ids of all items in list order, or null when the entry has an external
        /// dependency.
        /// </summary>
        public override ArrayList GetAffectedDataIds()
        {

            if (this.HasExternalDependency)
            {
                return null;
            }

            ArrayList affectedKey = new ArrayList();

            foreach (ExtendedJsonValueBase data in this._data)
            {
                affectedKey.Add(data.Id);
            }

            return affectedKey;
        }
    }
}
