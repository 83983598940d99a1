/*
 * Holds the counter store, membership provider and handler factory that all requests share, and
 * pairs them with one request's context in Create.
 */
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// Makes the application that serves one request from the counter store.
    /// </summary>
    public sealed class SnmpApplicationFactory
    {
        private readonly CounterStore _store;
        private readonly IMembershipProvider _membership;
        private readonly MessageHandlerFactory _handlers;

        public SnmpApplicationFactory(CounterStore store, IMembershipProvider membership, MessageHandlerFactory handlers)
        {
            _store = store;
            _membership = membership;
            _handlers = handlers;
        }

        public SnmpApplication Create(ISnmpContext context)
        {
            // A new application is built on every call, so each context belongs to a single
            // request while the shared parts pass on unchanged.
            return new SnmpApplication(context, _store, _membership, _handlers);
        }
    }
}
