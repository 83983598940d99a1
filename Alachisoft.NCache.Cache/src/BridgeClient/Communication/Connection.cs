/*
 * Keeps one TCP connection to a bridge node. Connect first drops any earlier connection, then
 * opens a new socket. Until Init starts the background reader, a single reply can be read in the
 * caller's thread. Once Init runs, the reader thread hands each frame to the command callback
 * until the stream ends or fails. It then closes the connection and reports, through the
 * server-lost callback, whether the loss was forced by a local Disconnect. Sends are serialized by
 * a lock.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alachisoft.NCache.BridgeClient.Commands;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NGroups.Blocks;

namespace Alachisoft.NCache.BridgeClient.Communication
{
    /// <summary>Called with each reply or event read off the connection.</summary>
    internal delegate void OnCommandRecieved(CommandResponse result);

    /// <summary>
    /// The broker's TCP connection to one bridge node, in the frames of the client protocol
    /// (<see cref="ResponseHelper"/>). Its status latch holds 1 while connecting, 2 connected,
    /// 4 disconnected and 8 once the broker gave up. After <see cref="Init"/> a thread reads the
    /// replies and hands them on; when the connection breaks, the broker hears of it through its
    /// server-lost callback.
    /// </summary>
    internal sealed class Connection
    {
        private readonly OnCommandRecieved _commandRecieved;
        private readonly OnServerLost _serverLost;
        private readonly ILogger _logger;
        private readonly object _sendMutex = new object();
        private Socket _socket;
        private Stream _stream;
        private TLSSocketIO _tls;
        private Thread _receiver;
        /// <summary>
        /// Volatile because the reader thread and the callers' threads read and write these flags.
        /// </summary>
        private volatile bool _connected;
        private volatile bool _forcedDisconnect;

        public Connection(OnCommandRecieved commandRecieved, OnServerLost serverLost, ILogger logger)
        {
            _commandRecieved = commandRecieved;
            _serverLost = serverLost;
            _logger = logger;
            // The latch starts at 4, which the class summary defines as disconnected.
            StatusLatch = new Latch(4);
        }

        public Latch StatusLatch { get; }

        public Socket ClientSocket
        {
            get { return _socket; }
        }

        public string IPAddress { get; private set; } = string.Empty;

        public bool IsConnected
        {
            get { return _connected; }
        }

        public bool Connect(IPAddress address, int port)
        {
            // Calling Disconnect here sets the forced flag and closes any earlier socket before
            // the new one opens.
            Disconnect();
            Socket socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                socket.Connect(address, port);
            }
            catch (SocketException)
            {
                // On failure the new socket is closed and false is returned; the earlier
                // connection is already gone at this point.
                socket.Close();
                return false;
            }
            _socket = socket;
            // With ownsSocket set to false, closing the stream leaves the socket open; Close shuts
            // the socket down itself.
            _stream = new NetworkStream(socket, false);
            // Cleared after the Disconnect call above, so a later break on this connection is
            // reported as unforced.
            _forcedDisconnect = false;
            _connected = true;
            IPAddress = address.ToString();
            return true;
        }

        /// <summary>Makes the connection a TLS one; the caller authenticates it before <see cref="Init"/>.</summary>
        public object SwitchToSecureStream()
        {
            _tls = new TLSSocketIO(_socket);
            return _tls;
        }

        /// <summary>Starts reading the replies and events of the bridge.</summary>
        public void Init()
        {
            // After a TLS switch, reads and writes go through the stream the TLS wrapper exposes
            // instead of the plain NetworkStream.
            if (_tls != null) _stream = _tls.SecureStream.InnerStream;
            _receiver = new Thread(Receive) { IsBackground = true, Name = "BridgeClient.Connection.Receive" };
            _receiver.Start();
        }

        public void SendCommand(byte[] command, bool checkConnected)
        {
            if (checkConnected && !_connected)
                throw new ConnectionException("No connection with the bridge.");
            try
            {
                // The lock keeps concurrent senders from interleaving the bytes of their frames.
                lock (_sendMutex)
                {
                    _stream.Write(command, 0, command.Length);
                    _stream.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is NullReferenceException)
            {
                throw new ConnectionException("Connection with the bridge [" + IPAddress + "] is lost.", e);
            }
        }

        /// <summary>Reads one reply in the caller's thread: the handshake's, before <see cref="Init"/>.</summary>
        public CommandResponse RecieveCommandResponse()
        {
            Common.Protobuf.Response response = ResponseHelper.ReadFrame<Common.Protobuf.Response>(_stream);
            // A null frame means the stream ended before a reply arrived.
            if (response == null)
                throw new ConnectionException("The bridge [" + IPAddress + "] closed the connection.");
            return new CommandResponse(response);
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    Common.Protobuf.Response response = ResponseHelper.ReadFrame<Common.Protobuf.Response>(_stream);
                    // A null frame marks the end of the stream and leaves the loop normally,
                    // without logging.
                    if (response == null) break;
                    _commandRecieved(new CommandResponse(response));
                }
            }
            catch (Exception e)
            {
                // Errors are logged only for unforced losses, so a deliberate Disconnect that
                // breaks the read is not logged.
                if (!_forcedDisconnect && _logger != null && _logger.IsErrorEnabled)
                    _logger.Error("Connection.Receive", e.Message);
            }

            // After a reconnect, Init has replaced _receiver, so the old connection's reader
            // thread returns here without closing the new socket or raising a loss event.
            if (Thread.CurrentThread != _receiver) return;
            bool forced = _forcedDisconnect;
            Close();
            _serverLost(forced);
        }

        public void Disconnect()
        {
            _forcedDisconnect = true;
            Close();
        }

        private void Close()
        {
            // The latch moves from connected (2) to disconnected (4) only if the connection was
            // connected, so repeated Close calls update it just once.
            if (_connected) StatusLatch.SetStatusBit(4, 2);
            _connected = false;
            Socket socket = _socket;
            if (socket == null) return;
            // Shutdown can throw on a socket that is already broken; the error is ignored so the
            // socket is still closed.
            try { socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            socket.Close();
        }

        public string GetLocalIp()
        {
            Socket socket = _socket;
            // Returns an empty string before any successful Connect.
            return socket == null ? string.Empty : ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
        }
    }
}
