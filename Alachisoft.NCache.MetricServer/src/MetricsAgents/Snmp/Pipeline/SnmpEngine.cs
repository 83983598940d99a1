/*
 * Connects the SNMP listener to the request pipeline: the constructor sets the listener's
 * received-message callback, and each message then gets its own context and application from the
 * factory. Start and Stop only forward to the listener.
 */
using System.Net;
using Lextm.SharpSnmpLib.Messaging;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// Runs the listener and hands every request it receives to an application of the factory.
    /// </summary>
    public sealed class SnmpEngine
    {
        private readonly SnmpApplicationFactory _factory;

        public SnmpEngine(SnmpApplicationFactory factory, Listener listener, EngineGroup group)
        {
            _factory = factory;
            Listener = listener;
            Listener.MessageReceived = OnMessageReceived;
        }

        public Listener Listener { get; }

        public void Start()
        {
            Listener.Start();
        }

        public void Stop()
        {
            Listener.Stop();
        }

        private void OnMessageReceived(ISnmpMessage request, IPEndPoint sender, string instanceId, IListenerBinding binding)
        {
            // Processing runs inside the listener's callback, and only the parts held by the
            // factory outlive the request.
            _factory.Create(new SnmpContext(request, sender, instanceId, binding)).Process();
        }
    }
}
