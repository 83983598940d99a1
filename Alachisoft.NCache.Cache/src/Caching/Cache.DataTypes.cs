/*
 * Passes each distributed data type call, for lists, queues, hash sets, dictionaries and counters,
 * to the cache's topology in _context.CacheImpl and unwraps the response into the plain value the
 * caller needs: a Result flag or count, a Values list, or a counter Value. Notification
 * registration goes through the topology the same way, and changes come back through
 * OnCollectionChanged, which raises CollectionChanged for the clients' callbacks. No method here
 * calls CheckRunning or inspects the operation before passing it on. The hash set random remove
 * and the collection chunk read are the only calls that return the whole response object.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Operations.QueueOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Common.DataTypes.Counter.Operations;
using Alachisoft.NCache.Common.JSON;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Distributed data types (list, queue, set, dictionary, counter) as clients reach them.
    /// </summary>
    public partial class Cache
    {
        /// <summary>Raised when a data type changes in a way a client registered a callback for.</summary>
        public event CollectionChangedCallback CollectionChanged;

        /// <summary>
        /// The three callbacks are passed on to the topology unchanged; this class keeps no record
        /// of a registration.
        /// </summary>
        public void RegisterCollectionNotification(string collectionName, CollectionCallbackInfo addCallback, CollectionCallbackInfo updateCallback, CollectionCallbackInfo removeCallback, OperationContext operationContext)
        {
            _context.CacheImpl.RegisterCollectionNotification(collectionName, addCallback, updateCallback, removeCallback, operationContext);
        }

        public void UnregisterCollectionNotification(string collectionName, CollectionCallbackInfo addCallback, CollectionCallbackInfo updateCallback, CollectionCallbackInfo removeCallback, OperationContext operationContext)
        {
            _context.CacheImpl.UnregisterCollectionNotification(collectionName, addCallback, updateCallback, removeCallback, operationContext);
        }

        internal void OnCollectionChanged(string collectionName, CollectionCallbackInfo callback, Runtime.Events.EventType eventType)
        {
            // The delegate is copied first, so a handler removed on another thread between the
            // null check and the call cannot make the call fail with a null reference.
            CollectionChangedCallback handler = CollectionChanged;
            if (handler != null) handler(collectionName, callback, eventType);
        }

        public void CreateDataType(DataTypeEntry entry, CreateOrGetOperation operation, OperationContext context)
        {
            _context.CacheImpl.CreateDataType(entry, operation, context);
        }

        /// <summary>True when the name holds the operation's type, false when it holds nothing.</summary>
        public bool GetDataType(CreateOrGetOperation operation, OperationContext context)
        {
            // The topology answers with a bool directly; there is no response object to unwrap
            // here.
            return _context.CacheImpl.GetDataType(operation, context);
        }

        public void ListAddWithoutIndex(ListAddWithoutIndexOperation operation, OperationContext context)
        {
            _context.CacheImpl.ListAddWithoutIndex(operation, context);
        }

        public bool ListAddWithPivot(ListAddWithPivotOperation operation, OperationContext context)
        {
            // Only the response's Result flag is returned; the rest of the response is dropped.
            return _context.CacheImpl.ListAddWithPivot(operation, context).Result;
        }

        public void ListInsertWithIndex(ListInsertWithIndexOperation operation, OperationContext context)
        {
            _context.CacheImpl.ListInsertWithIndex(operation, context);
        }

        public void ListRemoveWithIndex(ListRemoveWithIndexOperation operation, OperationContext context)
        {
            _context.CacheImpl.ListRemoveWithIndex(operation, context);
        }

        /// <returns>How many of the values were found and removed.</returns>
        public int ListRemoveWithoutIndex(ListRemoveWithoutIndexOperation operation, OperationContext context)
        {
            // The response's integer Result is the count returned to the caller.
            return _context.CacheImpl.ListRemoveWithoutIndex(operation, context).Result;
        }

        /// <returns>Index of the first equal item, -1 when there is none.</returns>
        public int ListSearch(ListSearchOperation operation, OperationContext context)
        {
            return _context.CacheImpl.ListSearch(operation, context);
        }

        public ExtendedJsonValueBase ListGetItem(ListGetItemOperation operation, OperationContext context)
        {
            // Takes the first of the response's Values, so the response must carry at least one
            // value for this call to succeed.
            return _context.CacheImpl.ListGetItem(operation, context).Values[0];
        }

        public IList<ExtendedJsonValueBase> ListGetBulk(ListGetBulkOperation operation, OperationContext context)
        {
            // The whole Values list is returned, in the order the topology put it.
            return _context.CacheImpl.ListGetBulk(operation, context).Values;
        }

        public bool QueueEnqueue(QueueEnqueueOperation operation, OperationContext context)
        {
            // Only the Result flag of the enqueue response reaches the caller.
            return _context.CacheImpl.QueueEnqueue(operation, context).Result;
        }

        /// <returns>The dequeued items; null when the queue was empty.</returns>
        public IList<ExtendedJsonValueBase> QueueDequeue(QueueDequeueOperation operation, OperationContext context)
        {
            // The Values list is handed back as is, so a null from an empty queue reaches the
            // caller unchanged.
            return _context.CacheImpl.QueueDequeue(operation, context).Values;
        }

        public void DictionaryAdd(DictionaryAddOperation operation, OperationContext context)
        {
            _context.CacheImpl.DictionaryAdd(operation, context);
        }

        /// <returns>The values of the keys found; missing keys are skipped.</returns>
        public ICollection<ExtendedJsonValueBase> DictionaryGet(DictionaryGetOperation operation, OperationContext context)
        {
            return _context.CacheImpl.DictionaryGet(operation, context).Values;
        }

        public int DictionaryRemove(DictionaryRemoveOperation operation, OperationContext context)
        {
            // Returns the integer Result of the remove response, dropping the rest.
            return _context.CacheImpl.DictionaryRemove(operation, context).Result;
        }

        public bool DictionaryContains(DictionaryContainsOperation operation, OperationContext context)
        {
            return _context.CacheImpl.DictionaryContains(operation, context);
        }

        public void HashSetAdd(HashSetAddOperation operation, OperationContext context)
        {
            _context.CacheImpl.HashSetAdd(operation, context);
        }

        public int HashSetRemove(HashSetRemoveOperation operation, OperationContext context)
        {
            // As with the dictionary remove, only the integer Result is returned.
            return _context.CacheImpl.HashSetRemove(operation, context).Result;
        }

        /// <summary>Removes a random member; it comes back in the response's Values.</summary>
        public InsertCollectionResponse HashSetRemoveRndom(HashSetRemoveRandomOperation operation, OperationContext context)
        {
            // The whole response is returned, unlike the other removes, because the removed member
            // comes back in its Values.
            return _context.CacheImpl.HashSetRemoveRandom(operation, context);
        }

        public ICollection<ExtendedJsonValueBase> HashSetGet(HashSetGetRandomOperation operation, OperationContext context)
        {
            // The Values of the response are returned as the collection of members read.
            return _context.CacheImpl.HashSetGet(operation, context).Values;
        }

        public bool HashSetContains(HashSetContainsOperation operation, OperationContext context)
        {
            return _context.CacheImpl.HashSetContains(operation, context);
        }

        /// <summary>Clears the data type the operation names; a bridge's clear that names none is a clear of the whole cache.</summary>
        public void ClearCollection(CollectionOperation operation, OperationContext context)
        {
            // A null operation clears the whole cache through Clear instead of any single data
            // type, and nothing goes to the topology's ClearCollection.
            if (operation == null) { Clear(null, null, context); return; }
            _context.CacheImpl.ClearCollection(operation, context);
        }

        public int GetCollectionCount(CollectionOperation operation, OperationContext context)
        {
            return _context.CacheImpl.GetCollectionCount(operation, context);
        }

        public GetCollectionChunkResponseBase GetCollectionChunk(GetCollectionChunkOperation operation, OperationContext context)
        {
            // The chunk response is returned whole, so the caller keeps whatever it carries for
            // reading the next chunk.
            return _context.CacheImpl.GetCollectionChunk(operation, context);
        }

        /// <returns>The counter's value after the operation.</returns>
        public long CounterOperations(CounterOperation operation, OperationContext context)
        {
            // The response's Value, the counter after the change, is all the caller gets.
            return _context.CacheImpl.CounterOperations(operation, context).Value;
        }

        public long CounterGetOperation(CounterGetOperation operation, OperationContext context)
        {
            // Reads the counter's Value from the response without changing it.
            return _context.CacheImpl.CounterGetOperation(operation, context).Value;
        }
    }
}
