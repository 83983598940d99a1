/*
 * Accepts TCP clients on one listener per instance and keeps the ClientManager of each live
 * connection. Start binds the listener, using loopback when no address is given, and starts a
 * background accept thread. It also registers the instance in a process-wide list, which
 * ConnectedClients reads across all instances. Each accepted socket gets a ClientManager that is
 * listed before it starts and is unlisted through OnClientGone. Stop unregisters the instance,
 * stops the listener so the accept loop ends, and disposes the clients it still held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// Listens for the clients of the client API on the service's client port and gives each
    /// connection its <see cref="ClientManager"/>.
    /// </summary>
    public partial class ConnectionManager
    {
        private static readonly List<ConnectionManager> s_listening = new List<ConnectionManager>();
        private readonly List<ClientManager> _clients = new List<ClientManager>();
        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _stopped;

        public int Port
        {
            // Only valid after Start has created the listener. When port 0 was asked for, this
            // reports the port the system actually chose.
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>Starts listening on the address and port (0: any free port).</summary>
        public void Start(IPAddress bindIP, int port)
        {
            _listener = new TcpListener(bindIP ?? IPAddress.Loopback, port);
            _listener.Start();
            _acceptThread = new Thread(AcceptClients) { IsBackground = true, Name = "ConnectionManager.Accept" };
            _acceptThread.Start();
            lock (s_listening) s_listening.Add(this);
        }

        /// <summary>The clients connected to every listener of this process.</summary>
        public static ClientManager[] ConnectedClients
        {
            // Each listener's list is copied under its own lock while the global lock is held,
            // giving one snapshot across every listener.
            get { lock (s_listening) return s_listening.SelectMany(m => { lock (m._clients) return m._clients.ToArray(); }).ToArray(); }
        }

        public void Stop()
        {
            // The flag is set before the listener stops, so the SocketException that stopping
            // causes in AcceptSocket makes the loop return instead of retrying.
            _stopped = true;
            lock (s_listening) s_listening.Remove(this);
            _listener?.Stop();
            ClientManager[] clients;
            // The list is copied and cleared under the lock, but the clients are disposed after it
            // is released, so Dispose runs without holding _clients.
            lock (_clients)
            {
                clients = _clients.ToArray();
                _clients.Clear();
            }
            foreach (ClientManager client in clients)
                client.Dispose();
        }

        private void AcceptClients()
        {
            while (!_stopped)
            {
                Socket socket;
                try
                {
                    socket = _listener.AcceptSocket();
                }
                catch (SocketException)
                {
                    if (_stopped) return;
                    // Any other socket failure while the listener still runs only skips that
                    // accept and waits for the next client.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                socket.NoDelay = true;
                ClientManager client = new ClientManager(socket, OnClientGone);
                // The client is listed before Start, so it is already present if it goes away at
                // once and OnClientGone removes it.
                lock (_clients) _clients.Add(client);
                client.Start();
            }
        }

        private void OnClientGone(ClientManager client)
        {
            lock (_clients) _clients.Remove(client);
        }
    }
}
