using System.Collections.Generic;
using Lextm.SharpSnmpLib;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// A set of scalar objects looked up by exact name, or by the next name in SNMP order.
    /// </summary>
    public abstract class TableObject
    {
        protected abstract IEnumerable<ScalarObject> Objects { get; }

        /// <summary>Null when no object has this name.</summary>
        protected ScalarObject MatchGet(ObjectIdentifier id)
        {
            foreach (ScalarObject scalar in Objects)
            {
                if (scalar.Id.Equals(id))
                    return scalar;
            }
            return null;
        }

        /// <summary>The object with the smallest name after id, or null past the last.</summary>
        protected ScalarObject MatchGetNext(ObjectIdentifier id)
        {
            ScalarObject next = null;
            foreach (ScalarObject scalar in Objects)
            {
                if (scalar.Id > id && (next == null || scalar.Id < next.Id))
                    next = scalar;
            }
            return next;
        }
    }
}
