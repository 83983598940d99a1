/*
 * Rebuilds in-memory queues, lists, sets, dictionaries and counters from values loaded out of a
 * persistence store. Each stored value names its parent structure. The code looks that parent up
 * as a PersistenceStoreDataTypeEntry record and applies the value to the record's Data, using the
 * structure's own add or enqueue method with a new operation object, or its counter setter. Queue
 * and list values form a chain through previous and next element keys, so the code walks that
 * chain from any member to recover the order, removing the walked values from the value
 * dictionary. There are two paths: a bulk pass that drains a whole value dictionary across all
 * structures, and a per-structure pass that rebuilds one named parent and returns it paired with
 * its key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Collections;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Counter;
using Alachisoft.NCache.Caching.DataTypes.List;
using Alachisoft.NCache.Caching.DataTypes.Queue;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Operations.QueueOperations;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.DataPersistence.StorageUnit.DistributedOperations.Models;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.DataPersistence.Util
{
    /// <summary>
    /// Holds no state; every member is static and works only on the dictionaries passed in.
    /// </summary>
    internal class PersistenceLoadingUtil
    {
        /// <summary>
        /// Drains datastructureValues, which it changes in place. Each pass takes whichever value
        /// enumerates first, dispatches on its Type, then removes it. Parent records in
        /// dataStructures are looked up by structure name and updated in place. Cancellation is
        /// checked once per pass, so a cancelled load leaves the values applied so far in the
        /// parents.
        /// </summary>
        internal static void PopulateValueInDataStructures(IDictionary<string, object> dataStructures, IDictionary<string, object> datastructureValues, CancellationToken cancellationToken)
        {
            // When either dictionary is null nothing happens, and the values stay unconsumed.
            if (datastructureValues != null && dataStructures != null)
                while (datastructureValues.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Which chain member enumerates first does not matter, because the chain walk
                    // restores the full order from any member.
                    var value = datastructureValues.First().Value as DistributedEntryValueBase;
                    if (value != null)
                    {
                        switch (value.Type)
                        {
                            // Queue and list values are passed as ListEntryValue because their
                            // previous and next links live on that type.
                            case DistributedDataType.Queue:
                                PopulateQueueValues(datastructureValues, dataStructures, value as ListEntryValue, cancellationToken);
                                break;

                            case DistributedDataType.List:
                                PopulateListValues(datastructureValues, dataStructures, value as ListEntryValue, cancellationToken);
                                break;

                            case DistributedDataType.Set:
                            // Set and HashSet values share one handler, which adds the single
                            // entry to the parent's HashSetEntry.
                            case DistributedDataType.HashSet:
                                PopulateHashsetValues(dataStructures, value);
                                break;

                            case DistributedDataType.Dictionary:
                                PopulateDictionaryValues(dataStructures, value as DictionaryEntryValue);
                                break;

                            // A counter value replaces the parent's CounterValue rather than
                            // adding to it, so the last counter value processed for a name wins.
                            case DistributedDataType.Counter:
                                PopulateCounterValues(dataStructures, value);
                                break;

                        }
                        // This removal is what advances the loop. The non-chain handlers remove
                        // nothing, and the chain walk removes only the pivot's neighbours, never
                        // the pivot itself.
                        datastructureValues.Remove(value.PersistedEntryKey);
                    }
                }
        }

        /// <summary>
        /// Adds one key/value pair to the named parent's DistributedDictionaryEntry, wrapped in a
        /// single-item DictionaryAddOperation. A value whose parent name is missing from
        /// dictionaries is skipped.
        /// </summary>
        private static void PopulateDictionaryValues(IDictionary<string, object> dictionaries, DictionaryEntryValue value)
        {
            object obj;
            if (dictionaries != null && value != null && dictionaries.TryGetValue(value.DataStructureName, out obj))
            {
                var dataStructureRecord = obj as PersistenceStoreDataTypeEntry;

                var dictionaryFirstOperation = new DictionaryAddOperation(value.DataStructureName, null, new TimeSpan())
                {
                    OperationType = DictionaryAddOperation.OpType.Add,
                    Collection = new HashVector<string, ExtendedJsonValueBase> { { value.EntryKey, value.Entry } }
                };
                
                // The record's Data is expected to already hold a DistributedDictionaryEntry for
                // this name; stored values only fill it.
                var distributedDictionaryEntry = dataStructureRecord.Data as DistributedDictionaryEntry;
                distributedDictionaryEntry.Add(dictionaryFirstOperation, new OperationContext());


                dataStructureRecord.Data = distributedDictionaryEntry;
                dictionaries[value.DataStructureName] = dataStructureRecord;
            }
        }

        /// <summary>
        /// Uses the dictionary handler's pattern for sets: the value's Entry goes in as a
        /// one-element ClusteredHashSet, and a missing parent means the value is skipped.
        /// </summary>
        private static void PopulateHashsetValues(IDictionary<string, object> distributedSets, DistributedEntryValueBase data)
        {
            object obj;
            if (distributedSets != null && data != null && distributedSets.TryGetValue(data.DataStructureName, out obj))
            {
                var dataStructureRecord = obj as PersistenceStoreDataTypeEntry;
                var distributedSetFirstOperation = new HashSetAddOperation(data.DataStructureName, null, new TimeSpan())
                {
                    OperationType = HashSetAddOperation.OpType.Add,
                    Collection = new ClusteredHashSet<ExtendedJsonValueBase> { data.Entry },
                };

                var distributedSetEntry = dataStructureRecord.Data as HashSetEntry;
                distributedSetEntry.Add(distributedSetFirstOperation, new OperationContext());
                dataStructureRecord.Data = distributedSetEntry;
                distributedSets[data.DataStructureName] = dataStructureRecord;
            }
        }

        /// <summary>
        /// Rebuilds the whole ordered run of list items reachable from listEntryValue and appends
        /// it to the parent ListEntry in one AddWithoutIndex call.
        /// </summary>
        private static void PopulateListValues(IDictionary<string, object> datastructureValues, IDictionary<string, object> distributedLists, ListEntryValue listEntryValue, CancellationToken cancellationToken)
        {
            if (datastructureValues != null && distributedLists != null && listEntryValue != null)
            {
                // The chain is extracted before the parent lookup. Its neighbour values are
                // therefore removed from datastructureValues even when no parent record exists for
                // the name, and are then not applied anywhere.
                var datastructureValue = ExtractDataOfNonKeyBasedDataTypes(datastructureValues, listEntryValue, cancellationToken);
                object obj;
                if (distributedLists.TryGetValue(listEntryValue.DataStructureName, out obj))
                {
                    var dataStructureRecord = obj as PersistenceStoreDataTypeEntry;
                    
                    // ClusteredList is built from the ordered result, so items keep their order
                    // from the earliest predecessor to the last successor.
                    var distributedListFirstOperation = new ListAddWithoutIndexOperation(listEntryValue.DataStructureName, null, new TimeSpan())
                    {
                        OperationType = ListAddWithoutIndexOperation.OpType.Add,
                        Collection = new ClusteredList<ExtendedJsonValueBase>(datastructureValue),
                    };

                    var distributedListEntry = dataStructureRecord.Data as ListEntry;
                    distributedListEntry.AddWithoutIndex(distributedListFirstOperation, new OperationContext());
                    dataStructureRecord.Data = distributedListEntry;
                    distributedLists[listEntryValue.DataStructureName] = dataStructureRecord;
                }
            }
        }

        /// <summary>
        /// Works like the list handler but for queues: the ordered chain is enqueued on the parent
        /// QueueEntry in one Enqueue call, so dequeue order follows the previous and next links.
        /// </summary>
        private static void PopulateQueueValues(IDictionary<string, object> datastructureValues, IDictionary<string, object> distributedQueues, ListEntryValue listEntryValue, CancellationToken cancellationToken)
        {
            if (datastructureValues != null && distributedQueues != null && listEntryValue != null)
            {
                var datastructureValue = ExtractDataOfNonKeyBasedDataTypes(datastructureValues, listEntryValue, cancellationToken);
                object obj;
                if (distributedQueues.TryGetValue(listEntryValue.DataStructureName, out obj))
                {
                    var dataStructureRecord = obj as PersistenceStoreDataTypeEntry;
                    var queueFirstOperation = new QueueEnqueueOperation(listEntryValue.DataStructureName, null, new TimeSpan())
                    {
                        OperationType = QueueOperationBase.OpType.Enqueue,
                        Collection = new ClusteredList<ExtendedJsonValueBase>(datastructureValue),
                    };

                    var distributedQueueEntry = dataStructureRecord.Data as QueueEntry;
                    distributedQueueEntry.Enqueue(queueFirstOperation, new OperationContext());
                    dataStructureRecord.Data = distributedQueueEntry;
                    distributedQueues[listEntryValue.DataStructureName] = dataStructureRecord;
                }
            }
        }

        /// <summary>
        /// Sets the parent CounterEntry's CounterValue from the stored value. The cast assumes that
        /// a Counter-typed value is a CounterEntryValue.
        /// </summary>
        private static void PopulateCounterValues(IDictionary<string, object> distributedCounters, DistributedEntryValueBase entry)
        {
            object obj;
            if (distributedCounters != null && entry != null && distributedCounters.TryGetValue(entry.DataStructureName, out obj))
            {
                var dataStructureRecord = obj as PersistenceStoreDataTypeEntry;

                var distributedCounterEntry = dataStructureRecord.Data as CounterEntry;
                var counterEntry = entry as CounterEntryValue;
                distributedCounterEntry.CounterValue = counterEntry.Value;
                dataStructureRecord.Data = distributedCounterEntry;
                distributedCounters[entry.DataStructureName] = dataStructureRecord;
            }
        }

        /// <summary>
        /// Recovers the order of a queue or list by walking the links out from listEntryValue.
        /// Example: pivot B has previous A and next C, A has no previous and C has no next. Values
        /// starts as [B]. The backward walk gives [A, B] and removes A. The forward walk gives [A,
        /// B, C] and removes C. A key not found in the dictionary ends that direction's walk, so a
        /// gap cuts the result short there.
        /// </summary>
        private static List<ExtendedJsonValueBase> ExtractDataOfNonKeyBasedDataTypes(IDictionary<string, object> datastructureValues, ListEntryValue listEntryValue, CancellationToken cancellationToken)
        {
            // LinkedList gives cheap insertion at the front for predecessors and at the back for
            // successors.
            var values = new LinkedList<ExtendedJsonValueBase>();
            values.AddLast(listEntryValue.Entry);
            ListEntryValue pivotListEntryValue = null;

            var prevValueKey = listEntryValue.PreviousElementKey;
            while (prevValueKey != null)
            {
                // Checked on every step, so a long chain can be abandoned mid-walk; values already
                // removed stay removed.
                cancellationToken.ThrowIfCancellationRequested();

                object obj;
                if (!datastructureValues.TryGetValue(prevValueKey, out obj)) break;
                pivotListEntryValue = obj as ListEntryValue;
                values.AddFirst(pivotListEntryValue.Entry);
                // Removing each consumed neighbour keeps the bulk loop from picking it again later
                // as a pivot and adding its items twice.
                datastructureValues.Remove(prevValueKey);
                prevValueKey = pivotListEntryValue.PreviousElementKey;
            }

            var nextValueKey = listEntryValue.NextElementKey;
            while (nextValueKey != null)
            {
                cancellationToken.ThrowIfCancellationRequested();

                object obj;
                if (!datastructureValues.TryGetValue(nextValueKey, out obj)) break;
                pivotListEntryValue = obj as ListEntryValue;
                values.AddLast(pivotListEntryValue.Entry);
                datastructureValues.Remove(nextValueKey);
                nextValueKey = pivotListEntryValue.NextElementKey;
            }

            // Copied to a List, which the callers pass to the ClusteredList constructor.
            return values.ToList();
        }

        /// <summary>
        /// Rebuilds a single named structure from stored values and returns it paired with its key.
        /// </summary>
        public static DictionaryEntry PopulateValueInDataStructure(string key, object parentDataStructure, IDictionary<string, object> dataStructureValues, EntryType dataType)
        {
            // Starts from the unchanged pair, so a type without a case here, such as
            // PersistentCounter, is returned as given; GetCounterEntry handles counters.
            var pair = new DictionaryEntry(key, parentDataStructure);
                switch (dataType)
                {
                    case EntryType.PersistentQueue:
                        pair = PopulateQueueValues(key, parentDataStructure, dataStructureValues);
                        break;

                    case EntryType.PersistentList:
                        pair = PopulateListValues(key, parentDataStructure, dataStructureValues);
                        break;

                    case EntryType.PersistentHashSet:
                        pair = PopulateHashSetValues(key, parentDataStructure, dataStructureValues);
                        break;
                    
                    case EntryType.PersistentDictionary:
                        pair = PopulateDictionaryValues(key, parentDataStructure, dataStructureValues);
                        break;
                }

                return pair;
        }

        /// <summary>
        /// Finds the first stored value that belongs to queue key, expands it into its full ordered
        /// chain and enqueues that chain on the parent. Only one chain is applied per call. If no
        /// value matches, the record is returned unchanged.
        /// </summary>
        private static DictionaryEntry PopulateQueueValues(string key, object parentStructure, IDictionary<string, object> dataStructureValues)
        {
            var dataStructureRecord = parentStructure as PersistenceStoreDataTypeEntry;

            foreach (var record in dataStructureValues)
            {
                // The bucket's values of other structures (a hash, a counter) are passed over.
                var pivotValue = record.Value as ListEntryValue;
                if (pivotValue != null && pivotValue.DataStructureName.Equals(key))
                {
                    // The chain walk removes neighbour values from dataStructureValues while the
                    // foreach is still enumerating it.
                    var dataStructureValue = ExtractDataOfNonKeyDataTypes(dataStructureValues, pivotValue);

                    var queueFirstOperation = new QueueEnqueueOperation(key, null, new TimeSpan())
                    {
                        OperationType = QueueOperationBase.OpType.Enqueue,
                        Collection = new ClusteredList<ExtendedJsonValueBase>(dataStructureValue),
                    };

                    var distributedQueueEntry = dataStructureRecord.Data as QueueEntry;
                    distributedQueueEntry.Enqueue(queueFirstOperation, new OperationContext());
                    dataStructureRecord.Data = distributedQueueEntry;
                    // Leaving at once is required. The dictionary was just changed during
                    // enumeration, and a standard Dictionary enumerator throws on the next
                    // MoveNext after a change.
                    break;
                }
            }

            return new DictionaryEntry(key, dataStructureRecord);
        }

        /// <summary>
        /// Works like the queue version, but appends the chain to the parent ListEntry with
        /// AddWithoutIndex instead of enqueuing it.
        /// </summary>
        private static DictionaryEntry PopulateListValues(string key, object parentStructure, IDictionary<string, object> dataStructureValues)
        {
            var dataStructureRecord = parentStructure as PersistenceStoreDataTypeEntry;

            foreach (var record in dataStructureValues)
            {
                var pivotValue = record.Value as ListEntryValue;
                if (pivotValue != null && pivotValue.DataStructureName.Equals(key))
                {
                    var dataStructureValue = ExtractDataOfNonKeyDataTypes(dataStructureValues, pivotValue);

                    var distributedListFirstOperation = new ListAddWithoutIndexOperation(key, null, new TimeSpan())
                    {
                        OperationType = ListAddWithoutIndexOperation.OpType.Add,
                        Collection = new ClusteredList<ExtendedJsonValueBase>(dataStructureValue),
                    };

                    var distributedListEntry = dataStructureRecord.Data as ListEntry;
                    distributedListEntry.AddWithoutIndex(distributedListFirstOperation, new OperationContext());
                    dataStructureRecord.Data = distributedListEntry;
                    // Same reason as in the queue version: the enumeration must stop after the
                    // chain walk has changed the dictionary.
                    break;
                }
            }

            return new DictionaryEntry(key, dataStructureRecord);
        }

        /// <summary>
        /// Adds every stored value whose DataStructureName equals key to the parent HashSetEntry,
        /// one Add per value. The direct cast throws for any stored value that is not a
        /// DistributedEntryValueBase.
        /// </summary>
        private static DictionaryEntry PopulateHashSetValues(string key, object parentStructure, IDictionary<string, object> dataStructureValues)
        {
            var dataStructureRecord = parentStructure as PersistenceStoreDataTypeEntry;

            foreach (var record in dataStructureValues)
            {
                var data = (DistributedEntryValueBase)record.Value;
                // There is no break here. Set members are not linked and none is removed, so the
                // loop keeps enumerating to collect every matching value.
                if (data.DataStructureName.Equals(key))
                {
                    var distributedSetFirstOperation = new HashSetAddOperation(data.DataStructureName, null, new TimeSpan())
                    {
                        OperationType = HashSetAddOperation.OpType.Add,
                        Collection = new ClusteredHashSet<ExtendedJsonValueBase> { data.Entry },
                    };

                    var distributedSetEntry = dataStructureRecord.Data as HashSetEntry;
                    distributedSetEntry.Add(distributedSetFirstOperation, new OperationContext());
                    dataStructureRecord.Data = distributedSetEntry;
                }
            }

            return new DictionaryEntry(key, dataStructureRecord);
        }

        /// <summary>
        /// Stored values that are not a DictionaryEntryValue belong to other structures and are
        /// passed over.
        /// </summary>
        private static DictionaryEntry PopulateDictionaryValues(string key, object parentStructure, IDictionary<string, object> dataStructureValues)
        {
            var dataStructureRecord = parentStructure as PersistenceStoreDataTypeEntry;

            foreach (var record in dataStructureValues)
            {
                var data = record.Value as DictionaryEntryValue;
                // Each matching pair becomes its own one-entry Add. Nothing is removed, so the
                // loop can safely visit every stored value.
                if (data != null && data.DataStructureName.Equals(key))
                {
                    var dictionaryFirstOperation = new DictionaryAddOperation(data.DataStructureName, null, new TimeSpan())
                    {
                        OperationType = DictionaryAddOperation.OpType.Add,
                        Collection = new HashVector<string, ExtendedJsonValueBase> { { data.EntryKey, data.Entry } }
                    };

                    var distributedDictionaryEntry = dataStructureRecord.Data as DistributedDictionaryEntry;
                    distributedDictionaryEntry.Add(dictionaryFirstOperation, new OperationContext());
                    dataStructureRecord.Data = distributedDictionaryEntry;
                }
            }
            return new DictionaryEntry(key, dataStructureRecord);
        }

        /// <summary>
        /// Copies the stored count from data.Value, a CounterEntryValue, into the parent's
        /// CounterEntry. When data.Value is null the counter keeps its current value, and the
        /// record is still returned under key.
        /// </summary>
        public static DictionaryEntry GetCounterEntry(string key, object parentDataStructure, DictionaryEntry data)
        {
            var dataStructureRecord = parentDataStructure as PersistenceStoreDataTypeEntry;
            var counterEntry = dataStructureRecord.Data as CounterEntry;

            if (data.Value != null)
            {
                counterEntry.CounterValue = ((CounterEntryValue)data.Value).Value;
            }
            dataStructureRecord.Data = counterEntry;
            return new DictionaryEntry(key, dataStructureRecord);
        }

        /// <summary>
        /// Does the same previous/next chain walk as ExtractDataOfNonKeyBasedDataTypes, without
        /// cancellation checks. It removes the walked neighbours from entries but leaves the pivot
        /// in place.
        /// </summary>
        private static List<ExtendedJsonValueBase> ExtractDataOfNonKeyDataTypes(IDictionary<string, object> entries, ListEntryValue pivotValue)
        {
            var values = new LinkedList<ExtendedJsonValueBase>();
            values.AddLast(pivotValue.Entry);
            ListEntryValue pivotListEntryValue = null;

            var prevValueKey = pivotValue.PreviousElementKey;
            while (prevValueKey != null)
            {
                object obj;
                if (!entries.TryGetValue(prevValueKey, out obj)) break;
                pivotListEntryValue = obj as ListEntryValue;
                values.AddFirst(pivotListEntryValue.Entry);
                entries.Remove(prevValueKey);
                prevValueKey = pivotListEntryValue.PreviousElementKey;
            }

            var nextValueKey = pivotValue.NextElementKey;
            while (nextValueKey != null)
            {
                object obj;
                if (!entries.TryGetValue(nextValueKey, out obj)) break;
                pivotListEntryValue = obj as ListEntryValue;
                values.AddLast(pivotListEntryValue.Entry);
                entries.Remove(nextValueKey);
                nextValueKey = pivotListEntryValue.NextElementKey;
            }
            return values.ToList();
        }

        /// <summary>
        /// Maps a DistributedDataType to its persisted EntryType. A type without a case here,
        /// including Set, keeps the initial PersistentList.
        /// </summary>
        public static EntryType GetType(DistributedDataType dataType)
        {
            var type = EntryType.PersistentList;
            switch (dataType)
            {
                case DistributedDataType.Dictionary:
                    type = EntryType.PersistentDictionary;
                    break;

                case DistributedDataType.HashSet:
                    type = EntryType.PersistentHashSet;
                    break;

                case DistributedDataType.List:
                    type = EntryType.PersistentList;
                    break;

                case DistributedDataType.Queue:
                    type = EntryType.PersistentQueue;
                    break;

                case DistributedDataType.Counter:
                    type = EntryType.PersistentCounter;
                    break;
            }
            return type;
        }
    }
}
