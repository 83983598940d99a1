/*
 * Serves one client socket. The constructor captures the socket and wraps it in a counting stream,
 * and Start then launches a background thread that reads framed commands until the stream ends or
 * fails. Each command is handed to the handler from the command manager, and the packets that
 * handler leaves are sent back in order. SendResponses is shared by the receive thread and any
 * other sender, so writes go through one lock. Dispose runs its cleanup once, however many threads
 * call it. It closes the socket, disposes the executer and then calls the onGone callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.SocketServer.Command;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// One client connection: reads its commands in order, runs each through the command
    /// manager and sends the replies; events for the client go out on the same connection.
    /// </summary>
    public sealed partial class ClientManager : IDisposable
    {
        private readonly Socket _socket;
        private readonly CountingStream _stream;
        private readonly object _sendMutex = new object();
        private readonly Action<ClientManager> _onGone;
        private Thread _receiveThread;
        /// <summary>
        /// Holds 0 until Dispose first runs and 1 afterwards. The swap in Dispose lets only the
        /// first caller do the cleanup.
        /// </summary>
        private int _disposed;
        private long _bytesSent;

        internal ClientManager(Socket socket, Action<ClientManager> onGone)
        {
            _socket = socket;
            // The stream does not own the socket, so Dispose closes the socket itself after
            // disposing the stream.
            _stream = new CountingStream(socket);
            _onGone = onGone;
            ClientSocketId = (IPEndPoint)socket.RemoteEndPoint;
            ClientIP = ClientSocketId.Address.ToString();
        }

        /// <summary>The address and port the client connects from.</summary>
        public IPEndPoint ClientSocketId { get; }

        public string ClientID { get; internal set; }

        public string ClientIP { get; }

        public bool IsDotNetClient { get; internal set; }

        /// <summary>The cache (or bridge) this client's commands run on; null until it has initialized.</summary>
        public ICommandExecuter CmdExecuter { get; internal set; }

        public ResponseBuilder ResponseBuilder { get; } = new ResponseBuilder();

        /// <summary>What the service sees of this client: the commands it sends and the responses it is sent, per second.</summary>
        public RateOfCounter RequestsPerSec { get; } = new RateOfCounter("Client Requests/sec", null);

        public RateOfCounter ResponsesPerSec { get; } = new RateOfCounter("Client Responses/sec", null);

        /// <summary>The bytes sent to the client and received from it on this connection.</summary>
        public long BytesSent { get { return Interlocked.Read(ref _bytesSent); } }

        public long BytesReceived { get { return Interlocked.Read(ref _stream.BytesRead); } }

        /// <summary>The object pool of the client's cache; null until it has initialized.</summary>
        public Common.Pooling.PoolManager CacheFakePool
        {
            get { NCache nCache = CmdExecuter as NCache; return nCache == null ? null : nCache.Cache.Context.FakeObjectPool; }
        }

        internal void Start()
        {
            // A background thread does not keep the process alive. There is one receive thread per
            // connection.
            _receiveThread = new Thread(Receive) { IsBackground = true, Name = "ClientManager.Receive " + ClientIP };
            _receiveThread.Start();
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    // This is a snapshot for this command's byte count. For example, if 1000 bytes
                    // had been read before and 1240 are read after the command, 240 is added to
                    // the cache's received-bytes counter.
                    long readBefore = BytesReceived;
                    Common.Protobuf.Command command = ResponseHelper.ReadFrame<Common.Protobuf.Command>(_stream);
                    // A null frame ends the loop, and the finally block then disposes the
                    // connection.
                    if (command == null) break;
                    RequestsPerSec.Increment();
                    CommandBase handler = CommandManager.GetCommand(command);
                    handler.ExecuteCommand(this, command);
                    // The statistics are looked up after the command has run, so an executer that
                    // this command just set is already seen. For a non-NCache executer they are
                    // null and the counters are skipped.
                    Statistics.StatisticsCounter stats = Statistics.SocketServerRenderer.StatsOf((CmdExecuter as NCache)?.Cache);
                    stats?.IncrementRequestsPerSecStats(1);
                    stats?.IncrementBytesReceivedPerSecStats(BytesReceived - readBefore);
                    SendResponses(handler.SerializedResponsePackets);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
            catch (Exception e)
            {
                // Errors other than the connection closing are logged with the client's address.
                // Every exit from the loop ends in Dispose.
                SocketServer.Logger?.NCacheLog?.Error("ClientManager.Receive", ClientIP + ": " + e);
            }
            finally
            {
                Dispose();
            }
        }

        public void SendResponses(IList<byte[]> packets)
        {
            Statistics.StatisticsCounter stats = Statistics.SocketServerRenderer.StatsOf((CmdExecuter as NCache)?.Cache);
            // Holding the lock keeps the packets of one reply together when events and replies are
            // written from different threads.
            lock (_sendMutex)
            {
                foreach (byte[] packet in packets)
                {
                    _stream.Write(packet, 0, packet.Length);
                    stats?.IncrementResponsesPerSecStats(1);
                    stats?.IncrementBytesSentPerSecStats(packet.Length);
                    // BytesSent can be read from other threads, so the total is updated
                    // atomically.
                    Interlocked.Add(ref _bytesSent, packet.Length);
                    ResponsesPerSec.Increment();
                }
            }
        }

        public void SendResponse(byte[] packet)
        {
            SendResponses(new[] { packet });
        }

        public void Dispose()
        {
            // Later calls, including the one from the receive thread's finally block, return here
            // without doing anything.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            // If the socket is already disconnected, Shutdown can throw. That is ignored so that
            // the rest of the cleanup still runs.
            try { _socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
            _stream.Dispose();
            _socket.Close();
            (CmdExecuter as BridgeWrapper)?.OnClientDisconnected(ClientID, UniqueCacheID, 0);
            CmdExecuter?.Dispose();
            // This runs last, after the executer is disposed, so the owner is only told once the
            // connection is fully closed.
            _onGone?.Invoke(this);
        }

        /// <summary>The connection's stream; counts the bytes read from the client.</summary>
        private sealed class CountingStream : NetworkStream
        {
            /// <summary>
            /// This is a public field so that Interlocked can update it by reference. BytesReceived
            /// reads it atomically.
            /// </summary>
            public long BytesRead;

            public CountingStream(Socket socket) : base(socket, false) { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // At the end of the stream the read returns 0, which adds nothing.
                int read = base.Read(buffer, offset, count);
                Interlocked.Add(ref BytesRead, read);
                return read;
            }
        }
    }
}
