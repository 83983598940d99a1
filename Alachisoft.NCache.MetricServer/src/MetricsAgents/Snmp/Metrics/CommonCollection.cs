/*
 * Exposes the store's combined scalar objects as one SNMP table: the Objects getter asks the store
 * anew each time it is read, and single and next lookups go straight to the base class's matching
 * methods, so this class keeps no rows of its own.
 */
using System.Collections.Generic;
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline;
using Lextm.SharpSnmpLib;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics
{
    /// <summary>
    /// Serves every table of the store (caches, clients, bridges, bridged caches) as one view.
    /// </summary>
    public class CommonCollection : TableObject, ISnmpCollection
    {
        private readonly CounterStore _store;

        public CommonCollection(CounterStore store)
        {
            _store = store;
        }

        protected override IEnumerable<ScalarObject> Objects
        {
            get { return _store.GetCombinedScalarObjects(); }
        }

        public ScalarObject GetObject(ObjectIdentifier id)
        {
            return MatchGet(id);
        }

        public ScalarObject GetNextObject(ObjectIdentifier id)
        {
            return MatchGetNext(id);
        }
    }
}
