/*
 * Contract for handling one SNMP request context, given the CounterStore that holds the counter
 * values.
 */
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics;
using Lextm.SharpSnmpLib.Messaging;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    public interface IMessageHandler
    {
        void Handle(ISnmpContext context, CounterStore store);
    }
}
