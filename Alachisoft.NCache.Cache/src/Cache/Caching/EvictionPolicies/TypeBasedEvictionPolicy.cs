/*
 * Gives each entry ObjectType its own eviction policy, built by EvictionPolicyFactory from shared
 * properties, and puts entries with no type under a sentinel name. Notify sends each change to its
 * type's policy and registers unseen types at the front of the type list. Execute walks that list
 * in order, asking each type's policy to evict until the requested amount is met, and marks the
 * type's dataset sync status around each step. A ReaderWriterLock guards the list and the map;
 * adding types and setting the ratio take the writer lock.
 */
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Pooling;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Topologies;
using System.Threading;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Common.Tracing;


namespace Alachisoft.NCache.Cache.Caching.EvictionPolicies
{
    internal class TypeBasedEvictionPolicy : IEvictionPolicy, ISizableIndex, IDisposable
    {
        /// <summary>
        /// Type names in eviction order: given lists are stored reversed, and newly seen types go
        /// to index 0, so Execute visits them first.
        /// </summary>
        IList<string> _dataTypes;
        string _evictionType;
        IDictionary _properties;
        /// <summary>
        /// One policy per type name; CreateEviction and Notify add only missing names, so a policy
        /// and its tracked entries survive later AddDataTypes calls.
        /// </summary>
        HashVector<string, IEvictionPolicy> dataTypesWithEviction = new HashVector<string, IEvictionPolicy>();
        ILogger _logger;
        ReaderWriterLock _dataTypeLock;
        private ClientCacheEventSource Tracer { get; set; } = CachingTracer.ClientCacheLog;
        /// <summary>
        /// Entries whose ObjectType is null are tracked under this name, so they still get a policy
        /// of their own.
        /// </summary>
        string nullType = "$$NULLTYPE$$";

        public TypeBasedEvictionPolicy(IList<string> dataTypes, string evictionType, IDictionary properties, ILogger logger)
        {
            _evictionType = evictionType;
            _properties = properties;
            _logger = logger;
            if (dataTypes != null)
            {
                // Reversing means the last type in the given list is evicted first; with dataTypes
                // [A, B, C], Execute visits C, B, A.
                _dataTypes = dataTypes.Reverse().ToList();
                CreateEviction();
            }
            _dataTypeLock = new ReaderWriterLock();            
        }

        /// <summary>
        /// When both entries have a type, the new type wins; if it differs, the key is first
        /// removed from the old type's policy so it isn't tracked twice, e.g. "Order" to "Customer"
        /// removes from Order and notifies Customer. When only one entry has a type, that type is
        /// used, and when neither has one, the sentinel is used.
        /// </summary>
        public void Notify(object key, CacheEntry oldEntry, CacheEntry newEntry)
        {
            if (oldEntry?.ObjectType != null && newEntry?.ObjectType != null)
            {
                if (oldEntry.ObjectType != newEntry.ObjectType)
                {
                    // remove from the previous type
                    dataTypesWithEviction[oldEntry.ObjectType].Remove(key, oldEntry);
                }
                Notify(key, oldEntry, newEntry, newEntry.ObjectType);
            }
            else if (oldEntry != null && oldEntry.ObjectType != null)
            {
                Notify(key, oldEntry, newEntry, oldEntry.ObjectType);
            }
            else if (newEntry != null && newEntry.ObjectType != null)
            {
                Notify(key, oldEntry, newEntry, newEntry.ObjectType);
            }
            else
            {
                if (oldEntry?.ObjectType == null)
                {
                    if (newEntry?.ObjectType == null)
                    {
                        Notify(key, oldEntry, newEntry, nullType); // add to null datatype
                    }
                }
            }
        }

        public void Touch(object key, CacheEntry entry)
        {
            _dataTypeLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // A null type maps to the sentinel; a type that has no policy is ignored.
                string objecttype = entry.ObjectType ?? nullType;
                if (dataTypesWithEviction.ContainsKey(objecttype))
                    dataTypesWithEviction[objecttype].Touch(key, entry);
            }
            finally
            {
                _dataTypeLock.ReleaseReaderLock();
            }
        }

        public void Dispose()
        {
            // Disposes each policy that implements IDisposable.
            foreach (var primaryEvict in dataTypesWithEviction.Values)
            {
                (primaryEvict as IDisposable)?.Dispose();
            }
        }

        public void AddDataTypes(IList<string> dataTypes)
        {
            _dataTypeLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Replaces the whole order with the reversed new list; CreateEviction then adds
                // policies only for names it hasn't seen.
                _dataTypes = dataTypes.Reverse().ToList();
                CreateEviction();
            }
           finally
           {
                _dataTypeLock.ReleaseWriterLock();
           }
        }

        public void Clear()
        {
            _dataTypeLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Clears only the policies of types in the current list.
                for (int i = 0; i < _dataTypes.Count; i++)
                {
                    dataTypesWithEviction[_dataTypes[i]].Clear();
                }
            }
            finally
            {
                _dataTypeLock.ReleaseReaderLock();
            }
        }

        public EvictionHint CompatibleHint(CacheEntry entry, PoolManager poolmanager)
        {
            _dataTypeLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Entries of an unlisted type, entries with a null type and a null entry fall
                // through to the entry's own hint, or null.
                if (_dataTypes.Contains(entry?.ObjectType))
                {
                    return dataTypesWithEviction[entry.ObjectType].CompatibleHint(entry, poolmanager);
                }
            }
            finally
            {
                _dataTypeLock.ReleaseReaderLock();
            }

            return entry?.EvictionHint;
        }

        /// <summary>
        /// Calls Execute function for composite eviction policy
        /// </summary>
        /// <param name="cache">MemoryMapBase Cache Object</param>
        /// <param name="context">Context of Cache</param>
        /// <param name="evictSize">Size to evict</param>
        /// <param name="evicRatio">Current Cache Evict Ratio</param>
        /// <returns>Total amount evicted</returns>
        public long Execute(CacheBase cache, CacheRuntimeContext context, long evictSize, float evicRatio)
        {
            long evictedItems = 0;
            // Target amount for this run, rounded up; with evictSize 1000 and evicRatio 0.05 the
            // target is 50.
            long evictionSize = (long)Math.Ceiling(evictSize * evicRatio);
            float percentageEvicted = 0f;
            // A snapshot taken under the reader lock, so types inserted by Notify during the loop
            // don't shift the indexes used here.
            string[] dataTypes = GetDataTypesSequenceList(_dataTypes);

            for (int i = 0; i < dataTypes.Length; i++)
            {
                if (evictionSize <= 0)
                    break;

                long items = 0;

                // Saved so the status can be restored when this type evicts nothing.
                byte currentStatus = context.DatasetSyncManager.SyncCacheRefDataSets[dataTypes[i]];

                context.DatasetSyncManager.UpdateStatus(dataTypes[i], DatasetCacheSyncManager.Evicting);

                // Each policy gets the full evictSize but a ratio reduced by what earlier types
                // evicted: with 1000 and 0.05, a first type evicting 20 adds 0.02, so the next
                // type gets 0.03 and the remaining target is 30.
                items = GetEvictionPolicy(i, context, dataTypes).Execute(cache, context, evictSize, evicRatio - percentageEvicted);
                percentageEvicted += ((float)items / evictSize);

                evictedItems += items;

                evictionSize = evictionSize - items;

                if(items > 0)
                {
                    context.DatasetSyncManager.UpdateStatus(dataTypes[i], DatasetCacheSyncManager.UnSync);

                    context.NCacheLog.CriticalInfo("LocalCache.Evict()", "Items evicted of reference data-type : " + dataTypes[i] + ".");

                    // The message divides items by 1048576, reporting it as megabytes, so items is
                    // read here as a byte count.
                    if (Tracer.IsInfoEnabled) Tracer.InfoLog(nameof(TypeBasedEvictionPolicy), "Data : " + ((float)items / (1048576f)) + " mb evicted for reference data type : " + dataTypes[i], "");
                }
                else
                {
                    context.NCacheLog?.Info("LocalCache.Evict()", "Eviction is not applicable for this data type. Setting the status to the previous value.");
                    // Nothing was evicted from this type, so its pre-eviction status is put back.
                    context.DatasetSyncManager.UpdateStatus(dataTypes[i], currentStatus);
                }
            }

            return evictedItems;
        }

        /// <summary>
        /// Fethches the eviction policy for corresponding index (type)
        /// </summary>
        /// <param name="index">The index of current type</param>
        /// <param name="context">Cache context</param>
        /// <param name="dataTypes">List of reference data types</param>
        /// <returns></returns>
        private IEvictionPolicy GetEvictionPolicy(int index, CacheRuntimeContext context, string[] dataTypes)
        {
            try
            {
                _dataTypeLock.AcquireReaderLock(Timeout.Infinite);

                // The name comes from Execute's snapshot, while the lookup is made under the
                // reader lock.
                return dataTypesWithEviction[dataTypes[index]];
            }
            finally
            {
                _dataTypeLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Returns a array of datatypes for iterarting over while evicting items.
        /// </summary>
        /// <param name="dataTypes">Dataset name (Datatype) to be evicted</param>
        /// <returns>Array of Datatypes</returns>
        private string[] GetDataTypesSequenceList(IList<string> dataTypes)
        {
            try
            {
                _dataTypeLock.AcquireReaderLock(Timeout.Infinite);
                // Execute passes _dataTypes itself, so the array size and the copied count match;
                // the result is a copy that later changes to the list don't touch.
                string[] types = new string[dataTypes.Count];
                for (int i = 0; i < _dataTypes.Count; i++)
                {
                    types[i] = _dataTypes[i];
                }
                return types;
            }
            finally
            {
                _dataTypeLock.ReleaseReaderLock();
            }
        }

        public void Remove(object key, CacheEntry entry)
        {
            _dataTypeLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Same lookup as Touch: a null type maps to the sentinel, and an entry of an
                // unknown type is ignored.
                string objecttype = entry.ObjectType ?? nullType;
                if (dataTypesWithEviction.ContainsKey(objecttype))
                {
                    dataTypesWithEviction[objecttype].Remove(key, entry);
                }
            }
            finally
            {
                _dataTypeLock.ReleaseReaderLock();
            }
        }

        public long IndexInMemorySize
        {
            get
            {
                long size = 0;

                _dataTypeLock.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    for (int i = 0; i < _dataTypes.Count; i++)
                    {
                        // Sums the index size of every listed type's policy.
                        size += dataTypesWithEviction[_dataTypes[i]].IndexInMemorySize;
                    }
                }
                finally
                {
                    _dataTypeLock.ReleaseReaderLock();
                }
                return size;
            }
        }

        public float EvictRatio
        {
            get
            {
                // Reads only the first listed type, which matches the others because the setter
                // writes one value to all of them.
                return dataTypesWithEviction[_dataTypes[0]].EvictRatio;
            }

            set
            {
                _dataTypeLock.AcquireWriterLock(Timeout.Infinite);
                try
                {
                    for (int i = 0; i < _dataTypes.Count; i++)
                    {
                        dataTypesWithEviction[_dataTypes[i]].EvictRatio = value;
                    }
                }
                finally
                {
                    _dataTypeLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Every policy is built from the same properties and logger; a name listed twice still
        /// gets one policy.
        /// </summary>
        private void CreateEviction()
        {
            foreach (string dataType in _dataTypes)
            {
                if (!dataTypesWithEviction.ContainsKey(dataType))
                    dataTypesWithEviction.Add(dataType, EvictionPolicyFactory.CreateEvictionPolicy(_properties, _logger));
            }
        }

        private void Notify(object key, CacheEntry oldEntry, CacheEntry newEntry, string type)
        {
            // Registration needs the writer lock because it changes both the list and the map; the
            // new type goes to index 0, so it is first in the next Execute.
            _dataTypeLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!_dataTypes.Contains(type))
                {
                    _dataTypes.Insert(0, type);
                    if (!dataTypesWithEviction.ContainsKey(type))
                        dataTypesWithEviction.Add(type, EvictionPolicyFactory.CreateEvictionPolicy(_properties, _logger));
                }
            }
            finally
            {
                _dataTypeLock.ReleaseWriterLock();
            }

            // Forwarding needs only the reader lock, so notifications for types already registered
            // run alongside other readers.
            _dataTypeLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                dataTypesWithEviction[type].Notify(key, oldEntry, newEntry);
            }
            finally
            {
                _dataTypeLock.ReleaseReaderLock();
            }
        }

    }
}
