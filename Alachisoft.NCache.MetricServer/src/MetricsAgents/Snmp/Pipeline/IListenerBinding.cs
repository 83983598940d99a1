/*
 * Contract for the endpoint an SNMP listener is bound to; it sends a response message to a
 * receiver either synchronously or as a task.
 */
using Lextm.SharpSnmpLib.Messaging;
using System.Net;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    public interface IListenerBinding
    {
        void SendResponse(ISnmpMessage response, EndPoint receiver);

        Task SendResponseAsync(ISnmpMessage response, EndPoint receiver);

        IPEndPoint Endpoint { get; }
    }
}
