/*
 * Runs operations on the lists, dictionaries, queues, hash sets and counters kept in the cache as
 * data type entries, each stored under the operation's name. The operation methods pass a lambda
 * to Run. Run finds the entry through Get and checks its type. It marks the context for
 * persistence when that is on, then runs the lambda while holding the entry's lock. When the
 * response carries an idempotent operation, Run queues it for the persistence store, calls
 * OnDataTypeChanged, and raises the matching add, update or remove events to the callbacks
 * registered on the entry. Creation goes through Add, and registering callbacks takes the same
 * entry lock that Run uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching.Collections;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Collection;
using Alachisoft.NCache.Caching.DataTypes.Counter;
using Alachisoft.NCache.Caching.DataTypes.IdempotentOperations;
using Alachisoft.NCache.Caching.DataTypes.List;
using Alachisoft.NCache.Caching.DataTypes.Queue;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Operations.QueueOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Common.DataTypes.Counter.Operations;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>
    /// Data type operations. A layer that keeps its items itself runs them on the entry it holds
    /// under the operation's name; layers that spread items over nodes override them.
    /// </summary>
    public abstract partial class CacheBase
    {
        public virtual CollectionResponseBase ListAddWithoutIndex(ListAddWithoutIndexOperation operation, OperationContext context)
        {
            // Run throws when the name holds nothing, holds a plain item, or holds an entry of
            // another type, so the lambda only ever sees a ListEntry and runs while holding that
            // entry's lock.
            return Run<ListEntry, CollectionResponseBase>(operation, context, entry => entry.AddWithoutIndex(operation, context));
        }

        public virtual CollectionResponse<bool> ListAddWithPivot(ListAddWithPivotOperation operation, OperationContext context)
        {
            return Run<ListEntry, CollectionResponse<bool>>(operation, context, entry => entry.AddWithPivot(operation, context));
        }

        public virtual CollectionGetResponse ListGetBulk(ListGetBulkOperation operation, OperationContext context)
        {
            return Run<ListEntry, CollectionGetResponse>(operation, context, entry => entry.GetBulk(operation, context));
        }

        public virtual CollectionGetResponse ListGetItem(ListGetItemOperation operation, OperationContext context)
        {
            return Run<ListEntry, CollectionGetResponse>(operation, context, entry => entry.GetItem(operation, context));
        }

        public virtual CollectionResponse<int> ListRemoveWithoutIndex(ListRemoveWithoutIndexOperation operation, OperationContext context)
        {
            return Run<ListEntry, CollectionResponse<int>>(operation, context, entry => entry.RemoveWithoutIndex(operation, context));
        }

        public virtual CollectionResponseBase ListRemoveWithIndex(ListRemoveWithIndexOperation operation, OperationContext context)
        {
            return Run<ListEntry, CollectionResponseBase>(operation, context, entry => entry.RemoveWithIndex(operation, context));
        }

        public virtual InsertCollectionResponse ListInsertWithIndex(ListInsertWithIndexOperation operation, OperationContext context)
        {
            return Run<ListEntry, InsertCollectionResponse>(operation, context, entry => entry.InsertWithIndex(operation, context));
        }

        /// <summary>
        /// The result is a boxed int, which is never a DataTypesResponseBase. Run therefore skips
        /// persistence, OnDataTypeChanged and events for a search; the bool and count results of
        /// the other read methods are skipped the same way.
        /// </summary>
        public virtual int ListSearch(ListSearchOperation operation, OperationContext context)
        {
            return Run<ListEntry, int>(operation, context, entry => entry.Search(operation, context));
        }

        public virtual InsertDictionaryResponse DictionaryAdd(DictionaryAddOperation operation, OperationContext context)
        {
            return Run<DistributedDictionaryEntry, InsertDictionaryResponse>(operation, context, entry => entry.Add(operation, context));
        }

        public virtual DictionaryResponse<int> DictionaryRemove(DictionaryRemoveOperation operation, OperationContext context)
        {
            return Run<DistributedDictionaryEntry, DictionaryResponse<int>>(operation, context, entry => entry.Remove(operation, context));
        }

        public virtual CollectionGetResponse DictionaryGet(DictionaryGetOperation operation, OperationContext context)
        {
            return Run<DistributedDictionaryEntry, CollectionGetResponse>(operation, context, entry => entry.Get(operation, context));
        }

        public virtual bool DictionaryContains(DictionaryContainsOperation operation, OperationContext context)
        {
            return Run<DistributedDictionaryEntry, bool>(operation, context, entry => entry.Contains(operation, context));
        }

        public virtual CollectionResponse<bool> QueueEnqueue(QueueEnqueueOperation operation, OperationContext context)
        {
            return Run<QueueEntry, CollectionResponse<bool>>(operation, context, entry => entry.Enqueue(operation, context));
        }

        /// <summary>An empty queue gives an empty response; the entry itself expects items.</summary>
        public virtual CollectionResponseBase QueueDequeue(QueueDequeueOperation operation, OperationContext context)
        {
            // The count check and the dequeue run in the same lambda, so both happen under one
            // lock on the entry, and no other Run on that entry can empty the queue between them.
            // A null operation is passed to the count, since none is needed here.
            return Run<QueueEntry, CollectionResponseBase>(operation, context, entry =>
                entry.GetCollectionCount(null, context) == 0 ? new CollectionResponseBase() : entry.Dequeue(operation, context));
        }

        public virtual CollectionGetResponse QueuePeek(QueuePeekOperation operation, OperationContext context)
        {
            return Run<QueueEntry, CollectionGetResponse>(operation, context, entry => entry.Peek(operation, context));
        }

        public virtual bool QueueSearch(QueueSearchOperation operation, OperationContext context)
        {
            return Run<QueueEntry, bool>(operation, context, entry => entry.Search(operation, context));
        }

        public virtual InsertCollectionResponse HashSetAdd(HashSetAddOperation operation, OperationContext context)
        {
            return Run<HashSetEntry, InsertCollectionResponse>(operation, context, entry => entry.Add(operation, context));
        }

        public virtual InsertCollectionResponse HashSetRemoveRandom(HashSetRemoveRandomOperation operation, OperationContext context)
        {
            return Run<HashSetEntry, InsertCollectionResponse>(operation, context, entry => entry.RemoveRandom(operation, context));
        }

        public virtual CollectionResponse<int> HashSetRemove(HashSetRemoveOperation operation, OperationContext context)
        {
            return Run<HashSetEntry, CollectionResponse<int>>(operation, context, entry => entry.Remove(operation, context));
        }

        public virtual CollectionGetResponse HashSetGet(HashSetGetRandomOperation operation, OperationContext context)
        {
            return Run<HashSetEntry, CollectionGetResponse>(operation, context, entry => entry.Get(operation, context));
        }

        public virtual bool HashSetContains(HashSetContainsOperation operation, OperationContext context)
        {
            return Run<HashSetEntry, bool>(operation, context, entry => entry.Contains(operation, context));
        }

        public virtual CollectionResponseBase ClearCollection(CollectionOperation operation, OperationContext context)
        {
            // The entry only has to be some CollectionEntry. An operation whose OperationType is
            // Clear is later reported as ItemRemoved, provided its response carries an idempotent
            // operation.
            return Run<CollectionEntry, CollectionResponseBase>(operation, context, entry => entry.ClearCollection(operation, context));
        }

        public virtual int GetCollectionCount(CollectionOperation operation, OperationContext context)
        {
            return Run<CollectionEntry, int>(operation, context, entry => entry.GetCollectionCount(operation, context));
        }

        public virtual GetCollectionChunkResponseBase GetCollectionChunk(GetCollectionChunkOperation operation, OperationContext context)
        {
            return Run<CollectionEntry, GetCollectionChunkResponseBase>(operation, context, entry => entry.GetCollectionChunk(operation, context));
        }

        public virtual CounterResponse CounterOperations(CounterOperation operation, OperationContext context)
        {
            // Counter operations are not among the operations NotifyCollectionChanged classifies,
            // so a changed counter is persisted and passed to OnDataTypeChanged but raises no
            // collection event.
            return Run<CounterEntry, CounterResponse>(operation, context, entry => entry.Apply(operation, context));
        }

        public virtual CounterResponse CounterGetOperation(CounterGetOperation operation, OperationContext context)
        {
            return Run<CounterEntry, CounterResponse>(operation, context, entry => entry.GetValue(operation, context));
        }

        /// <summary>
        /// Stores a new data type entry under the operation's name. A name already in use fails;
        /// the message says whether it holds another type.
        /// </summary>
        public virtual void CreateDataType(DataTypeEntry entry, CreateOrGetOperation operation, OperationContext context)
        {
            // Only the KeyExists result is examined; any other result from Add is taken as
            // success.
            if (Add(operation.Name, entry, true, context) == CacheAddResult.KeyExists)
            {
                // Called only for its checks. If the existing item is of another type,
                // FindDataTypeEntry throws its 'is not a' message first; if the item is gone by
                // now, the 'does not exist' message is thrown. Only an existing entry of the same
                // type reaches the 'already exists' throw.
                GetDataTypeEntry(operation, context);
                throw new OperationFailedException("The data structure '" + operation.Name + "' already exists.");
            }
        }

        /// <summary>
        /// True when the name holds a data type entry of the operation's type, false when it holds
        /// nothing; another type throws.
        /// </summary>
        public virtual bool GetDataType(CreateOrGetOperation operation, OperationContext context)
        {
            // FindDataTypeEntry returns null only for a missing name and throws for a wrong type,
            // so false means the name is free.
            return FindDataTypeEntry(operation, context) != null;
        }

        /// <summary>
        /// Runs an operation on the entry stored under its name, one operation on an entry at a
        /// time.
        /// </summary>
        private TResult Run<T, TResult>(DataTypesOperationBase operation, OperationContext context, Func<T, TResult> action) where T : DataTypeEntry
        {
            // GetDataTypeEntry has already matched the entry against operation.Type. This cast
            // also catches an operation whose declared type does not fit T, for example a type
            // that IsOfType lets through in its default case.
            T entry = GetDataTypeEntry(operation, context) as T;
            if (entry == null)
                throw new OperationFailedException("The data structure '" + operation.Name + "' is not a " + typeof(T).Name + ".");
            // The entries write their changes in the form the persistence store takes when told so.
            bool persisted = IsPersistenceEnabled && context != null;
            // The flag is written into the caller's context, which is the same object the entry's
            // methods receive inside the lambda.
            if (persisted)
                context.Add(OperationContextFieldName.PersistenceContext, true);
            TResult result;
            // Operations on the same entry object run one at a time. Persistence and notification
            // come after the lock is released, so they are not serialized with the change.
            lock (entry)
            {
                result = action(entry);
            }
            DataTypesResponseBase response = result as DataTypesResponseBase;
            // Only a response that carries an idempotent operation counts as a change; a response
            // without one, such as from a read, returns as it is.
            if (response != null && response.IdempotentOperation != null)
            {
                if (persisted)
                    PersistDataTypeOperation(response.IdempotentOperation);
                // Called whether or not persistence is on, so a replica log still sees changes
                // when nothing is persisted.
                OnDataTypeChanged(operation.Name);
                NotifyCollectionChanged(entry, operation, response);
            }
            return result;
        }

        /// <summary>A data type changed in place; a store that keeps a partition's changes for its replica logs it.</summary>
        protected virtual void OnDataTypeChanged(string key)
        {
        }

        /// <summary>Queues a data type's change for the cache's persistence store.</summary>
        private void PersistDataTypeOperation(IdempotentOperationBase operation)
        {
            // The first matching test wins. CollectionIdempotentOperation is tested last, so a
            // more specific operation type is turned into its own persistence operation, and an
            // unknown type gives null and queues nothing.
            AbstractPersistenceOperation persistenceOperation =
                operation is DictionaryIdempotentOperation dictionary ? PersistenceOperationsUtil.CreateDictionaryOperation(dictionary)
                : operation is ListIdempotentOperation list ? PersistenceOperationsUtil.CreateListOperation(list)
                : operation is HashSetIdempotentOperation hashSet ? PersistenceOperationsUtil.CreateHashSetOperation(hashSet)
                : operation is QueueIdempotentOperation queue ? PersistenceOperationsUtil.CreateQueueOperation(queue)
                : operation is CounterIdempotentOperation counter ? PersistenceOperationsUtil.CreateCounterOperation(counter)
                : operation is CollectionIdempotentOperation collection ? PersistenceOperationsUtil.CreateCollectionOperation(collection)
                : null;
            if (persistenceOperation != null)
                _context.DataPersistenceStore.AddOperation(persistenceOperation);
        }

        /// <summary>Adds the clients' callbacks of a data type's added, updated and removed items.</summary>
        public virtual void RegisterCollectionNotification(string collectionName, CollectionCallbackInfo addCallback, CollectionCallbackInfo updateCallback, CollectionCallbackInfo removeCallback, OperationContext operationContext)
        {
            // Passes unregister as false; UnregisterCollectionNotification passes true and
            // otherwise follows the same path.
            SetCollectionNotifications(collectionName, addCallback, updateCallback, removeCallback, false, operationContext);
        }

        public virtual void UnregisterCollectionNotification(string collectionName, CollectionCallbackInfo addCallback, CollectionCallbackInfo updateCallback, CollectionCallbackInfo removeCallback, OperationContext operationContext)
        {
            SetCollectionNotifications(collectionName, addCallback, updateCallback, removeCallback, true, operationContext);
        }

        private void SetCollectionNotifications(string collectionName, CollectionCallbackInfo addCallback, CollectionCallbackInfo updateCallback, CollectionCallbackInfo removeCallback, bool unregister, OperationContext operationContext)
        {
            // The data type to look up comes from addCallback, so addCallback must not be null.
            // The entry must already exist, or GetDataTypeEntry throws.
            DataTypeEntry entry = GetDataTypeEntry(new CreateOrGetOperation(collectionName, addCallback.DataType), operationContext);
            lock (entry)
            {
                // Takes the same lock that Run holds while running an operation, so callbacks
                // never change while an operation runs on that entry.
                entry.SetCollectionNotifications(addCallback, updateCallback, removeCallback, unregister);
            }
        }

        /// <summary>Tells the cache's clients whose callbacks the change of the operation concerns.</summary>
        private void NotifyCollectionChanged(DataTypeEntry entry, DataTypesOperationBase operation, DataTypesResponseBase response)
        {
            // Decides the single event type for the change. A list insert with OpType.Insert
            // counts as added, and any other list insert as updated. Removals, dequeues and a
            // clear count as removed. Every other operation returns here without an event.
            EventType eventType;
            // A dictionary's add holds the replaced values, null for each key that was new.
            IList<ExtendedJsonValueBase> oldValues = operation is DictionaryAddOperation ? ((InsertDictionaryResponse)response).OldValues : null;
            // Example of a dictionary add of keys a, which is new, and b, which replaces a value:
            // oldValues is [null, v], so ItemAdded is raised first and then ItemUpdated. With
            // [null, null] this test fails and the chain below gives ItemAdded. With [v, w] only
            // ItemUpdated is raised.
            if (oldValues != null && oldValues.Any(value => value != null))
            {
                if (oldValues.Any(value => value == null))
                    NotifyCollectionChanged(entry, operation.Name, EventType.ItemAdded);
                eventType = EventType.ItemUpdated;
            }
            else if (operation is ListAddWithoutIndexOperation || operation is ListAddWithPivotOperation || operation is QueueEnqueueOperation
                || operation is HashSetAddOperation || operation is DictionaryAddOperation
                || (operation is ListInsertWithIndexOperation && ((ListInsertWithIndexOperation)operation).OperationType == ListInsertWithIndexOperation.OpType.Insert))
                eventType = EventType.ItemAdded;
            else if (operation is ListInsertWithIndexOperation)
                eventType = EventType.ItemUpdated;
            else if (operation is ListRemoveWithIndexOperation || operation is ListRemoveWithoutIndexOperation || operation is QueueDequeueOperation
                || operation is HashSetRemoveOperation || operation is HashSetRemoveRandomOperation || operation is DictionaryRemoveOperation
                || (operation is CollectionOperation && ((CollectionOperation)operation).OperationType == CollectionOperation.OpType.Clear))
                eventType = EventType.ItemRemoved;
            else
                return;
            // Reached only for the classified operations; reads and other operations returned
            // above.
            NotifyCollectionChanged(entry, operation.Name, eventType);
        }

        private void NotifyCollectionChanged(DataTypeEntry entry, string name, EventType eventType)
        {
            // Without a context or a root cache there is nobody to tell, so events are dropped
            // without an error.
            Cache cache = Context == null ? null : Context.CacheRoot;
            if (cache == null)
                return;
            // Each callback registered on the entry for this event type gets one call. The name,
            // not the entry, is passed on to the root cache.
            foreach (CollectionCallbackInfo callback in entry.GetCollectionNotifiers(eventType))
                cache.OnCollectionChanged(name, callback, eventType);
        }

        private DataTypeEntry GetDataTypeEntry(DataTypesOperationBase operation, OperationContext context)
        {
            // Turns the null of a missing name into an exception; a wrong type has already thrown
            // inside FindDataTypeEntry.
            DataTypeEntry entry = FindDataTypeEntry(operation, context);
            if (entry == null)
                throw new OperationFailedException("The data structure '" + operation.Name + "' does not exist.");
            return entry;
        }

        /// <summary>
        /// The entry stored under the operation's name, or null; an item that is no data type, or
        /// a data type other than the operation names, throws.
        /// </summary>
        private DataTypeEntry FindDataTypeEntry(DataTypesOperationBase operation, OperationContext context)
        {
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.Now;
            // The version, lock id and lock date exist only to satisfy the ref parameters of Get;
            // their values after the call are not used here.
            CacheEntry entry = Get(operation.Name, ref version, ref lockId, ref lockDate, null, LockAccessType.IGNORE_LOCK, context);
            if (entry == null)
                return null;

            DataTypeEntry dataTypeEntry = entry as DataTypeEntry;
            // A plain cache item stored under the name throws here just like an entry of another
            // data type, so a name can never be read as a data type unless it was stored as one.
            if (dataTypeEntry == null || !IsOfType(dataTypeEntry, operation.Type))
                throw new OperationFailedException("The item '" + operation.Name + "' is not a " + operation.Type + ".");
            return dataTypeEntry;
        }

        private static bool IsOfType(DataTypeEntry entry, DistributedDataType type)
        {
            // Maps the requested type to the entry class that may hold it. Set and HashSet both
            // accept a HashSetEntry.
            switch (type)
            {
                case DistributedDataType.List:
                    return entry is ListEntry;
                case DistributedDataType.Queue:
                    return entry is QueueEntry;
                case DistributedDataType.Set:
                case DistributedDataType.HashSet:
                    return entry is HashSetEntry;
                case DistributedDataType.Dictionary:
                    return entry is DistributedDictionaryEntry;
                case DistributedDataType.Counter:
                    return entry is CounterEntry;
                default:
                    // Any other type value accepts every data type entry, which leaves the check
                    // to the cast inside Run.
                    return true;
            }
        }
    }
}
