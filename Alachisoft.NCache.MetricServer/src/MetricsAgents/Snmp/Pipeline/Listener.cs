using System;
using System.Collections.Generic;
using System.Net;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// The agent's UDP endpoints, each under a name. Bindings added while the listener runs start
    /// at once; the others start with it.
    /// </summary>
    public sealed class Listener
    {
        private readonly Dictionary<string, ListenerBinding> _bindings = new Dictionary<string, ListenerBinding>();
        private bool _active;

        /// <summary>Users for v3 requests.</summary>
        public UserRegistry Users { get; set; }

        /// <summary>Called for each request that parses, with the binding's name.</summary>
        internal Action<ISnmpMessage, IPEndPoint, string, IListenerBinding> MessageReceived { get; set; }

        /// <summary>Throws when the name is taken or the endpoint cannot be bound.</summary>
        public void AddBinding(string instanceId, IPEndPoint endpoint)
        {
            lock (_bindings)
            {
                if (_bindings.ContainsKey(instanceId))
                    throw new ArgumentException("A binding named " + instanceId + " exists already.");
                var binding = new ListenerBinding(instanceId, endpoint, this);
                if (_active)
                    binding.Start();
                _bindings.Add(instanceId, binding);
            }
        }

        internal void Start()
        {
            lock (_bindings)
            {
                _active = true;
                foreach (ListenerBinding binding in _bindings.Values)
                    binding.Start();
            }
        }

        internal void Stop()
        {
            lock (_bindings)
            {
                _active = false;
                foreach (ListenerBinding binding in _bindings.Values)
                    binding.Stop();
            }
        }

        internal void OnMessage(ISnmpMessage message, IPEndPoint sender, ListenerBinding binding)
        {
            MessageReceived?.Invoke(message, sender, binding.InstanceId, binding);
        }
    }
}
