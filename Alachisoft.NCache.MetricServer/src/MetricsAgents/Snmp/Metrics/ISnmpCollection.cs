/*
 * Lookup contract that returns a scalar object for a given OID, either by exact match or as the
 * next object.
 */
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline;
using Lextm.SharpSnmpLib;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics
{
    public interface ISnmpCollection
    {
        ScalarObject GetObject(ObjectIdentifier id);

        ScalarObject GetNextObject(ObjectIdentifier id);
    }
}
