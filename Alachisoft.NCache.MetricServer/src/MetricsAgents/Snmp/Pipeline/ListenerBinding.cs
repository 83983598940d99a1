/*
 * Owns one UDP socket and a background thread that reads datagrams from it, parses each as SNMP
 * and passes it to the listener, whose handling can reply through SendResponse. Start binds and
 * starts the thread; Stop clears and disposes the socket, so the blocked read throws and the
 * thread ends. Replies go through whatever socket is current.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// One UDP endpoint of the listener. Requests are read and answered one at a time; datagrams
    /// that are not v1 or v2c SNMP are dropped.
    /// </summary>
    internal sealed class ListenerBinding : IListenerBinding
    {
        private readonly Listener _listener;
        private Socket _socket;
        private Thread _receiver;

        public ListenerBinding(string instanceId, IPEndPoint endpoint, Listener listener)
        {
            InstanceId = instanceId;
            Endpoint = endpoint;
            _listener = listener;
        }

        public string InstanceId { get; }

        public IPEndPoint Endpoint { get; }

        public void Start()
        {
            // A running binding ignores a second Start; after Stop the field is null again, so
            // Start binds a fresh socket and thread.
            if (_socket != null)
                return;
            var socket = new Socket(Endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(Endpoint);
            // Stored only after Bind succeeds, so a failed bind leaves the binding stopped and
            // Start can be tried again.
            _socket = socket;
            // The thread gets the local socket, not the field, so it keeps to the socket it was
            // started for even after Stop or a restart replaces the field.
            _receiver = new Thread(() => Receive(socket)) { IsBackground = true, Name = "SnmpListener " + InstanceId };
            _receiver.Start();
        }

        public void Stop()
        {
            // Clearing the field before disposing lets the receive loop's socket check see the
            // binding as stopped.
            Socket socket = _socket;
            _socket = null;
            socket?.Dispose();
        }

        public void SendResponse(ISnmpMessage response, EndPoint receiver)
        {
            // Null after Stop, so a late reply is silently not sent.
            _socket?.SendTo(response.ToBytes(), receiver);
        }

        public Task SendResponseAsync(ISnmpMessage response, EndPoint receiver)
        {
            Socket socket = _socket;
            if (socket == null)
                return Task.CompletedTask;
            return socket.SendToAsync(new ArraySegment<byte>(response.ToBytes()), SocketFlags.None, receiver);
        }

        private void Receive(Socket socket)
        {
            // At 65535 bytes the buffer is at least as large as any UDP datagram, so no read is
            // cut short.
            byte[] buffer = new byte[65535];
            while (true)
            {
                // A fresh wildcard endpoint of the socket's family for each read; ReceiveFrom
                // replaces it with the sender's address.
                EndPoint sender = new IPEndPoint(Endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int count;
                try
                {
                    count = socket.ReceiveFrom(buffer, ref sender);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // A socket error on the still-current socket is skipped and reading goes on;
                    // once Stop or a restart has swapped the field, the thread ends.
                    if (_socket != socket)
                        return;
                    continue;
                }

                ISnmpMessage message;
                try
                {
                    // Only the bytes received this time are parsed; the rest of the buffer still
                    // holds older datagrams.
                    message = MessageFactory.ParseMessage(buffer, count);
                }
                catch (SnmpException)
                {
                    continue;
                }
                try
                {
                    _listener.OnMessage(message, (IPEndPoint)sender, this);
                }
                catch (Exception)
                {
                    // A request whose answer cannot be sent is dropped; the listener goes on.
                }
            }
        }
    }
}
