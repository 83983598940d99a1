using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Metrics;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// Read handlers. Each answers from the collection stored under the name of the binding the
    /// request came in on. v1 reports a missing name as a noSuchName error on the whole request;
    /// v2c answers it in place with an exception value.
    /// </summary>
    public abstract class ReadMessageHandler : IMessageHandler
    {
        public void Handle(ISnmpContext context, CounterStore store)
        {
            ISnmpCollection collection = store.GetCombineCollection(context.InstanceId);
            ISnmpPdu pdu = context.Request.Pdu;
            var result = new List<Variable>();
            for (int i = 0; i < pdu.Variables.Count; i++)
            {
                Variable answer = Answer(collection, pdu.Variables[i].Id);
                if (answer == null)
                {
                    context.GenerateResponse(ErrorCode.NoSuchName, i + 1, pdu.Variables);
                    return;
                }
                result.Add(answer);
            }
            context.GenerateResponse(ErrorCode.NoError, 0, result);
        }

        /// <summary>The variable to answer with; null for a v1 noSuchName.</summary>
        protected abstract Variable Answer(ISnmpCollection collection, ObjectIdentifier id);
    }

    public sealed class GetV1MessageHandler : ReadMessageHandler
    {
        protected override Variable Answer(ISnmpCollection collection, ObjectIdentifier id)
        {
            return collection.GetObject(id)?.Variable;
        }
    }

    public sealed class GetMessageHandler : ReadMessageHandler
    {
        protected override Variable Answer(ISnmpCollection collection, ObjectIdentifier id)
        {
            return collection.GetObject(id)?.Variable ?? new Variable(id, new NoSuchObject());
        }
    }

    public sealed class GetNextV1MessageHandler : ReadMessageHandler
    {
        protected override Variable Answer(ISnmpCollection collection, ObjectIdentifier id)
        {
            return collection.GetNextObject(id)?.Variable;
        }
    }

    public sealed class GetNextMessageHandler : ReadMessageHandler
    {
        protected override Variable Answer(ISnmpCollection collection, ObjectIdentifier id)
        {
            return collection.GetNextObject(id)?.Variable ?? new Variable(id, new EndOfMibView());
        }
    }

    /// <summary>
    /// GETBULK: one next object for each of the first non-repeaters names, then up to
    /// max-repetitions next objects for each other name, row by row, stopping early once every
    /// name has reached the end of the view.
    /// </summary>
    public sealed class GetBulkMessageHandler : IMessageHandler
    {
        public void Handle(ISnmpContext context, CounterStore store)
        {
            ISnmpCollection collection = store.GetCombineCollection(context.InstanceId);
            ISnmpPdu pdu = context.Request.Pdu;
            int nonRepeaters = System.Math.Max(0, System.Math.Min(pdu.ErrorStatus, pdu.Variables.Count));
            var result = new List<Variable>();
            for (int i = 0; i < nonRepeaters; i++)
                result.Add(Next(collection, pdu.Variables[i].Id));

            List<ObjectIdentifier> cursors = pdu.Variables.Skip(nonRepeaters).Select(v => v.Id).ToList();
            for (int repetition = 0; repetition < pdu.ErrorIndex && cursors.Count > 0; repetition++)
            {
                bool anyLeft = false;
                for (int i = 0; i < cursors.Count; i++)
                {
                    Variable next = Next(collection, cursors[i]);
                    result.Add(next);
                    cursors[i] = next.Id;
                    anyLeft |= !(next.Data is EndOfMibView);
                }
                if (!anyLeft)
                    break;
            }
            context.GenerateResponse(ErrorCode.NoError, 0, result);
        }

        private static Variable Next(ISnmpCollection collection, ObjectIdentifier id)
        {
            return collection.GetNextObject(id)?.Variable ?? new Variable(id, new EndOfMibView());
        }
    }
}
