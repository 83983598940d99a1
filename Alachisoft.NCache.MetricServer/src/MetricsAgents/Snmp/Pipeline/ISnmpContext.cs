using System.Collections.Generic;
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// One request on its way through the agent, and the response built for it.
    /// </summary>
    public interface ISnmpContext
    {
        ISnmpMessage Request { get; }

        ISnmpMessage Response { get; }

        IPEndPoint Sender { get; }

        /// <summary>Name of the binding the request came in on; it picks the collection served.</summary>
        string InstanceId { get; }

        void GenerateResponse(ErrorCode error, int errorIndex, IList<Variable> variables);

        void SendResponse();
    }

    public sealed class SnmpContext : ISnmpContext
    {
        private readonly IListenerBinding _binding;

        public SnmpContext(ISnmpMessage request, IPEndPoint sender, string instanceId, IListenerBinding binding)
        {
            Request = request;
            Sender = sender;
            InstanceId = instanceId;
            _binding = binding;
        }

        public ISnmpMessage Request { get; }

        public ISnmpMessage Response { get; private set; }

        public IPEndPoint Sender { get; }

        public string InstanceId { get; }

        public void GenerateResponse(ErrorCode error, int errorIndex, IList<Variable> variables)
        {
            Response = ResponseMessage.For(Request, error, errorIndex, variables);
        }

        /// <summary>Sends nothing when no response was generated.</summary>
        public void SendResponse()
        {
            if (Response != null)
                _binding.SendResponse(Response, Sender);
        }
    }
}
