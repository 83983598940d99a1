/*
 * Contract that decides whether an incoming SNMP request context is authenticated.
 */
using Lextm.SharpSnmpLib.Messaging;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    public interface IMembershipProvider
    {
        bool AuthenticateRequest(ISnmpContext context);
    }
}
