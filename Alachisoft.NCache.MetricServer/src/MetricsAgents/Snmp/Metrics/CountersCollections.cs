using System.Collections.Generic;
using Alachisoft.NCache.Common.Snmp.Oids;
using Lextm.SharpSnmpLib;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics
{
    /// <summary>
    /// A row of the caches table. Its label columns take the labels of the first update.
    /// </summary>
    public class CacheCountersCollection : CounterCollectionBase
    {
        public CacheCountersCollection(int rowNumber)
        {
            _baseOid = CacheOids.Index;
            _counterToOidMapping = CacheOids.GetCacheOidMappings();
            PopulateCountersInitially(rowNumber);
        }

        protected override void PublishMetaInfo(List<string> counterParams)
        {
            MetaInfo.Publish(CacheOids.MetaInfo, counterParams, _counterToOidMapping, _counters);
        }
    }

    /// <summary>A row of the clients table.</summary>
    public class ClientCountersCollection : CounterCollectionBase
    {
        public ClientCountersCollection(int rowNumber)
        {
            _baseOid = ClientOids.Index;
            _counterToOidMapping = ClientOids.GetCacheOidMappings();
            PopulateCountersInitially(rowNumber);
        }

        protected override void PublishMetaInfo(List<string> counterParams)
        {
            MetaInfo.Publish(ClientOids.MetaInfo, counterParams, _counterToOidMapping, _counters);
        }
    }

    /// <summary>A row of the bridges table.</summary>
    public class BridgeCountersCollection : CounterCollectionBase
    {
        public BridgeCountersCollection(int rowNumber)
        {
            _baseOid = BridgeOids.Index;
            _counterToOidMapping = BridgeOids.GetCacheOidMappings();
            PopulateCountersInitially(rowNumber);
        }

        protected override void PublishMetaInfo(List<string> counterParams)
        {
            MetaInfo.Publish(BridgeOids.MetaInfo, counterParams, _counterToOidMapping, _counters);
        }
    }

    /// <summary>A row of the bridged caches table.</summary>
    public class BridgedCacheCountersCollection : CounterCollectionBase
    {
        public BridgedCacheCountersCollection(int rowNumber)
        {
            _baseOid = BridgedCacheOids.Index;
            _counterToOidMapping = BridgedCacheOids.GetCacheOidMappings();
            PopulateCountersInitially(rowNumber);
        }

        protected override void PublishMetaInfo(List<string> counterParams)
        {
            MetaInfo.Publish(BridgedCacheOids.MetaInfo, counterParams, _counterToOidMapping, _counters);
        }
    }

    internal static class MetaInfo
    {
        /// <summary>
        /// Writes the labels, in order, into the row's label columns as text; a missing label
        /// leaves its column as it was.
        /// </summary>
        internal static void Publish(string[] names, List<string> labels, IDictionary<string, string> oids, IDictionary<string, SnmpCounterObject> counters)
        {
            if (labels == null)
                return;
            for (int i = 0; i < names.Length && i < labels.Count; i++)
            {
                if (labels[i] != null && counters.TryGetValue(oids[names[i]], out SnmpCounterObject column))
                    column.Data = new OctetString(labels[i]);
            }
        }
    }
}
