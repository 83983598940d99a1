/*
 * Serves counter values over SNMP, answering only GET, GETNEXT and GETBULK requests for versions
 * 1, 2 and 3. Initialize builds the engine and an empty CounterStore. Start runs the engine, binds
 * a listener on every local address and registers a combined collection over the store. Each
 * counter instance is placed in a per-publisher row collection keyed by the text before the first
 * colon of the instance name. Publishing updates that collection and disposing removes it, with
 * all store access in these calls serialized by _mutex.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.MetricServer.DataModel;
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics;
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Security;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp
{
    public class SnmpAgent:IMetricsAgent
    {
         private ILogger _logger;

        /// <summary>
        /// Both the listener binding and the combined collection are registered under this id,
        /// which ties the endpoint to that collection.
        /// </summary>
        private const string _snmpDefaultListenerInstanceId = "SnmpListenersInfo";
        SnmpEngine _snmpListeningEngine;

        private object _mutex = new object();

        CommonCollection _Collection;

        CounterStore _counterStore;

        #region [ IMetricsAgent Implementation ]

        public void Initialize(ILogger logger)
        {
            _logger = logger;
            InitializeSnmpListeningEngine();
        }
        void InitializeSnmpListeningEngine()
        {
            _counterStore = new CounterStore();

            // Registers "public" as a v3 user name with the library's default privacy pair.
            UserRegistry users = new UserRegistry();
            users.Add(new OctetString("public"), DefaultPrivacyProvider.DefaultPair);

            // Only read operations are mapped; the handler factory is given no mapping for SET.
            HandlerMapping getV1Mapping = new HandlerMapping("v1", "GET", new GetV1MessageHandler());
            HandlerMapping getMapping = new HandlerMapping("v2,v3", "GET", new GetMessageHandler());
            HandlerMapping getNextV1Mapping = new HandlerMapping("v1", "GETNEXT", new GetNextV1MessageHandler());
            HandlerMapping getNextMapping = new HandlerMapping("v2,v3", "GETNEXT", new GetNextMessageHandler());
            HandlerMapping getBulkMapping = new HandlerMapping("v2,v3", "GETBULK", new GetBulkMessageHandler());

            // Versions 1 and 2 accept the community "public", and a request is checked against all
            // three version providers.
            var v1Membership = new Version1MembershipProvider(new OctetString("public"), null);
            var v2Membership = new Version2MembershipProvider(new OctetString("public"), null);
            var v3Membership = new Version3MembershipProvider();
            var membership = new ComposedMembershipProvider(new IMembershipProvider[] { v1Membership, v2Membership, v3Membership });

            var factory = new MessageHandlerFactory(new[] { getV1Mapping, getMapping, getNextV1Mapping, getNextMapping, getBulkMapping });
            // The request pipeline is given _counterStore, the same store that the counter methods
            // below fill.
            var applicationFactory = new SnmpApplicationFactory(_counterStore, membership, factory);
            _snmpListeningEngine = new SnmpEngine(applicationFactory, new Listener { Users = users }, new EngineGroup());
        }
        public void Start()
        {
            // The engine starts before the binding is added; if binding fails, the error is logged
            // and the engine is not stopped.
            _snmpListeningEngine.Start();
           
            try
            {
                // IPAddress.Any listens on every local interface at the configured port.
                var endPointSnmpListenersInfo = new IPEndPoint(IPAddress.Any, ServiceConfiguration.SnmpListenersInfoPort);
                _Collection = new CommonCollection(_counterStore);
                _snmpListeningEngine.Listener.AddBinding(_snmpDefaultListenerInstanceId, endPointSnmpListenersInfo);

                // Because an exception skips this step, the collection is registered only if the
                // binding succeeded.
                _counterStore.AddToCombineCollection(_snmpDefaultListenerInstanceId, _Collection);


            }
            catch (Exception ex)
            {
                _logger.Error("Metric Server", "Unable to listen on SnmpListenersInfoPort: "+ ex.ToString());
            }
            _logger.Info("Metric Server", "Snmp listener is started at port: " + ServiceConfiguration.SnmpListenersInfoPort);
        }

        public void InitalizeCounterInstance(string instanceName, string counterName, CounterMetadata counterMetaData)
        {
            // For example, "cache1:requests" gives the id "cache1". A null name makes Split throw,
            // which is caught and yields an empty id.
            string instanceId = ExtractInstanceId(instanceName);

            lock (_mutex)
            {
                // Counters are grouped by id: a further counter for a known id is added to the
                // existing collection instead of creating a new row.
                if(_counterStore.ContainsInstance(instanceId))
                {
                    _counterStore.GetSnmpCollectionInstance(instanceId).InitializeCounterValue(counterName, counterMetaData);
                }
                else
                {
                    Publisher publisher = counterMetaData.Category;
                    // Bridge source and destination counters are filed under Cache, so they take
                    // row numbers from, and share, the cache collections.
                    if (publisher == Publisher.BridgeSource || publisher == Publisher.BridgeDestination)
                    {
                        publisher = Publisher.Cache;
                    }
                    // The new row index is the smallest row number the publisher does not use, so
                    // rows freed by removals are reused.
                    int rowIndex = _counterStore.GetCount(publisher);
                    // Node and other publishers get a null collection and are not added.
                    ICounterCollection collection = GetCounterCollection(publisher, rowIndex);
                    if (collection == null)
                        return;
                    // The collection is registered before InitializeCounterValue runs, so the row
                    // stays in the store even if that first initialization throws.
                    _counterStore.AddSnmpCollectionInstance(instanceId, rowIndex, publisher, collection);
                    collection.InitializeCounterValue(counterName, counterMetaData);
                }
            }
        }
        public void PublishCounterData(string instanceName, CounterData counterData, List<string> counterParams)
        {
            string instanceId = ExtractInstanceId(instanceName);

            lock (_mutex)
            {
                // Data for an id that was never initialized, or was already removed, is dropped
                // without an error.
                if (_counterStore.ContainsInstance(instanceId))
                {
                    // The counter name is the text between the first and second colon;
                    // "cache1:requests" gives "requests". Without a colon, index 1 is out of
                    // range, the exception is caught and the name is empty.
                    string counterName = ExtractCounterName(instanceName);

                    _counterStore.GetSnmpCollectionInstance(instanceId).UpdateCounterData(counterName, counterData.Data, counterParams);
                }
            }
        }

        public void DiposeCounterInstance(string instanceName, List<string> counterParams = null)
        {
            string instanceId = ExtractInstanceId(instanceName);

            lock (_mutex)
            {
                // Removes the id's whole collection, every counter in it, whatever label values
                // are passed.
                if (_counterStore.ContainsInstance(instanceId))
                {
                    _counterStore.RemoveSnmpCollectionInstance(instanceId);
                }
            }


        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            _snmpListeningEngine.Stop();
            _logger.Info("Metric Server", "Snmp has stopped monitoring.");
            _snmpListeningEngine = null;
            _counterStore = null;
            
        }
        #endregion

        #region [ Utility Functions ]
        private string ExtractInstanceId(string instanceName)
        {
            string instanceId = string.Empty;
            try
            {  
                // A name without a colon splits into one element, so "cache1" gives "cache1".
                instanceId = instanceName.Split(':')[0];
            }
            catch (Exception) { }
            return instanceId;
        }
        private string ExtractCounterName(string instanceName)
        {
            string counterName = string.Empty;
            try
            {
                counterName = instanceName.Split(':')[1];
            }
            catch (Exception) { }
            return counterName;
        }
        /// <summary>
        /// countRows is passed to the new collection as its row index. Only cache, bridge source
        /// and destination, client, bridge and bridged-cache publishers get a collection; any other
        /// publisher gets null.
        /// </summary>
        private ICounterCollection GetCounterCollection(Publisher publisher, int countRows)
        {
            ICounterCollection collection = null;
            switch (publisher)
            {
                case Publisher.Cache:
                case Publisher.BridgeSource:
                case Publisher.BridgeDestination:
                    collection = new CacheCountersCollection(countRows);
                    break;

                case Publisher.Client:
                    collection = new ClientCountersCollection(countRows);
                    break;

                case Publisher.Bridge:
                    collection = new BridgeCountersCollection(countRows);
                    break;

                case Publisher.BridgedCache:
                    collection = new BridgedCacheCountersCollection(countRows);
                    break;
            }
            return collection;
        }

        

        #endregion
    }
}
