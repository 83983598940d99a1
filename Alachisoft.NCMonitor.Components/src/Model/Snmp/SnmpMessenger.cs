using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace Alachisoft.NCMonitor.Components.Model.Snmp
{
    /// <summary>
    /// Reads counters from a cache server's SNMP agent: one v2c GET per read, answered within the
    /// timeout. The value comes back as text, the way the collectors parse it.
    /// </summary>
    public class SnmpMessenger : IDisposable
    {
        private readonly UdpClient _client = new UdpClient();
        private int _requestId;

        public SnmpMessenger(string host, int port, int timeoutMilliseconds)
        {
            _client.Client.ReceiveTimeout = timeoutMilliseconds;
            _client.Connect(host, port);
        }

        public object GetValuesAgainstOids(string oid)
        {
            lock (this)
            {
                var variables = new List<Variable> { new Variable(new ObjectIdentifier(oid)) };
                byte[] request = new SnmpMessage(VersionCode.V2, new OctetString("public"), new SnmpPdu(SnmpType.GetRequestPdu, ++_requestId, 0, 0, variables)).ToBytes();
                _client.Send(request, request.Length);
                IPEndPoint from = null;
                byte[] reply = _client.Receive(ref from);
                ISnmpData data = MessageFactory.ParseMessage(reply, reply.Length).Pdu.Variables[0].Data;
                switch (data)
                {
                    case Integer32 number: return number.ToInt32.ToString();
                    case Counter64 counter: return counter.ToUInt64.ToString();
                    default: return data.ToString();
                }
            }
        }

        public void Dispose()
        {
            _client.Close();
        }
    }

    /// <summary>A counter as the SNMP views list it: its name and its last value.</summary>
    public class CountersViewModel
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
