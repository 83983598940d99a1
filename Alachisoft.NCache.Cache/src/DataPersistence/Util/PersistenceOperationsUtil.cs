/*
 * Turns idempotent operations on cache items and distributed data structures (counters,
 * dictionaries, hash sets, lists, queues, collections) into persistence operation objects for the
 * storage layer. Per-type dispatchers switch on the op code, type-test the operation or its inner
 * DataTypeOp, and call the matching factory; they return null when nothing matches. Element
 * factories flatten items into Hashtables and sum element sizes into a total handed to the
 * persistence operation. List and queue elements are keyed as "name$id" and chained to their
 * neighbours through previous and next element keys, starting from the adjacent element id. Every
 * method is static and no state is shared between calls.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.DataTypes.IdempotentOperations;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations.ListOperations;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.EntryOperations.QueueOperations;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.StructureOperations;
using Alachisoft.NCache.Runtime.Caching;
using HashSetOperations = Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using ListOperations = Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using QueueOperations = Alachisoft.NCache.Common.Collections.Operations.QueueOperations;

namespace Alachisoft.NCache.DataPersistence.Util
{
    internal static class PersistenceOperationsUtil
    {
        public static CacheItemPersistenceOperation CreateAddCacheEntryOperation(string key)
        {
            return new CacheItemPersistenceOperation(key, CacheItemOpType.Add);
        }

        public static CacheItemPersistenceOperation CreateInsertCacheEntryOperation(string key, CacheInsResult insResult)
        {
            // Only InsertSuccess and SuccessNearEviction become Update; any other insert result,
            // such as one for a key that was newly added, is persisted as Add.
            CacheItemOpType opType = insResult == CacheInsResult.InsertSuccess ||
                                     insResult == CacheInsResult.SuccessNearEviction
                ? CacheItemOpType.Update
                : CacheItemOpType.Add;
            return new CacheItemPersistenceOperation(key, opType);
        }

        public static CacheItemPersistenceOperation CreateRemoveOperation(string key)
        {
            return new CacheItemPersistenceOperation(key, CacheItemOpType.Delete);
        }

        public static DistributedStructureStorage CreateDataTypeStoreOperation(string key)
        {
            return new DistributedStructureStorage(key);
        }

        public static DistributedStructureRemoval CreateDataTypeRemoveOperation(string key,
            DataTypeEntry dataTypeEntry)
        {
            // The entry supplies the data ids it reports as affected, and the removal carries them
            // alongside the structure key.
            ArrayList affectedDataIds = dataTypeEntry.GetAffectedDataIds();
            return new DistributedStructureRemoval(key, affectedDataIds);
        }

        public static ClearCollection CreateDataTypeClearOperation(
            ClearCollectionIdempotentOperation clearOperation)
        {
            // The name comes from the inner DataTypeOp, while the keys to clear come from the
            // idempotent wrapper.
            return new ClearCollection((clearOperation.DataTypeOp as CollectionOperation).Name,
                clearOperation.AffectedKeys);
        }

        public static CounterStorage CreateCounterStorageOperation(CounterIdempotentOperation idempotentOperation,
            long value)
        {
            var op = idempotentOperation.DataTypeOp;
            // A counter is one record, so both keys are the bare structure name with no "$id"
            // suffix, unlike collection elements.
            var entryValue = new CounterEntryValue
            {
                PersistedEntryKey = op.Name,
                DataStructureName = op.Name,
                Value = value,
                Type = op.Type
            };

            Hashtable entryValues = new Hashtable();
            entryValues.Add(op.Name, entryValue);

            // The final flag is true only when the idempotent operation's Version equals 1, and
            // false for every other version.
            return new CounterStorage(op.Name, entryValues,
                idempotentOperation.Version == 1);
        }

        public static DictionaryAdd CreateDictionaryAddOperation(
            PersistenceDictionaryIdempotentOperation idempotentOperation)
        {
            var op = idempotentOperation.DataTypeOp as DictionaryAddOperation;

            // Entries are keyed by their dictionary key, and size receives the sum of their Size
            // values.
            Hashtable dictionary = CreateDistributedEntryValues(op.Collection, op.Name, op.Type, out int size);

            // UpdatedKeys is taken from the idempotent wrapper rather than from the inner add
            // operation.
            return new DictionaryAdd(op.Name, dictionary, idempotentOperation.UpdatedKeys, size);
        }

        public static DictionaryRemove CreateDictionaryRemoveOperation(
            DictionaryRemoveOperation dataTypesOperation)
        {
            return new DictionaryRemove(dataTypesOperation.Name, dataTypesOperation.Collection);
        }

        public static HashSetAdd CreateHashSetAddOperation(HashSetOperations.HashSetAddOperation dataTypesOperation)
        {
            // Each element is keyed by its ToString form. Two elements with the same string form
            // make ToDictionary throw an ArgumentException.
            Hashtable dictionary = CreateDistributedEntryValues(
                dataTypesOperation.Collection.ToDictionary(x => x.ToString()), dataTypesOperation.Name, dataTypesOperation.Type,
                out int size);

            return new HashSetAdd(dataTypesOperation.Name, dictionary, size);
        }

        public static HashSetRemove CreateHashSetRemoveOperation(
            HashSetOperations.HashSetRemoveOperation dataTypesOperation)
        {

            // Removed elements are named by their ToString form, which matches the EntryKey used
            // when hash set elements are added.
            var collection = dataTypesOperation.Collection.Select(x => x.ToString());
            return new HashSetRemove(dataTypesOperation.Name, collection.ToList());
        }

        public static QueueEnqueue CreateQueueEnqueueOperation(
            PersistenceQueueIdempotentOperation idempotentOperation)
        {
            var op = idempotentOperation.DataTypeOp as QueueOperations.QueueEnqueueOperation;
            // The adjacent element id becomes the previous link of the first enqueued element.
            int adjacentId = idempotentOperation.AdjacentElementId;

            Hashtable listValues = CreateListEntryValues(op.Collection, op.Name, op.Type, adjacentId, out int size);

            // Element 0's Id is read as the first new id, so the collection must not be empty.
            return new QueueEnqueue(op.Name, listValues, adjacentId, op.Collection[0].Id, size);
        }

        public static QueueDequeue CreateQueueDequeueOperation(
            QueueOperations.QueueDequeueOperation operation)
        {
            // Only the dequeued item is removed. For a queue named "Q" whose item has Id 4, the
            // list holds "Q$4".
            List<string> removedItemIds = new List<string> { $"{operation.Name}${operation.Item.Id}" };

            return new QueueDequeue(operation.Name, removedItemIds);
        }

        public static ListAdd CreateListAddWithoutIndexOperation(
            PersistenceListIdempotentOperation idempotentOperation)
        {
            var op = idempotentOperation.DataTypeOp as ListOperations.ListAddWithoutIndexOperation;
            int adjacentId = idempotentOperation.AdjacentElementId;

            Hashtable listValues = CreateListEntryValues(op.Collection, op.Name, op.Type, adjacentId, out int size);

            return new ListAdd(op.Name, listValues, adjacentId, op.Collection[0].Id, size);
        }

        public static DataTypeEntryStoreOperationBase CreateListAddWithIndexOperation(
            PersistenceListIdempotentOperation idempotentOperation)
        {
            var op = idempotentOperation.DataTypeOp as ListOperations.ListInsertWithIndexOperation;
            int adjacentId = idempotentOperation.AdjacentElementId;

            // An insert at index 0 has no element before it: it is stored as a head insertion,
            // linked before the element after it, which adjacentId names then.
            if (op.Index == 0)
            {
                Hashtable headValues =
                    CreateInsertAtHeadEntryValues(new List<ExtendedJsonValueBase> { op.Item }, op.Name, adjacentId, out int headSize);
                return new ListInsertAtHead(op.Name, headValues, adjacentId, op.Item.Id, headSize);
            }

            // For a non-zero index, one item is stored as an ordinary ListAdd, and adjacentId
            // names the element before it.
            Hashtable listValues =
                CreateListEntryValues(new List<ExtendedJsonValueBase> { op.Item }, op.Name, op.Type, adjacentId, out int size);

            return new ListAdd(op.Name, listValues, adjacentId, op.Item.Id, size);
        }

        public static ListInsertAtHead CreateListInsertAtHeadOperation(
            PersistenceListIdempotentOperation idempotentOperation)
        {
            // This method reads the same DataTypeOp type as the add-without-index path. It differs
            // only in building head-style links.
            var op = idempotentOperation.DataTypeOp as ListOperations.ListAddWithoutIndexOperation;
            int adjacentId = idempotentOperation.AdjacentElementId;

            Hashtable listValues = CreateInsertAtHeadEntryValues(op.Collection, op.Name, adjacentId, out int size);

            return new ListInsertAtHead(op.Name, listValues, adjacentId, op.Collection[0].Id, size);
        }

        public static ListUpdate CreateListUpdateOperation(ListIdempotentOperation idempotentOperation)
        {
            var op = idempotentOperation.DataTypeOp as ListOperations.ListInsertWithIndexOperation;

            // An update stores the raw item, keyed "name$id", rather than a ListEntryValue, so no
            // neighbour links are written. The size passed on is that single item's Size.
            Hashtable listValues = new Hashtable();
            listValues.Add($"{op.Name}${op.Item.Id}", op.Item);

            return new ListUpdate(op.Name, listValues, op.Item.Size);
        }

        public static ListRemove CreateListRemoveOperation(string dataStructureName,
            IList<int> removedItemIds)
        {
            // Each id is prefixed with the structure name: ids [2, 5] on "L" become "L$2" and
            // "L$5". An empty list yields an empty removal list.
            IList removedIds = new List<string>();
            foreach (int id in removedItemIds)
            {
                removedIds.Add($"{dataStructureName}${id}");
            }

            return new ListRemove(dataStructureName, removedIds);
        }

        #region Helper Methods

        /// <summary>
        /// Each entry of the collection is cast to KeyValuePair&lt;string,
        /// ExtendedJsonValueBase&gt;, so callers must pass pairs of that exact type.
        /// </summary>
        private static Hashtable CreateDistributedEntryValues(IEnumerable collection, string parentKey,
            DistributedDataType type, out int entriesSize)
        {
            entriesSize = 0;
            Hashtable entryValues = new Hashtable();

            foreach (var entry in collection)
            {
                var item = ((KeyValuePair<string, ExtendedJsonValueBase>)entry);
                // The table is keyed by the bare entry key, while PersistedEntryKey is prefixed
                // with the parent name. Hashtable.Add throws if the same key appears twice.
                entryValues.Add(item.Key,
                    new DictionaryEntryValue
                    {
                        EntryKey = item.Key,
                        PersistedEntryKey = $"{parentKey}${item.Key}",
                        DataStructureName = parentKey,
                        Entry = item.Value,
                        Type = type
                    });
                entriesSize += item.Value.Size;
            }

            return entryValues;
        }

        /// <summary>
        /// The links here are the mirror of CreateListEntryValues. Each item's next key points to
        /// adjacentElementId for the first item, or to the preceding item, and its previous key
        /// points to the following item. Example: parent "L", adjacent 5, ids 7 and 8. This gives
        /// L$7 with next L$5 and previous L$8, and L$8 with next L$7 and previous null.
        /// </summary>
        private static Hashtable CreateInsertAtHeadEntryValues(IList<ExtendedJsonValueBase> collection, string parentKey,
            int adjacentElementId, out int entriesSize)
        {
            int size = 0;
            Hashtable entryValues = new Hashtable();

            if (collection != null && collection.Count > 0)
            {
                for (int i = 0; i < collection.Count; i++)
                {
                    // int.MinValue is the sentinel for "no neighbour": if adjacentElementId is
                    // int.MinValue, the first item gets a null link.
                    int prev = i == 0 ? adjacentElementId : collection[i - 1].Id;
                    int next = i + 1 >= collection.Count ? int.MinValue : collection[i + 1].Id;

                    string itemKey = $"{parentKey}${collection[i].Id}";

                    // Type is always set to List here, whatever type the structure operation
                    // carried.
                    entryValues.Add(itemKey,
                        new ListEntryValue
                        {
                            PersistedEntryKey = itemKey,
                            DataStructureName = parentKey,
                            Entry = collection[i],
                            Type = DistributedDataType.List,
                            Id = collection[i].Id,
                            NextElementKey = prev == int.MinValue ? null : $"{parentKey}${prev}",
                            PreviousElementKey = next == int.MinValue ? null : $"{parentKey}${next}",
                        });
                    size += collection[i].Size;
                }
            }

            entriesSize = size;
            return entryValues;
        }

        /// <summary>
        /// The adjacent element id links the batch after an existing element. Example: parent "L",
        /// adjacent 5, ids 7 and 8. This gives L$7 with previous L$5 and next L$8, and L$8 with
        /// previous L$7 and next null. An adjacent id of int.MinValue leaves the first previous key
        /// null. A null or empty collection returns an empty table and a size of 0.
        /// </summary>
        private static Hashtable CreateListEntryValues(IList<ExtendedJsonValueBase> collection, string parentKey,
            DistributedDataType type, int adjacentElementId, out int entriesSize)
        {
            int size = 0;
            Hashtable entryValues = new Hashtable();

            if (collection != null && collection.Count > 0)
            {
                for (int i = 0; i < collection.Count; i++)
                {
                    int prev = i == 0 ? adjacentElementId : collection[i - 1].Id;
                    int next = i + 1 >= collection.Count ? int.MinValue : collection[i + 1].Id;

                    string itemKey = $"{parentKey}${collection[i].Id}";

                    entryValues.Add(itemKey,
                        new ListEntryValue
                        {
                            PersistedEntryKey = itemKey,
                            DataStructureName = parentKey,
                            Entry = collection[i],
                            Type = type,
                            Id = collection[i].Id,
                            NextElementKey = next == int.MinValue ? null : $"{parentKey}${next}",
                            PreviousElementKey = prev == int.MinValue ? null : $"{parentKey}${prev}",
                        });
                    size += collection[i].Size;
                }
            }

            entriesSize = size;
            return entryValues;
        }

        #endregion


        /// <summary>
        /// Only Clear is handled. A null operation, any other op code, or an operation of another
        /// type yields null.
        /// </summary>
        internal static AbstractPersistenceOperation CreateCollectionOperation(CollectionIdempotentOperation operation)
        {
            if (operation is not null)
            {
                switch (operation.OpCode)
                {
                    case CollectionOpCodes.Clear:
                        if (operation is ClearCollectionIdempotentOperation op)
                        {
                            return PersistenceOperationsUtil.CreateDataTypeClearOperation(op);
                        }

                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// AddEntry requires the persistence-specific wrapper, because it carries UpdatedKeys.
        /// Remove needs only the inner DictionaryRemoveOperation.
        /// </summary>
        internal static AbstractPersistenceOperation CreateDictionaryOperation(DictionaryIdempotentOperation operation)
        {
            if (operation is not null)
            {
                switch (operation.OpCode)
                {
                    case DictionaryOpCodes.AddEntry:
                        if (operation is PersistenceDictionaryIdempotentOperation op)
                        {
                            return PersistenceOperationsUtil.CreateDictionaryAddOperation(op);
                        }

                        break;
                    case DictionaryOpCodes.Remove:
                        if (operation.DataTypeOp is DictionaryRemoveOperation op2)
                        {
                            return PersistenceOperationsUtil.CreateDictionaryRemoveOperation(op2);
                        }

                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// Every list case requires both the persistence wrapper and the matching inner operation
        /// type. Any mismatch falls through to null.
        /// </summary>
        internal static AbstractPersistenceOperation CreateListOperation(ListIdempotentOperation operation)
        {
            if (operation is not null)
            {
                switch (operation.OpCode)
                {
                    case ListOpCodes.AddWithoutIndex:
                        if (operation is PersistenceListIdempotentOperation add &&
                            operation.DataTypeOp is ListOperations.ListAddWithoutIndexOperation op2)
                        {
                            // When the add operation's type is InsertAtHead, it is routed to the
                            // head factory, which links items the other way round.
                            if (op2.OperationType == ListOperations.ListAddWithoutIndexOperation.OpType.InsertAtHead)
                            {
                                return PersistenceOperationsUtil.CreateListInsertAtHeadOperation(add);
                            }

                            return PersistenceOperationsUtil.CreateListAddWithoutIndexOperation(add);
                        }

                        break;
                    case ListOpCodes.InsertWithIndex:
                        if (operation is PersistenceListIdempotentOperation add2 &&
                            operation.DataTypeOp is ListOperations.ListInsertWithIndexOperation op3)
                        {
                            // When the indexed insert operation's type is Update, it replaces the
                            // element in place. Other indexed inserts are new elements.
                            if (op3.OperationType == ListOperations.ListInsertWithIndexOperation.OpType.Update)
                            {
                                return PersistenceOperationsUtil.CreateListUpdateOperation(add2);
                            }

                            return PersistenceOperationsUtil.CreateListAddWithIndexOperation(add2);
                        }

                        break;
                    case ListOpCodes.RemoveWithIndex:
                        if (operation is PersistenceListIdempotentOperation remove &&
                            remove.DataTypeOp is ListOperations.ListRemoveWithIndexOperation op4)
                        {
                            // The removed ids come from the wrapper's RemovedItems, not from the
                            // inner operation; only the name is taken from the inner one.
                            return PersistenceOperationsUtil.CreateListRemoveOperation(op4.Name,
                                remove.RemovedItems);
                        }

                        break;
                    case ListOpCodes.BulkIndexRemove:
                        if (operation is PersistenceListIdempotentOperation remove2 &&
                            remove2.DataTypeOp is ListOperations.ListRemoveWithoutIndexOperation op5)
                        {
                            // A bulk removal uses the same ListRemove as a single indexed removal,
                            // with all ids taken from RemovedItems.
                            return PersistenceOperationsUtil.CreateListRemoveOperation(op5.Name,
                                remove2.RemovedItems);
                        }

                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// Both cases rely only on the inner DataTypeOp type, so any HashSetIdempotentOperation
        /// with a matching inner operation is accepted.
        /// </summary>
        internal static AbstractPersistenceOperation CreateHashSetOperation(HashSetIdempotentOperation operation)
        {
            if (operation is not null)
            {
                switch (operation.OpCode)
                {
                    case HashSetOpCodes.Add:
                        if (operation.DataTypeOp is HashSetOperations.HashSetAddOperation op1)
                        {
                            return PersistenceOperationsUtil.CreateHashSetAddOperation(op1);
                        }

                        break;
                    case HashSetOpCodes.Remove:
                        if (operation.DataTypeOp is HashSetOperations.HashSetRemoveOperation op2)
                        {
                            return PersistenceOperationsUtil.CreateHashSetRemoveOperation(op2);
                        }

                        break;
                }
            }

            return null;
        }

        internal static AbstractPersistenceOperation CreateQueueOperation(QueueIdempotentOperation operation)
        {
            if (operation is not null)
            {
                switch (operation.OpCode)
                {
                    case QueueOpCodes.Enqueue:
                        // An enqueue needs the persistence wrapper because it supplies the
                        // adjacent element id used for linking.
                        if (operation is PersistenceQueueIdempotentOperation op1)
                        {
                            return PersistenceOperationsUtil.CreateQueueEnqueueOperation(op1);
                        }

                        break;
                    case QueueOpCodes.Dequeue:
                        if (operation.DataTypeOp is QueueOperations.QueueDequeueOperation op2)
                        {
                            return PersistenceOperationsUtil.CreateQueueDequeueOperation(op2);
                        }

                        break;
                }
            }

            return null;
        }

        internal static AbstractPersistenceOperation CreateCounterOperation(CounterIdempotentOperation operation)
        {
            if (operation is not null)
            {
                switch (operation.OpCode)
                {
                    // Creating, updating and incrementing a counter all persist the counter's
                    // whole current value as one storage write.
                    case CounterOpCodes.CreateCounter or CounterOpCodes.UpdateCounter or CounterOpCodes.IncrementCounter:
                        if (operation is PersistenceCounterIdempotentOperation op1)
                        {
                            // The value persisted is the one held by the persistence wrapper, not
                            // one recomputed here.
                            return PersistenceOperationsUtil.CreateCounterStorageOperation(op1, op1.Value);
                        }
                        break;
                }
            }

            return null;
        }
    }
}
