/*
 * Serves one client socket speaking RESP. It reads bytes either through a SocketAsyncEventArgs
 * receive loop or, when TLS is on, through a blocking SslStream read loop on a thread-pool thread.
 * Each chunk it receives goes to HandleBytes, which feeds the reader and dispatches every complete
 * request into one shared writer. HandleBytes applies reply suppression and notifies the listener,
 * then flushes the batched replies in one send. Pub/Sub frames can arrive from other threads
 * through Push, which shares the _sendSync lock with Flush so whole frames never interleave.
 * Dispose runs its cleanup once, closes the socket and TLS stream, and reports the closure to the
 * owning listener.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp
{
    internal sealed class RespConnection : IDisposable, IRespPushTarget
    {
        private const string Module = "RespConnection";

        /// <summary>
        /// May be null; every use below is null-checked.
        /// </summary>
        private readonly RespListener _owner;
        private readonly Socket _socket;
        private readonly IRespCommandDispatcher _dispatcher;
        /// <summary>
        /// The same buffer serves every read. The next receive starts only after HandleBytes has
        /// returned for the previous chunk.
        /// </summary>
        private readonly byte[] _receiveBuffer;
        private readonly string _remote;
        private readonly RespConnectionState _state;
        private readonly RespReader _reader = new RespReader();
        /// <summary>
        /// Collects the replies for all requests found in one received chunk, so a pipelined batch
        /// goes out in a single send.
        /// </summary>
        private readonly RespWriter _writer = new RespWriter();
        private readonly object _sendSync = new object();

        private SocketAsyncEventArgs _receiveArgs;
        /// <summary>
        /// 0 while open and 1 once Dispose has begun. It is written only through
        /// Interlocked.Exchange and read with Volatile from any thread.
        /// </summary>
        private int _disposed;
        /// <summary>
        /// UTC ticks of the last receive or send. The idle checks read it from other threads.
        /// </summary>
        private long _lastActivityTicks;

        /// <summary>
        /// Set only on the TLS path after authentication succeeds. When it is non-null, SendAll
        /// writes through the stream instead of the raw socket.
        /// </summary>
        private SslStream _tls;

        internal RespConnection(RespListener owner, Socket socket, IRespCommandDispatcher dispatcher, int receiveBufferSize)
        {
            this._owner = owner;
            this._socket = socket;
            this._dispatcher = dispatcher;
            this._receiveBuffer = new byte[receiveBufferSize];
            string remote;
            try
            {
                // Reading RemoteEndPoint can throw on a socket that is already closed, so any
                // failure falls back to "?".
                remote = socket.RemoteEndPoint != null ? socket.RemoteEndPoint.ToString() : "?";
            }
            catch
            {
                remote = "?";
            }
            _remote = remote;
            _state = new RespConnectionState(remote);
            // Marks the connection active at creation so it does not look idle before its first
            // read.
            MarkActive();
            // Routes pushes aimed at the connection state back to this connection's Push.
            _state.PushTarget = this;
        }

        internal RespConnectionState ConnectionState { get { return _state; } }

        public string RemoteEndPoint { get { return _remote; } }

        internal string Describe()
        {
            try
            {
                // Returns null if describing the client throws, so a caller listing clients is not
                // broken by one bad connection.
                return RespHandshakeCommands.DescribeClient(_state);
            }
            catch
            {
                return null;
            }
        }

        internal void Start()
        {
            try
            {
                // The TLS handshake and the reads that follow block, so they run on a pool thread
                // rather than the caller's. Returning here leaves _receiveArgs null, and Dispose
                // relies on that check.
                if (RespTls.Enabled)
                {
                    ThreadPool.QueueUserWorkItem(delegate { StartSecure(); });
                    return;
                }

                _receiveArgs = new SocketAsyncEventArgs();
                _receiveArgs.SetBuffer(_receiveBuffer, 0, _receiveBuffer.Length);
                _receiveArgs.Completed += OnReceiveCompleted;

                ReceiveLoop();
            }
            catch (Exception ex)
            {
                RespLog.Error("RespConnection.Start", "could not start receiving from " + _remote + ". " + ex);
                Dispose();
            }
        }

        private void ReceiveLoop()
        {
            try
            {
                // Handles receives that complete synchronously inline. When ReceiveAsync returns
                // true, the operation is pending and OnReceiveCompleted resumes the loop later, so
                // this call returns.
                while (Volatile.Read(ref _disposed) == 0)
                {
                    if (_socket.ReceiveAsync(_receiveArgs))
                    {
                        return;
                    }

                    if (!ProcessReceive(_receiveArgs))
                    {
                        return;
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                Dispose();
            }
            catch (SocketException)
            {
                Dispose();
            }
            catch (Exception ex)
            {
                RespLog.Error("RespConnection.ReceiveLoop", _remote + ": " + ex);
                Dispose();
            }
        }

        private void OnReceiveCompleted(object sender, SocketAsyncEventArgs args)
        {
            // Runs on the I/O completion thread once a pending receive finishes, then re-enters
            // ReceiveLoop to start the next read.
            if (ProcessReceive(args))
            {
                ReceiveLoop();
            }
        }

        /// <summary>
        /// Returns true only when the connection should keep reading. Every false path has already
        /// disposed the connection or found it disposed.
        /// </summary>
        private bool ProcessReceive(SocketAsyncEventArgs args)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return false;
            }

            if (args.SocketError != SocketError.Success)
            {
                RespLog.Detail("RespConnection.ProcessReceive", _remote + " socket error " + args.SocketError);
                Dispose();
                return false;
            }

            int count = args.BytesTransferred;
            // A successful receive of zero bytes means the peer shut down its side.
            if (count <= 0)
            {
                RespLog.Detail("RespConnection.ProcessReceive", _remote + " closed the connection");
                Dispose();
                return false;
            }

            bool keepConnection;
            try
            {
                keepConnection = HandleBytes(count);
            }
            catch (Exception ex)
            {
                RespLog.Error("RespConnection.ProcessReceive", _remote + ": " + ex);
                Dispose();
                return false;
            }

            if (!keepConnection)
            {
                Dispose();
                return false;
            }

            // Restores the full buffer window for the next ReceiveAsync.
            args.SetBuffer(0, _receiveBuffer.Length);
            return true;
        }

        /// <summary>
        /// Returns false when the connection must close, either because a command asked for it, a
        /// protocol error occurred or the send failed. Replies already produced for this chunk are
        /// still sent before the close.
        /// </summary>
        private bool HandleBytes(int count)
        {
            MarkActive();
            _state.AddReceived(count);
            // Stats may be absent, hence the null-conditional calls.
            _owner?.Stats?.IncrementBytesReceivedPerSecStats(count);

            _reader.Feed(_receiveBuffer, 0, count);
            // Starts this chunk's batch with an empty writer.
            _writer.Reset();

            bool close = false;
            try
            {
                RespRequest request;
                while (_reader.TryReadRequest(out request))
                {
                    if (RespLog.IsDetailedEnabled)
                    {
                        RespLog.Detail("RespConnection.Command", _remote + " -> " + request.Name);
                    }

                    bool wasSubscriber = _state.InSubscriberMode;
                    bool wasPeer = _state.IsPeerConnection;

                    // Replies disabled (CLIENT REPLY OFF/SKIP): discard the reply frame(s). A command that asked to be
                    // answered sets ForceReplyThisCommand and its reply is delivered.
                    int replyMark = _writer.Length;
                    bool suppress = !_state.RepliesEnabled || _state.SkipNextReply;
                    // SkipNextReply is cleared before dispatch, so a CLIENT REPLY SKIP issued by
                    // this command stays set and applies to the next command.
                    _state.SkipNextReply = false;
                    // Cleared so that only a force-reply request made during this dispatch counts.
                    _state.ForceReplyThisCommand = false;

                    RespCommandOutcome outcome = _dispatcher.Dispatch(request, _writer, _state);

                    if (suppress && !_state.ForceReplyThisCommand)
                    {
                        _writer.TruncateTo(replyMark);
                    }

                    // Entering or leaving subscriber mode, or becoming a peer connection, changes how this client is
                    // presented; refresh CLIENT LIST.
                    if (wasSubscriber != _state.InSubscriberMode || wasPeer != _state.IsPeerConnection)
                    {
                        if (_owner != null)
                        {
                            _owner.PublishConnectedClients();
                        }
                    }

                    // Keep the cache's connected-clients view in step; the sync is queued so it runs off this
                    // socket's receive thread.
                    if (_owner != null && RespListener.NeedsClientSync(_state))
                    {
                        _owner.QueueClientSync(_state);
                    }

                    // Stops at the closing command. Any later pipelined requests in the same chunk
                    // are not dispatched, but earlier replies are still flushed.
                    if (outcome == RespCommandOutcome.CloseConnection)
                    {
                        close = true;
                        break;
                    }
                }
            }
            catch (RespProtocolException ex)
            {
                RespLog.Detail("RespConnection.Protocol", _remote + " protocol error: " + ex.Message);
                _writer.WriteError("ERR Protocol error: " + ex.Message);
                close = true;
            }

            // A failed send returns false without reaching the close check, and the caller then
            // disposes the connection.
            if (!_writer.IsEmpty && !Flush())
            {
                return false;
            }

            // Closing is reported only after the flush, so the reply of a closing command such as
            // QUIT reaches the client first.
            return !close;
        }

        /// <summary>
        /// Sends the writer's contents and returns false on any send failure. The finally block
        /// empties the writer whether or not the send worked.
        /// </summary>
        private bool Flush()
        {
            ArraySegment<byte> segment = _writer.GetBuffer();

            try
            {
                // Replies and Pub/Sub pushes can be written from different threads; serialise them so frames never
                // interleave on the wire.
                lock (_sendSync)
                {
                    // SendAll returns false when a plain-socket send reports zero bytes.
                    if (!SendAll(segment.Array, segment.Offset, segment.Count))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (SocketException ex)
            {
                RespLog.Detail("RespConnection.Flush", _remote + " send failed: " + ex.SocketErrorCode);
                return false;
            }
            finally
            {
                _writer.Reset();
            }
        }

        private void MarkActive()
        {
            Volatile.Write(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Reports whether nothing was received or sent for at least seconds. A value of 0 or less
        /// disables the check, and disposed connections and subscribers are never reported idle.
        /// For example, 300 seconds compares the elapsed ticks against 3,000,000,000.
        /// </summary>
        internal bool IsIdleBeyond(int seconds)
        {
            if (seconds <= 0)
            {
                return false;
            }

            if (Volatile.Read(ref _disposed) != 0)
            {
                return false;
            }

            RespConnectionState state = _state;
            if (state != null && state.InSubscriberMode)
            {
                return false;
            }

            long last = Volatile.Read(ref _lastActivityTicks);
            long elapsedTicks = DateTime.UtcNow.Ticks - last;
            return elapsedTicks >= (long)seconds * TimeSpan.TicksPerSecond;
        }

        internal int IdleSeconds
        {
            get
            {
                long last = Volatile.Read(ref _lastActivityTicks);
                long elapsed = DateTime.UtcNow.Ticks - last;
                // Truncates to whole seconds; for example, 25,000,000 ticks gives 2. A negative
                // difference, possible if the clock moves back, is reported as 0.
                return elapsed > 0 ? (int)(elapsed / TimeSpan.TicksPerSecond) : 0;
            }
        }

        /// <summary>
        /// Callers hold _sendSync. Bytes are counted and activity is marked before sending, so they
        /// are counted even if the send then fails.
        /// </summary>
        private bool SendAll(byte[] buffer, int offset, int count)
        {
            MarkActive();
            _state.AddSent(count);
            _owner?.Stats?.IncrementBytesSentPerSecStats(count);
            SslStream tls = _tls;
            if (tls != null)
            {
                // The TLS stream takes the whole buffer in one Write, and Flush pushes the
                // encrypted data out.
                tls.Write(buffer, offset, count);
                tls.Flush();
                return true;
            }

            // A blocking send may accept only part of the buffer, so the loop advances offset and
            // count until all bytes are written.
            while (count > 0)
            {
                int sent = _socket.Send(buffer, offset, count, SocketFlags.None);
                if (sent <= 0)
                {
                    return false;
                }

                offset += sent;
                count -= sent;
            }
            return true;
        }

        private void StartSecure()
        {
            // Returns null when the handshake fails, and the connection is then closed without
            // reading.
            SslStream tls = RespTls.Authenticate(_socket, _remote);
            if (tls == null)
            {
                Dispose();
                return;
            }
            _tls = tls;

            try
            {
                while (Volatile.Read(ref _disposed) == 0)
                {
                    // Blocking read on this pool thread. A return of 0 means the peer closed the
                    // TLS stream.
                    int count = tls.Read(_receiveBuffer, 0, _receiveBuffer.Length);
                    if (count <= 0)
                    {
                        RespLog.Detail("RespConnection.Secure", _remote + " closed the connection");
                        break;
                    }

                    if (!HandleBytes(count))
                    {
                        break;
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (System.IO.IOException ex)
            {
                RespLog.Detail("RespConnection.Secure", _remote + " read failed: " + ex.Message);
            }
            catch (Exception ex)
            {
                RespLog.Error("RespConnection.Secure", _remote + ": " + ex);
            }
            finally
            {
                // Every way out of the read loop ends the connection.
                Dispose();
            }
        }

        /// <summary>
        /// Sends one complete frame from any thread. A null or empty frame counts as delivered
        /// without sending anything. A false result means the connection is disposed or the send
        /// failed; the connection itself is not closed here.
        /// </summary>
        public bool Push(byte[] frame)
        {
            if (frame == null || frame.Length == 0)
            {
                return true;
            }

            if (Volatile.Read(ref _disposed) != 0)
            {
                return false;
            }

            try
            {
                lock (_sendSync)
                {
                    if (!SendAll(frame, 0, frame.Length))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (SocketException ex)
            {
                RespLog.Detail("RespConnection.Push", _remote + " push failed: " + ex.SocketErrorCode);
                return false;
            }
            catch (System.IO.IOException ex)
            {
                // On the TLS path a broken stream surfaces as an IOException rather than a
                // SocketException.
                RespLog.Detail("RespConnection.Push", _remote + " push failed: " + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
            // Only the first caller gets past this, so cleanup runs once even when the receive
            // thread, a push and another caller race to dispose.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Each cleanup step has its own catch so a failure in one step does not skip the steps
            // after it.
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }

            try
            {
                _socket.Close();
            }
            catch
            {
            }

            if (_receiveArgs != null)
            {
                try
                {
                    // The handler is detached before the args are disposed.
                    _receiveArgs.Completed -= OnReceiveCompleted;
                    _receiveArgs.Dispose();
                }
                catch
                {
                }
                _receiveArgs = null;
            }

            SslStream tls = _tls;
            if (tls != null)
            {
                try
                {
                    tls.Dispose();
                }
                catch
                {
                }
                _tls = null;
            }

            RespListener owner = _owner;
            if (owner != null)
            {
                // The listener is told last, after the socket and streams are already closed.
                owner.OnConnectionClosed(this);
            }
        }
    }
}
