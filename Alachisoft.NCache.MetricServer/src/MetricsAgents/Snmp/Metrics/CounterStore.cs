/*
 * Registry of SNMP counter collections, one per instance id, each tagged with a publisher kind and
 * a row number. GetCount finds the lowest free row number for a publisher.
 * GetCombinedScalarObjects flattens all registered collections into one ordered list: cache
 * publishers first, then clients, bridges and bridged caches. It rebuilds that list only after an
 * add or remove and otherwise returns the cached one. A separate map holds ISnmpCollection objects
 * by key, and every public member takes _metricsLock.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Snmp.Oids;
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline;
using System.Collections.Generic;
using System.Linq;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics
{
    public class CounterStore
    {
        /// <summary>
        /// Guards _metrics, combineInstance, isListUpdated and the cached scalar list.
        /// </summary>
        private object _metricsLock = new object();

        /// <summary>
        /// Tuple items: Item1 is the row number, Item2 the publisher kind, Item3 the counter
        /// collection; ordering and GetCount use Item1.
        /// </summary>
        private readonly IDictionary<string, System.Tuple<int, Publisher, ICounterCollection>> _metrics =
            new Dictionary<string, System.Tuple<int, Publisher, ICounterCollection>>();

        /// <summary>
        /// Set by add or remove so that the next GetCombinedScalarObjects rebuilds; it starts
        /// false, so before any add the cached list stays empty.
        /// </summary>
        private bool isListUpdated;

        /// <summary>
        /// Separate keyed store of ISnmpCollection objects; it plays no part in isListUpdated or in
        /// the combined scalar list.
        /// </summary>
        private IDictionary<string,ISnmpCollection> combineInstance = new Dictionary<string, ISnmpCollection>();
        /// <summary>
        /// Cached result of GetCombinedScalarObjects. The same list object is returned every time
        /// and is cleared in place on rebuild, so a caller holding it outside the lock can see it
        /// change.
        /// </summary>
        private List<ScalarObject> _combineScalarInstances = new List<ScalarObject>();
        
        public bool ContainsInstance(string instanceId)
        {
            lock (_metricsLock)
            {
                return _metrics.ContainsKey(instanceId);
            }
        }

        public ICounterCollection GetSnmpCollectionInstance(string instanceId)
        {
            lock (_metricsLock)
            {
                // Throws KeyNotFoundException for an unknown id.
                return _metrics[instanceId].Item3;
            }
        }

        public void AddSnmpCollectionInstance(string instanceId, int count, Publisher publisher, ICounterCollection counterCollection)
        {
            lock (_metricsLock)
            {
                // Dictionary.Add throws ArgumentException on a duplicate id, and in that case
                // isListUpdated is not set.
                _metrics.Add(instanceId, System.Tuple.Create(count,publisher, counterCollection));
                isListUpdated = true;
            }
        }

        public void RemoveSnmpCollectionInstance(string instanceId)
        {
            lock (_metricsLock)
            {
                // Removing an unknown id does nothing, but it still marks the list for rebuild.
                _metrics.Remove(instanceId);
                isListUpdated = true;
            }
        }

        /// <summary>
        /// Returns the smallest positive row number this publisher does not use. Example: rows
        /// {1,2,4} match 1 and 2, then 4 differs from the expected 3, so 3 is returned. Rows
        /// {1,2,3} return 4, and no rows return 1.
        /// </summary>
        public int GetCount(Publisher publisher)
        {
            lock (_metricsLock)
            {
                List<int> counts = new List<int>();
                foreach (var key in _metrics)
                {
                    if(publisher == key.Value.Item2)
                        counts.Add(key.Value.Item1);
                }

                if (counts.Count == 0)
                    return 1;


                counts.Sort();

                int expectedCount = 1;
                foreach (var count in counts)
                {
                    // A duplicate stops the scan: {1,1} returns 2, because the second 1 is
                    // compared with the expected 2.
                    if (count != expectedCount)
                        return expectedCount;

                    expectedCount++;
                }
                
                return expectedCount;
            }
        }

        public void AddToCombineCollection(string key, ISnmpCollection snmpCollection)
        {
            lock (_metricsLock)
            {
                // Throws on a duplicate key.
                combineInstance.Add(key,snmpCollection);
            }
        }

        public ISnmpCollection GetCombineCollection(string key)
        {
            lock (_metricsLock)
            {
                // Throws KeyNotFoundException for an unknown key.
                return combineInstance[key];
            }
        }


        public List<ScalarObject> GetCombinedScalarObjects()
        {
            lock (_metricsLock)
            {
                // The list is rebuilt only when registrations changed. Values still come through
                // current without a rebuild, because each counter scalar reads its stored value
                // when its Data is read.
                if (isListUpdated)
                {
                    _combineScalarInstances.Clear();

                    // The order of these calls fixes the group order of the combined list.
                    _combineScalarInstances.AddRange(GetCacheScalarObjects());
                    _combineScalarInstances.AddRange(GetClientScalarObjects());
                    _combineScalarInstances.AddRange(GetBridgeScalarObjects());
                    _combineScalarInstances.AddRange(GetBridgeCacheScalarObjects());

                    isListUpdated = false;

                    return _combineScalarInstances;
                }

                return _combineScalarInstances; 
            }
        }

        /// <summary>
        /// Called only from GetCombinedScalarObjects, inside _metricsLock. It takes NCache,
        /// NCachePersistence and NCacheLucene collections sorted by row. It adds every row's index
        /// scalar first, then goes column by column in CacheOids order, listing each row under each
        /// column. Example: rows 1 and 2 with columns A and B give index1, index2, A1, A2, B1, B2.
        /// </summary>
        private List<ScalarObject> GetCacheScalarObjects()
        {
            List<ScalarObject> cacheScalarObjects = new List<ScalarObject>();

            // OrderBy is stable, so collections with equal row numbers keep dictionary enumeration
            // order.
            List<System.Tuple<int, Publisher, ICounterCollection>> cacheCollections = _metrics.Values
                .Where(collection => collection.Item2 == Publisher.NCache || collection.Item2 == Publisher.NCachePersistence|| collection.Item2 == Publisher.NCacheLucene)
                .OrderBy(collection => collection.Item1).ToList();

            if (cacheCollections.Count == 0)
                return cacheScalarObjects;

            // First, iterate getting results for cache-counters' instance
            foreach (var cacheCollection in cacheCollections)
            {
                var cacheCounterIds = cacheCollection.Item3.cacheIndex.Values;
                cacheScalarObjects.AddRange(cacheCounterIds);
            }

            // Second, iterate getting results for cache-counters
            foreach (var oid in CacheOids.GetCacheOidMappings().Values)
            {// Iterate for columns
                foreach (var cacheCollection in cacheCollections)
                {// Iterate for rows
                    var counterCollection = cacheCollection.Item3;
                    // The same column key is looked up in each row's collection; a row without
                    // that counter is skipped.
                    if (counterCollection.Counters.ContainsKey(oid))
                    {
                        var counterValue = counterCollection.Counters[oid];
                        cacheScalarObjects.Add(counterValue);
                    }
                }
            }

            return cacheScalarObjects;
        }

        /// <summary>
        /// Same two-pass layout as the cache group, limited to Client collections, with columns in
        /// ClientOids order.
        /// </summary>
        private List<ScalarObject> GetClientScalarObjects()
        {
            List<ScalarObject> clientScalarObjects = new List<ScalarObject>();

            var counterScalarMapping = ClientOids.GetCacheOidMappings();

            List<System.Tuple<int, Publisher, ICounterCollection>> clientCollections = _metrics.Values
                 .Where(collection => collection.Item2 == Publisher.Client)
                 .OrderBy(collection => collection.Item1).ToList();

            if (clientCollections.Count == 0)
                return clientScalarObjects;

            // First, iterate getting results for cache-counters' instance
            foreach (var clientCollection in clientCollections)
            {
                var clientCounterIds = clientCollection.Item3.cacheIndex.Values;
                clientScalarObjects.AddRange(clientCounterIds);
            }

            // Second, iterate getting results for cache-counters
            foreach (var oid in counterScalarMapping.Values)
            {// Iterate for columns
                foreach (var clientCollection in clientCollections)
                {// Iterate for rows
                    var counterCollection = clientCollection.Item3;
                    if (counterCollection.Counters.ContainsKey(oid))
                    {
                        var counterValue = counterCollection.Counters[oid];
                        clientScalarObjects.Add((counterValue));
                    }
                }
            }

            return clientScalarObjects;
        }

        /// <summary>
        /// Same two-pass layout for Bridge collections, with columns in BridgeOids order.
        /// </summary>
        private List<ScalarObject> GetBridgeScalarObjects()
        {
            List<ScalarObject> bridgeScalarObjects = new List<ScalarObject>();

            List<System.Tuple<int, Publisher, ICounterCollection>> bridgeCollections = _metrics.Values
                .Where(collection => collection.Item2 == Publisher.Bridge)
                .OrderBy(collection => collection.Item1).ToList();

            if (bridgeCollections.Count == 0)
                return bridgeScalarObjects;

            // First, iterate getting results for cache-counters' instance
            foreach (var bridgeCollection in bridgeCollections)
            {
                var bridgeCounterIds = bridgeCollection.Item3.cacheIndex.Values;
                bridgeScalarObjects.AddRange(bridgeCounterIds);
            }

            // Second, iterate getting results for cache-counters
            foreach (var oid in BridgeOids.GetCacheOidMappings().Values)
            {// Iterate for columns
                foreach (var bridgeCollection in bridgeCollections)
                {// Iterate for rows
                    var counterCollection = bridgeCollection.Item3;
                    if (counterCollection.Counters.ContainsKey(oid))
                    {
                        var counterValue = counterCollection.Counters[oid];
                        bridgeScalarObjects.Add((counterValue));
                    }
                }
            }

            return bridgeScalarObjects;
        }

        /// <summary>
        /// Same two-pass layout for BridgedCache collections, with columns in BridgedCacheOids
        /// order.
        /// </summary>
        private List<ScalarObject> GetBridgeCacheScalarObjects()
        {
            List<ScalarObject> bridgeCacheScalarObjects = new List<ScalarObject>();

            List<System.Tuple<int, Publisher, ICounterCollection>> bridgeCacheCollections = _metrics.Values
                .Where(collection => collection.Item2 == Publisher.BridgedCache)
                .OrderBy(collection => collection.Item1).ToList();

            if (bridgeCacheCollections.Count == 0)
                return bridgeCacheScalarObjects;

            // First, iterate getting results for cache-counters' instance
            foreach (var cacheCollection in bridgeCacheCollections)
            {
                var cacheCounterIds = cacheCollection.Item3.cacheIndex.Values;
                bridgeCacheScalarObjects.AddRange(cacheCounterIds);
            }

            // Second, iterate getting results for cache-counters
            foreach (var oid in BridgedCacheOids.GetCacheOidMappings().Values)
            {// Iterate for columns
                foreach (var bridgeCacheCollection in bridgeCacheCollections)
                {// Iterate for rows
                    var counterCollection = bridgeCacheCollection.Item3;
                    if (counterCollection.Counters.ContainsKey(oid))
                    {
                        var counterValue = counterCollection.Counters[oid];
                        bridgeCacheScalarObjects.Add((counterValue));
                    }
                }
            }

            return bridgeCacheScalarObjects;
        }
    }
}
