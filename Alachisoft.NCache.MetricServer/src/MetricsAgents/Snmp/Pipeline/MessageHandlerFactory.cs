using Lextm.SharpSnmpLib.Messaging;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// Picks the first mapping that takes a request.
    /// </summary>
    public sealed class MessageHandlerFactory
    {
        private readonly HandlerMapping[] _mappings;

        public MessageHandlerFactory(HandlerMapping[] mappings)
        {
            _mappings = mappings;
        }

        /// <summary>Null when no mapping takes the request.</summary>
        public IMessageHandler GetHandler(ISnmpMessage message)
        {
            foreach (HandlerMapping mapping in _mappings)
            {
                if (mapping.CanHandle(message))
                    return mapping.Handler;
            }
            return null;
        }
    }
}
