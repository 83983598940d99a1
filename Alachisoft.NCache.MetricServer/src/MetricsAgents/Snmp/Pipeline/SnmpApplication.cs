using System;
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics;
using Lextm.SharpSnmpLib;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// Serves one request: drops it when its community or user is not accepted, answers it with
    /// the handler mapped to its version and command, and with a general error when none is.
    /// </summary>
    public sealed class SnmpApplication
    {
        private readonly ISnmpContext _context;
        private readonly CounterStore _store;
        private readonly IMembershipProvider _membership;
        private readonly MessageHandlerFactory _handlers;

        public SnmpApplication(ISnmpContext context, CounterStore store, IMembershipProvider membership, MessageHandlerFactory handlers)
        {
            _context = context;
            _store = store;
            _membership = membership;
            _handlers = handlers;
        }

        public void Process()
        {
            if (!_membership.AuthenticateRequest(_context))
                return;

            IMessageHandler handler = _handlers.GetHandler(_context.Request);
            try
            {
                if (handler == null)
                    throw new NotSupportedException("no handler for " + _context.Request.Pdu.TypeCode);
                handler.Handle(_context, _store);
            }
            catch (Exception)
            {
                _context.GenerateResponse(ErrorCode.GenError, 0, _context.Request.Pdu.Variables);
            }
            _context.SendResponse();
        }
    }
}
