/*
 * Holds a cached queue of JSON values, applies queue operations to it, and keeps the entry's byte
 * size and version current. Enqueue and Dequeue change _data, adjust collectionSize by each
 * value's InMemorySize, and call UpdateVersion. Each returns a response carrying an idempotent
 * operation, which ExecuteIdempotentOperation later replays through the same two methods.
 * GetCollectionChunk pages through a clone of the queue and uses dataTypeVersion to detect changes
 * between pages. Transactions, clearing and state transfer act on both the base entry and _data.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;

using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Caching.DataTypes.Collection;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Operations.QueueOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections;
using Alachisoft.NCache.Caching.DataTypes.IdempotentOperations;
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.DataPersistence.Util;

namespace Alachisoft.NCache.Caching.DataTypes.Queue
{
    /// <summary>
    /// The JSON values live in _data, while the base entry holds expiry, eviction, version and
    /// dependency state.
    /// </summary>
    public class QueueEntry : CollectionEntry, IQueueEntry
    {
        /// <summary> The actual queue object containing values</summary>
        private ClusteredQueueWithId<ExtendedJsonValueBase> _data =
            new ClusteredQueueWithId<ExtendedJsonValueBase>();

        public QueueEntry()
        {
        }

        public QueueEntry(ExpirationHint expiryHint, EvictionHint evictionHint)
            : base(expiryHint, evictionHint)
        {

        }

        public QueueEntry(object value, ExpirationHint expiryHint, EvictionHint evictionHint)
            : base(value, expiryHint, evictionHint)
        {

        }

        /// <summary>
        /// Lets Clone give the new entry an existing queue instead of the empty one the field
        /// initializer creates.
        /// </summary>
        private QueueEntry(ClusteredQueueWithId<ExtendedJsonValueBase> data, object value, ExpirationHint expiryHint, EvictionHint evictionHint)
                     : base(value, expiryHint, evictionHint)
        {
            _data = data;
        }

        public override EntryType Type => EntryType.Queue;

        /// <summary>
        /// collectionSize is raised by IncrementSize and lowered by DecrementSize as values enter
        /// and leave the queue.
        /// </summary>
        public override int InMemorySize 
            => (collectionSize + base.InMemorySize);

        public override object Clone()
        {
            // The clone receives the same _data instance, so later changes made through either
            // entry are seen by both.
            var entry = new QueueEntry(_data, Value, _exh, _evh);

            CloneInternal(entry);

            // Copied so that the clone's InMemorySize matches the original's.
            entry.collectionSize = this.collectionSize;
            return entry;
        }

        public override CacheEntry CloneWithoutValue()
        {
            // This constructor leaves the new entry with an empty queue, yet collectionSize is
            // still copied, so InMemorySize reports the original's size.
            QueueEntry entry = new QueueEntry(Value, _exh, _evh);
            base.CloneWithoutValue(entry);
            entry.collectionSize = collectionSize;
            return entry;
        }

        #region /                 --- IQueueEntry ---           /

        public CollectionResponse<bool> Enqueue(QueueEnqueueOperation operation, OperationContext context)
        {
            bool isPersistenceEnabled = PersistenceStoreUtil.IsPersistenceEnabled(context);
            CollectionResponse<bool> response = new CollectionResponse<bool>();

            // Stays int.MinValue unless one of the two cases runs, and only the persistence
            // operation receives it.
            int opId = int.MinValue;

            switch (operation.OperationType)
            {
                case QueueOperationBase.OpType.Enqueue:
                    // A single enqueue takes only the first element of the operation's collection.
                    _data.Enqueue(operation.Collection[0], out opId);
                    IncrementSize(operation.Collection[0].InMemorySize);
                    response.Result = true;
                    break;

                case QueueOperationBase.OpType.EnqueueBulk:
                    // The queue reports the total size of the added values and the opId of the
                    // bulk add.
                    _data.EnqueueBulk(operation.Collection, out int size, out opId);
                    IncrementSize(size);
                    response.Result = true;
                    break;
            }

            bool added = response.Result;

            // The enqueued values are copied into the response only when write-through is active
            // or add notifiers exist; otherwise Values stays unset.
            if (operation.WriteThruOptions.Mode != Alachisoft.NCache.Runtime.Caching.WriteMode.None
                || HasAddNotifiers)
            {
                response.Values = new ClusteredList<ExtendedJsonValueBase>(operation.Collection);
            }

            if (added)
            {
                // With persistence enabled, the operation also carries the queue's opId; either
                // way it is tagged EnqueueProcessed, so ExecuteIdempotentOperation routes it back
                // to Enqueue.
                var idempotentOperation = isPersistenceEnabled ?
                    new PersistenceQueueIdempotentOperation(QueueOpCodes.EnqueueProcessed, dataTypeVersion, operation, opId,context)
                    : new QueueIdempotentOperation(QueueOpCodes.EnqueueProcessed, dataTypeVersion, operation,context);

                response.IdempotentOperation = idempotentOperation;

                response.IdempotentOperation.HasExternalDependency = HasExternalDependency;
            }

            response.KeysDependingOnMe = KeysDependingOnMe;
            // Runs on every call, whatever the result. If it changes dataTypeVersion, a chunked
            // read that started earlier fails its version check on its next page.
            UpdateVersion();

            return response;
        }

        public CollectionResponseBase Dequeue(QueueDequeueOperation operation, OperationContext context)
        {
            bool response = false;
            ExtendedJsonValueBase result = null;
            CollectionResponseBase dequeueResponse = new CollectionResponseBase();


            switch (operation.OperationType)
            {
                case QueueDequeueOperation.OpType.Dequeue:
                    // Values then holds exactly one element, and the size drops by that value's
                    // InMemorySize.
                    result = _data.Dequeue();
                    dequeueResponse.Values = new ClusteredList<ExtendedJsonValueBase>() { result };
                    DecrementSize(result.InMemorySize);
                    response = true;
                    break;

                case QueueDequeueOperation.OpType.DequeueBulk:
                    // Returns at most MaxItems values, and the size is reduced item by item as
                    // they are copied into the response list.
                    IList<ExtendedJsonValueBase> data = _data.DequeueBulk(operation.MaxItems);

                    ClusteredList<ExtendedJsonValueBase> list = new ClusteredList<ExtendedJsonValueBase>();
                    foreach (ExtendedJsonValueBase item in data)
                    {
                        list.Add(item);
                        // Assigned inside the loop, so if no values come back, Values stays unset.
                        dequeueResponse.Values = list;
                        DecrementSize(item.InMemorySize);
                    }
                    response = true;
                    break;

            }

            if (response)
            {
                // Item holds the single dequeued value used on replay; after a bulk dequeue,
                // result is still null, so Item is null.
                operation.Item = result;
                QueueIdempotentOperation idempotentOperation = new QueueIdempotentOperation(
                    QueueOpCodes.DequeueProcessed, dataTypeVersion, operation,context);
                dequeueResponse.IdempotentOperation = idempotentOperation;

                dequeueResponse.IdempotentOperation.HasExternalDependency = HasExternalDependency;
            }

            dequeueResponse.KeysDependingOnMe = KeysDependingOnMe;
            UpdateVersion();
            return dequeueResponse;
        }

        public CollectionGetResponse Peek(QueuePeekOperation operation, OperationContext context)
        {
            ExtendedJsonValueBase item = null;
            var peekResponse = new CollectionGetResponse();

            // Reads the head only, so the size and version are left unchanged.
            item = _data.Peek();
            peekResponse.Values = new ClusteredList<ExtendedJsonValueBase>() { item };

            return peekResponse;
        }

        public bool Search(QueueSearchOperation operation, OperationContext context)
        {
            // The probe value is brought into deserialized form so it can be compared with stored
            // elements through Equals.
            TryGetDeserializedJsonValue(operation.Item, out ExtendedJsonValueBase item, true);

            for (int i = 0; i < _data.Count; i++)
            {
                if(TryGetDeserializedJsonValue(_data.GetElement(i), out ExtendedJsonValueBase itemToSearch, true))
                {
                    // Stores the deserialized form back at position i, so that element is not
                    // converted again on a later search.
                    _data.SetElement(i, itemToSearch);
                }

                if (itemToSearch.Equals(item))
                    return true;
            }
            return false;
        }

        public override CollectionResponseBase ClearCollection(CollectionOperation operation, OperationContext context)
        {
            // The Ids must be gathered before Clear empties the queue; the result is null when the
            // entry has an external dependency.
            System.Collections.ArrayList affectedItems = GetAffectedDataIds();

            _data.Clear();

            CollectionResponseBase response = base.ClearCollection(operation, context);
            (response.IdempotentOperation as ClearCollectionIdempotentOperation).AffectedKeys = affectedItems;

            return response;
        }
        #endregion
        #region /                 --- IDataEntry ---           /
        public override GetCollectionChunkResponseBase
            GetCollectionChunk(GetCollectionChunkOperation operation, OperationContext context)
        {
            // Only a continuation, with Index above -1, is checked, so a first call never throws
            // here.
            if (operation.Index > -1 && operation.Version != dataTypeVersion)
            {
                throw new InvalidOperationException("Enumeration has been modified.");
            }

            int itemSize = 0;
            int listIndex = operation.Index;
            var items = new ClusteredList<ExtendedJsonValueBase>();

            // Enumerates a clone of the queue rather than _data itself.
            IEnumerator<ExtendedJsonValueBase> clonedQueueList = ((ClusteredQueue<ExtendedJsonValueBase>)(_data.Clone())).GetEnumerator();

            // Moves Index + 2 times to land on the item after Index: with Index -1 it moves once,
            // onto item 0; with Index 2 it moves four times, onto item 3.
            for (int i = -1; i <= listIndex; i++)
                clonedQueueList.MoveNext();

            // For example, with 5 items, Index -1 and a limit first reached by the second item,
            // items 0 and 1 are returned and listIndex ends at 1.
            while (listIndex + 1 < _data.Count)
            {
                ExtendedJsonValueBase item = clonedQueueList.Current;
                clonedQueueList.MoveNext();

                items.Add(item);
                listIndex++;

                //Calculate Byte size of current item and break if it exceeds ByteSize
                itemSize += item.Size;

                // The check follows the Add, so a chunk holds at least one item while any remain,
                // and its last item may push it past CollectionChunkSize.
                if (itemSize >= ServiceConfiguration.CollectionChunkSize) 
                    break;
            }

            // The returned index is the next start position; last is true once no items remain after it.
            return
               new GetCollectionChunkResponse(dataTypeVersion, listIndex, listIndex + 1 >= _data.Count, items);
        }

        public override int GetCollectionCount(CollectionOperation operation, OperationContext context)
        {
            return _data.Count;
        }
        #endregion


        #region / ------- Idempotent Operation ------- / 
        /// <summary>
        /// Replays a recorded enqueue or dequeue on this entry; when VerifyVersion rejects the
        /// operation's version, nothing is applied.
        /// </summary>
        public void ExecuteIdempotentOperation(QueueIdempotentOperation operation)
        {
            if (!VerifyVersion(operation.Version))
            {
                return;
            }

            switch (operation.OpCode)
            {
                case QueueOpCodes.EnqueueProcessed :
                    this.Enqueue((QueueEnqueueOperation)operation.DataTypeOp, operation.Context);
                    break;
                case QueueOpCodes.DequeueProcessed :
                    this.Dequeue((QueueDequeueOperation)operation.DataTypeOp, operation.Context);
                    break;

                default:
                    // Any op code other than the two processed ones throws.
                    throw new Exception("Unhandled Case for" + operation.OpCode.ToString() + " in ExecuteQueueIdempotentOperation on Performing Replication");
            }
        }
        #endregion

        #region /        --- Transactions Operation ---    /
        public override bool BeginTransaction()
        {
            // The base transaction starts first, but only the queue's result is returned.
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
        #endregion

        protected override System.Collections.ICollection GetDataState()
        {
            // Supplies a new queue built from _data as the state to transfer.
            return new ClusteredQueueWithId<ExtendedJsonValueBase>(_data);
        }

        public override void ApplyCollectionState(DataTransferOperation operation, OperationContext context)
        {
            foreach (CollectionValue entry in operation.Data)
            {
                // Transferred values are enqueued in the order they arrive, after any already
                // present.
                _data.Enqueue(entry.Value);
            }
        }

        #region / --- IIndexCompactBinarySerializable --- /

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);

            _data = new ClusteredQueueWithId<ExtendedJsonValueBase>();
            // Serialize writes only the base state, so the queue starts empty and is refilled
            // through ApplyTransferredState.
            ApplyTransferredState();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
        }

        #endregion

        public override ArrayList GetAffectedDataIds()
        {
            if (HasExternalDependency)
                return null;

            ArrayList keys = new ArrayList();
            // Ids are listed in queue order, one per stored value.
            foreach (var item in _data)
            {
                keys.Add(item.Id);
            }
            return keys;
        }
    }
}
