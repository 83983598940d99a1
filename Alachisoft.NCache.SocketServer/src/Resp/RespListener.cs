using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Alachisoft.NCache.SocketServer.Statistics;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// TCP listener exposing a cache over the Redis RESP protocol.
    /// </summary>
    /// <remarks>
    /// One instance serves exactly one cache, on its own port (configured in
    /// <c>resp.ncconf</c>). A cache that has no entry in <c>resp.ncconf</c> has no
    /// RESP listener at all.
    /// </remarks>
    public sealed class RespListener : IDisposable
    {
        private const string Module = "RespListener";

        /// <summary>
        /// Receive buffer per connection.
        /// </summary>
        private const int ReceiveBufferSize = 16 * 1024;

        private readonly string _cacheName;
        private readonly RespServerConfig _config;
        private readonly IPAddress _bindIp;
        private readonly IRespCommandDispatcher _dispatcher;
        private Socket _serverSocket;
        private System.Threading.Timer _idleSweeper;
        private volatile bool _isListening;
        private int _stopped; // Interlocked single-shot guard for Stop()
        private readonly RespCommandDispatcher _ownedDispatcher; // null when an external dispatcher is injected
        private string _startedMessage;
        /// <summary>
        /// This instance's own counter set. Detached and disposed when the listener fully stops.
        /// </summary>
        private StatisticsCounter _stats;
        private readonly HashSet<RespConnection> _connections = new HashSet<RespConnection>();
        private readonly object _connectionsLock = new object();
        private long _connectionsReceived;
        private long _connectionsRejected;


        /// <summary>
        /// Replaces the counter set this listener publishes its statistics to.
        /// </summary>
        public void AttachStatsSource(StatisticsCounter socketServerStats)
        {
            _stats = socketServerStats;
        }

        /// <summary>The counter set this listener publishes to; null when it has none.</summary>
        internal StatisticsCounter Stats
        {
            get { return _stats; }
        }

        private RespListener(string cacheName, RespServerConfig config, IPAddress bindIp,
            IRespCommandDispatcher dispatcher, StatisticsCounter stats)
        {
            _cacheName = cacheName;
            _config = config;
            _bindIp = bindIp;
            _dispatcher = dispatcher;
            _ownedDispatcher = dispatcher as RespCommandDispatcher;
            _stats = stats;
        }

        public int Port { get { return _config.Port; } }

        public string CacheName { get { return _cacheName; } }

        internal long ConnectionCount
        {
            get
            {
                lock (_connectionsLock)
                {
                    long count = 0;
                    foreach (RespConnection connection in _connections)
                    {
                        // Peer connections and connections without state are left out, so this
                        // figure can be lower than the registry size that TryAdmit compares
                        // against max-connections.
                        RespConnectionState state = connection == null ? null : connection.ConnectionState;
                        if (state == null || state.IsPeerConnection) continue;
                        count++;
                    }
                    return count;
                }
            }
        }

        internal long GetClientNumdber()
        {
            // Counts open client connections that are neither peer nor subscriber connections;
            // connections whose state is not yet set are skipped. The registry is copied under the
            // lock and walked outside it, so the per-connection reads never hold the registry
            // lock.
            RespConnection[] snapshot; lock (_connectionsLock) { snapshot = new RespConnection[_connections.Count]; _connections.CopyTo(snapshot); }
            long count = 0;
            foreach (RespConnection c in snapshot)
            {
                if (c == null) continue;
                RespConnectionState s = c.ConnectionState;
                if (s == null || s.InSubscriberMode || s.IsPeerConnection) continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// One line per live client connection, for the Redis <c>CLIENT LIST</c>
        /// command. Produced on demand from the live connection registry.
        /// </summary>
        internal string DescribeClients()
        {
            RespConnection[] snapshot; lock (_connectionsLock) { snapshot = new RespConnection[_connections.Count]; _connections.CopyTo(snapshot); }
            StringBuilder sb = new StringBuilder();
            foreach (RespConnection c in snapshot)
            {
                string line = c == null ? null : c.Describe();
                if (!string.IsNullOrEmpty(line)) sb.Append(line).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Publishes the number of connected clients to this listener's counter set, if it has one.
        /// </summary>
        internal void PublishConnectedClients()
        {
            StatisticsCounter counters = _stats;          // null once the listener has released its counters.
            if (counters == null) return;
            try { counters.ConncetedClients = GetClientNumdber(); }
            catch (Exception ex) { RespLog.Detail("RespListener.Stats", ex.Message); }
        }

        /// <summary>
        /// Queues a background sync of the connection's stats client registration.
        /// </summary>
        internal void QueueClientSync(RespConnectionState state)
        {
            RespCommandDispatcher dispatcher = _ownedDispatcher;
            if (dispatcher == null || state == null) return;
            // The sync runs on the thread pool, so the caller never waits on stats registration.
            // The dispatcher is captured locally, and GetClientNumdber is passed so that the
            // published count is recomputed when the sync runs.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { dispatcher.SyncClientRegistration(state, GetClientNumdber); });
        }

        /// <summary>
        /// Whether <paramref name="state"/>'s stats registration disagrees with what it should be:
        /// a connection is registered only while it is open, not a peer connection and not a subscriber.
        /// </summary>
        internal static bool NeedsClientSync(RespConnectionState state)
        {
            // Example: a subscriber that is still registered yields registrable false and
            // ClientRegistered true, so a sync is needed to unregister it.
            bool registrable = !state.Closed && !state.IsPeerConnection && !state.InSubscriberMode;
            return registrable != state.ClientRegistered;
        }

        /// <summary>
        /// Snapshot of the connections currently holding a registered stats client, with the
        /// client data the provider publishes, and of the subscribers (no client data of their own).
        /// </summary>
        internal List<RespClientEntry> RegisteredClients()
        {
            RespConnection[] snapshot;
            lock (_connectionsLock) { snapshot = new RespConnection[_connections.Count]; _connections.CopyTo(snapshot); }
            List<RespClientEntry> entries = new List<RespClientEntry>();
            foreach (RespConnection c in snapshot)
            {
                RespConnectionState s = c == null ? null : c.ConnectionState;
                if (s == null) continue;
                Alachisoft.NCache.Runtime.Caching.ClientInfo info;
                // ClientRegistered and CacheClientInfo are read together under ClientSync, so an
                // entry is never built from a registration that changed between the two reads.
                lock (s.ClientSync)
                {
                    if (!s.ClientRegistered && !s.InSubscriberMode) continue;
                    info = s.CacheClientInfo;
                }
                entries.Add(new RespClientEntry
                {
                    ClientId = s.CacheClientId,
                    Address = s.RemoteAddress,
                    Port = s.RemotePort,
                    BytesSent = s.BytesSent,
                    BytesReceived = s.BytesReceived,
                    Info = info
                });
            }
            return entries;
        }

        /// <summary>
        /// Queues a registration sync for every live connection.
        /// </summary>
        private void QueueClientSyncForAll()
        {
            RespConnection[] snapshot;
            lock (_connectionsLock) { snapshot = new RespConnection[_connections.Count]; _connections.CopyTo(snapshot); }
            foreach (RespConnection c in snapshot)
            {
                if (c != null) QueueClientSync(c.ConnectionState);
            }
        }


        internal long ConnectionsRejected
        {
            get { return System.Threading.Interlocked.Read(ref _connectionsRejected); }
        }

        internal long ConnectionsReceived
        {
            get { return System.Threading.Interlocked.Read(ref _connectionsReceived); }
        }

        /// <summary>
        /// Where the RESP listener for a cache is configured to accept connections — its port and its
        /// bind address — or null when the cache has no RESP listener.
        /// </summary>
        public static IPEndPoint ConfiguredEndPoint(string cacheName, IPAddress fallbackBindIp)
        {
            try
            {
                // Every failure yields null, so callers cannot tell a cache without a listener
                // apart from a configuration that could not be read.
                if (string.IsNullOrEmpty(cacheName)) return null;
                // A disabled RESP server means no RESP listener for any cache.
                if (!Common.Util.ServiceConfiguration.EnableRespServer) return null;
                RespServerConfig config = RespServerConfig.ForCache(cacheName);
                if (config == null) return null;
                return new IPEndPoint(ResolveBindIp(config, fallbackBindIp), config.Port);
            }
            catch { return null; }
        }

        /// <summary>
        /// Applies the cache's <c>crc-enabled</c> setting. It is process-wide state.
        /// Fails closed to the native hash.
        /// </summary>
        public static void ConfigureKeyHash(string cacheName)
        {
            try
            {
                RespServerConfig config = RespServerConfig.ForCache(cacheName);
                // Anything other than a present config with crc-enabled selects the native hash.
                Common.RedisKeyHash.Configure(config != null && config.CrcEnabled);

                // Only the non-default state is announced.
                if (Common.RedisKeyHash.Enabled)
                {
                    RespLog.Critical("RespListener.ConfigureKeyHash", "keys of cache '" + cacheName +
                        "' are distributed by Redis-compatible CRC16 slots (crc-enabled in resp.ncconf).");
                }
            }
            catch (Exception ex)
            {
                // The shared hash setting is reset here, so a failure for one cache also switches
                // every cache in the process back to the native hash.
                Common.RedisKeyHash.Configure(false);
                RespLog.Error("RespListener.ConfigureKeyHash", "could not apply crc-enabled for cache '" +
                    cacheName + "'; keys use NCache's native hash. " + ex);
            }
        }

        /// <summary>
        /// Starts a RESP listener for the named cache if one is configured in
        /// <c>resp.ncconf</c>. Returns null otherwise.
        /// </summary>
        public static RespListener Start(string cacheName, IPAddress fallbackBindIp, StatisticsCounter stats, ref int ErrorCode)
        {
            try
            {
                if (string.IsNullOrEmpty(cacheName)) return null;

                // The server-wide switch overrides any per-cache configuration.
                if (!Common.Util.ServiceConfiguration.EnableRespServer)
                {
                    RespLog.Detail("RespListener.TryStart", "RESP listener suppressed for cache '" + cacheName + "': NCacheServer.EnableRespServer is false.");
                    return null;
                }

                RespServerConfig config = RespServerConfig.ForCache(cacheName);
                if (config == null) return null;

                // Announce the authentication and TLS settings in effect.
                RespLog.Warn("RespListener.Security", RespAuth.StartupWarning);
                RespTls.Reload();
                RespLog.Warn("RespListener.Security", RespTls.StartupDescription);

                // Fail closed: TLS is enabled but no certificate could be resolved, so the listener
                // must not open in plaintext.
                if (RespTls.Enabled && RespTls.Certificate == null)
                {
                    string msg = "RESP listener not started for cache '" + cacheName + "': TLS is enabled but no " +
                        "certificate could be resolved. Refusing to listen in plaintext.";
                    RespLog.Error("RespListener.TryStart", msg);
                    // A TLS failure leaves ErrorCode unchanged; only the port check and a port
                    // that is in use set it.
                    throw new Exception(msg);
                }

                // The configured port must be a valid TCP port.
                if (config.Port <= 0 || config.Port > 65535)
                {
                    string portMessage = "RESP listener not started for cache '" + cacheName + "': port " +
                        config.Port.ToString() + " is outside the valid range 1-65535.";
                    RespLog.Error("RespListener.TryStart", portMessage);
                    ErrorCode = 12;
                    throw new Common.Communication.Exceptions.ChannelException(portMessage);
                }

                IPAddress bindIp = ResolveBindIp(config, fallbackBindIp);

                RespCommandDispatcher ownedDispatcher = new RespCommandDispatcher(cacheName, config.Port, bindIp, stats);
                RespListener listener = new RespListener(cacheName, config, bindIp, ownedDispatcher, stats);

                // The lambdas capture this listener and are set on its own dispatcher, so INFO,
                // CLIENT LIST and CONFIG GET answer for this listener alone.
                ownedDispatcher.ConnectedClientsProvider = () => listener.ConnectionCount;

                // When the cache stops, the port is released first. Stop(false) then tears the
                // listener down but leaves the counter set attached.
                ownedDispatcher.CacheStopping = () => listener.StopAccepting();
                ownedDispatcher.CacheStopped = () => listener.Stop(false);

                // INFO's wiring.
                ownedDispatcher.ConnectionsReceivedProvider = () => listener.ConnectionsReceived;
                ownedDispatcher.MaxConnectionsProvider = () => config.MaxConnections;
                ownedDispatcher.RejectedConnectionsProvider = () => listener.ConnectionsRejected;

                // CLIENT LIST's wiring.
                ownedDispatcher.ClientListProvider = () => listener.DescribeClients();

                // CONFIG GET's wiring: the configuration that started this listener answers for it.
                ownedDispatcher.PortProvider = () => config.Port;
                ownedDispatcher.IdleTimeoutProvider = () => config.IdleTimeout;
                // If Bind throws, this listener and its dispatcher are dropped, and the exception
                // propagates after being logged.
                listener.Bind(ref ErrorCode);

                // Only a listener that actually bound a port is registered.
                RespClientDirectory.Register(cacheName, listener);

                return listener;
            }
            catch (Exception ex)
            {
                RespLog.Error("RespListener.TryStart", "RESP listener not started for cache '" + cacheName + "'. " + ex);
                throw;
            }
        }

        /// <summary>
        /// The interface this instance listens on: the configured bind-ip, else the client-server IP,
        /// else every interface.
        /// </summary>
        private static IPAddress ResolveBindIp(RespServerConfig config, IPAddress fallbackBindIp)
        {
            if (!string.IsNullOrEmpty(config.BindIp))
            {
                IPAddress configured;
                if (IPAddress.TryParse(config.BindIp.Trim(), out configured))
                {
                    return configured;
                }
                RespLog.Warn("RespListener.ResolveBindIp",
                    "bind-ip '" + config.BindIp + "' is not a valid address; falling back to the client-server IP.");
            }
            // When no fallback is given, the listener binds to every interface.
            return fallbackBindIp ?? IPAddress.Any;
        }

        private void Bind(ref int ErrorCode)
        {
            // The socket is always IPv4, so an IPv6 bind-ip fails in Bind and is reported as a
            // socket error.
            Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                server.Bind(new IPEndPoint(_bindIp, _config.Port));

                // max-connections doubles as the listen backlog.
                int backlog = _config.MaxConnections > 0 ? _config.MaxConnections : Common.Util.ServiceConfiguration.MaxPendingConnections;
                server.Listen(backlog);
                _serverSocket = server;
                // _isListening is set before the first BeginAccept, so the accept callback never
                // finds the flag false while the listener is live.
                _isListening = true;
                server.BeginAccept(AcceptCallback, server);

                // Started only once the bind has succeeded.
                StartIdleSweeper();
            }
            catch (SocketException socketEx)
            {
                try { server.Close(); } catch { }
                // Only AddressAlreadyInUse is mapped to ErrorCode 11 and a ChannelException; other
                // socket errors are rethrown unchanged.
                if (socketEx.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    RespLog.Error("RespListener.Bind",
                        "RESP listener NOT started for cache '" + _cacheName + "': port " + _config.Port.ToString() + " on " + (_bindIp?.ToString()) +
                        " is already in use. Give each cache on this machine its own <resp-server port=\"...\"/>. The cache is otherwise starting normally.");
                    ErrorCode = 11;
                    throw new Common.Communication.Exceptions.ChannelException("RESP server could not be started on the specified port [" + _config.Port + "]. The port might be already in use.");
                }
                RespLog.Error("RespListener.Bind",
                    "RESP listener NOT started for cache '" + _cacheName + "' on " + (_bindIp?.ToString()) + ":" + _config.Port.ToString() + ". " + socketEx.SocketErrorCode.ToString() + " - " + socketEx.Message);
                throw;
            }
            catch (Exception ex)
            {
                try { server.Close(); } catch { }
                RespLog.Error("RespListener.Bind", "RESP listener NOT started for cache '" + _cacheName + "'. " + ex);
                throw;
            }

            // This runs only after the try block completes, so a failed bind never records feature
            // usage or the startup message.
            Common.FeatureUsageData.FeatureUsageCollector.Instance.GetFeature(Common.FeatureUsageData.FeatureEnum.RESP_API_Server, Common.FeatureUsageData.FeatureEnum.none).UpdateUsageTime();
            LogStarted();
        }

        /// <summary>
        /// Records successful startup in the event log and, as soon as it can be resolved, in the
        /// cache's own log. Until then the message is kept and written when the cache has started.
        /// </summary>
        private void LogStarted()
        {
            string message = "RESP communication has been enabled for cache '" + _cacheName +
                "'. RESP listener started on " + (_bindIp?.ToString()) + ":" + _config.Port.ToString() + ".";

            try { Common.AppUtil.LogEvent("NCache", message, System.Diagnostics.EventLogEntryType.Information, 3, 1018, true); } catch { }

            // The message is kept here so a later OnCacheStarted can still write it.
            // Interlocked.Exchange in TryLogStartedToCache ensures it is written at most once.
            _startedMessage = message;
            if (!TryLogStartedToCache())
            {
                Caching.Cache.OnCacheStarted += OnCacheStarted;
            }
        }

        private void OnCacheStarted(string cacheName)
        {
            // The event is process-wide, so events for other caches are ignored; the name
            // comparison is case-insensitive.
            if (!string.Equals(cacheName, _cacheName, StringComparison.OrdinalIgnoreCase)) return;

            // The subscription is removed only once both the attachment and the startup log have succeeded.
            bool attached = _ownedDispatcher != null && _ownedDispatcher.AttachToCache();
            if (attached)
            {
                QueueClientSyncForAll();   // connections opened before the attachment register now.
            }
            // If either the attachment or the log write fails, the handler stays subscribed and
            // both are retried at the next start event for this cache.
            if (TryLogStartedToCache() && attached)
            {
                Caching.Cache.OnCacheStarted -= OnCacheStarted;
            }
        }

        /// <summary>
        /// Logs the prepared startup message to the cache's own log. Returns true when the
        /// message has been written (or there is nothing left to write), false when the
        /// caller must wait for the next startup event.
        /// </summary>
        private bool TryLogStartedToCache()
        {
            try
            {
                Common.Logger.ILogger logger = _ownedDispatcher?.ResolveCacheLogger();
                // A logger that is not yet available returns false without consuming the message,
                // so it is kept for the next attempt.
                if (logger == null) return false;
                string message = System.Threading.Interlocked.Exchange(ref _startedMessage, null);
                if (message != null)
                {
                    logger.CriticalInfo("RespListener.Start", message);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region ---------------------- connection management ----------------------

        private void AcceptCallback(IAsyncResult result)
        {
            Socket clientSocket = null;
            RespConnection connection;
            try
            {
                Socket listener = (Socket)result.AsyncState;
                // NoDelay disables Nagle batching, so small RESP replies are sent at once.
                clientSocket = listener.EndAccept(result);
                clientSocket.NoDelay = true;
            }
            catch (ObjectDisposedException)
            {
                // The listening socket was disposed during shutdown; nothing to re-arm.
                return;
            }
            catch (Exception exc)
            {
                // Errors that occur after shutdown has begun are expected and are not logged.
                if (_isListening)
                    RespLog.Error(Module + ".AcceptCallback", "EndAccept failed. " + exc);
            }
            finally
            {
                // Re-arm BEFORE handling the accepted client so accept throughput
                // is never blocked behind per-client setup.
                RearmAccept();
            }

            // EndAccept failed; the accept was re-armed, and there is no socket to handle.
            if (clientSocket == null) return;

            // max-connections. Refused connections never become a connection object.
            if (!TryAdmit(clientSocket)) return;

            connection = null;
            try
            {
                connection = new RespConnection(this, clientSocket, _dispatcher, ReceiveBufferSize);
                lock (_connectionsLock)
                {
                    // Lost the race with Stop(): the registry is already drained, so this
                    // connection would otherwise leak past the listener's lifetime.
                    if (!_isListening)
                    {
                        connection.Dispose();
                        return;
                    }
                    _connections.Add(connection);
                    LogConnectivity(connection, true);
                }
                Interlocked.Increment(ref _connectionsReceived);
                connection.Start();

                PublishConnectedClients();
                QueueClientSync(connection.ConnectionState);
            }
            catch (Exception exc)
            {
                RespLog.Error(Module + ".AcceptCallback", "could not set up the accepted connection. " + exc);
                // Once a connection object exists, disposing it owns the socket; before that, the
                // raw socket is closed directly.
                if (connection != null) connection.Dispose(); else CloseQuietly(clientSocket);
            }
        }

        private void RearmAccept()
        {
            if (!_isListening) return;
            try
            {
                Socket server = _serverSocket;
                if (server != null) server.BeginAccept(AcceptCallback, server);
            }
            catch (ObjectDisposedException) { }
            catch (Exception exc)
            {
                if (_isListening) RespLog.Error(Module + ".RearmAccept", "could not re-arm accept. " + exc);
            }
        }

        /// <summary>
        /// Enforces <c>resp.ncconf[max-connections]</c>: once the limit is reached, further
        /// connections are refused with an error reply and closed.
        /// </summary>
        private bool TryAdmit(Socket clientSocket)
        {
            int max = _config.MaxConnections;
            // A value of zero or less means there is no limit.
            if (max <= 0) return true;

            int current;
            // The count includes peer connections. The check and the later Add use separate locks,
            // so concurrent accepts can briefly exceed the limit.
            lock (_connectionsLock) { current = _connections.Count; }
            if (current < max) return true;

            Interlocked.Increment(ref _connectionsRejected);
            RespLog.Warn(Module + ".Accept",
                "refused a RESP connection for cache '" + _cacheName + "': max-connections (" + max.ToString() + ") reached.");

            // Best effort: the refusal is sent once and the socket closed.
            TrySendRefusal(clientSocket, "-ERR max number of clients reached\r\n");
            return false;
        }

        private static void TrySendRefusal(Socket socket, string message)
        {
            try
            {
                byte[] payload = Encoding.ASCII.GetBytes(message);
                // A blocking Send on the accept thread; any failure is ignored, and the socket is
                // always closed.
                socket.Send(payload, 0, payload.Length, SocketFlags.None);
            }
            catch { }
            finally { CloseQuietly(socket); }
        }

        private static void CloseQuietly(Socket socket)
        {
            try { socket.Shutdown(SocketShutdown.Both); } catch { }
            try { socket.Close(); } catch { }
        }

        internal void OnConnectionClosed(RespConnection connection)
        {
            lock (_connectionsLock)
            {
                // Remove acts as the single-shot guard, so a repeated close neither double-logs
                // nor double-releases resources.
                if (!_connections.Remove(connection))
                {
                    return; // already removed by an earlier close or by Stop()
                }
                LogConnectivity(connection, false);
            }

            // Let the owned dispatcher release what this connection holds.
            if (_ownedDispatcher != null)
            {
                _ownedDispatcher.OnConnectionClosed(connection.ConnectionState);
            }

            PublishConnectedClients();

            // Mark the connection closed and queue its stats-client removal.
            RespConnectionState closedState = connection.ConnectionState;
            if (closedState != null)
            {
                // Closed is set after removal, so NeedsClientSync reports that this connection
                // must be unregistered.
                closedState.Closed = true;
                QueueClientSync(closedState);
            }
        }

        /// <summary>
        /// Logs a connect / disconnect event to the cache log and, when client events are logged,
        /// to the event log.
        /// </summary>
        internal void LogConnectivity(RespConnection connection, bool connected)
        {
            string method = Module + (connected ? ".OnClientConnected" : ".OnClientDisconnected");
            string message = "RESP Connection \"" + connection.ConnectionState.Id.ToString() + "\" (" + connection.RemoteEndPoint +
                ") has " + (connected ? "connected to" : "disconnected from") + " cache '" + _cacheName + "'. # Number of Connections " + ConnectionCount.ToString();
            try
            {
                Common.Logger.ILogger cacheLogger = _ownedDispatcher?.CacheLogger;
                if (cacheLogger != null) cacheLogger.CriticalInfo(method, message);
                else RespLog.Critical(method, message);
            }
            catch { }

            if (Common.Util.ServiceConfiguration.LogClientEvents)
            {
                Common.AppUtil.LogEvent("NCache", message, System.Diagnostics.EventLogEntryType.Information, 3, connected ? 1004 : 1005, true);
            }
        }

        /// <summary>
        /// Starts the periodic idle sweep against resp.ncconf[idle-timeout]. Connections that stay
        /// silent longer than the timeout are closed.
        /// </summary>
        private void StartIdleSweeper()
        {
            int timeout = _config.IdleTimeout;
            if (timeout <= 0)
            {
                RespLog.Detail(Module + ".Idle",
                    "idle-timeout is 0 for cache '" + _cacheName + "'; idle connections are never closed.");
                return;
            }

            // The sweep runs every second, or every timeout if that is shorter. Example: timeout
            // 30 gives a period of 1000 ms, so a connection closes at most about one second after
            // its limit.
            int period = Math.Min(1000, timeout * 1000);
            _idleSweeper = new System.Threading.Timer(_ => SweepIdleConnections(), null, period, period);
            RespLog.Critical(Module + ".Idle",
                "cache '" + _cacheName + "': connections idle for more than " + timeout.ToString() +
                "s will be closed (subscribers are exempt).");
        }

        private void SweepIdleConnections()
        {
            int timeout = _config.IdleTimeout;
            if (timeout <= 0 || !_isListening) return;
            try
            {
                RespConnection[] snapshot;
                lock (_connectionsLock)
                {
                    if (_connections.Count == 0) return;
                    snapshot = new RespConnection[_connections.Count];
                    _connections.CopyTo(snapshot);
                }
                foreach (RespConnection connection in snapshot)
                {
                    if (connection == null || !connection.IsIdleBeyond(timeout)) continue;

                    // Disposing the connection closes it.
                    RespLog.Detail(Module + ".Idle",
                        "closing " + connection.RemoteEndPoint + ": idle " + connection.IdleSeconds.ToString() +
                        "s, limit " + timeout.ToString() + "s.");
                    // Dispose causes OnConnectionClosed to remove the connection from the
                    // registry, so the snapshot is not modified during iteration.
                    try { connection.Dispose(); } catch { }
                }
            }
            catch (Exception exc)
            {
                RespLog.Detail(Module + ".Idle", "sweep failed: " + exc.Message);
            }
        }
        #endregion

        /// <summary>
        /// Full teardown, releasing this listener's counter set.
        /// </summary>
        public void Stop()
        {
            Stop(true);
        }

        /// <summary>
        /// Releases the listening socket so the port is free again, while keeping the listener's
        /// directory entry, its live connections and its dispatcher.
        /// </summary>
        internal void StopAccepting()
        {
            // The flag is cleared before the socket is closed, so the accept callback treats the
            // resulting errors as shutdown rather than failures.
            _isListening = false;
            Socket server = _serverSocket;
            // Clearing the field makes a repeated call a no-op and stops RearmAccept from reusing
            // the closed socket.
            _serverSocket = null;
            if (server == null) return;

            // On Linux closing a listening socket does not reliably unblock a pending accept,
            // so it is shut down first.
            try
            {
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    try { server.Shutdown(SocketShutdown.Both); } catch { }
                }
            }
            catch { }

            try { server.Close(); } catch { }
            RespLog.Critical("RespListener.StopAccepting", "RESP listener for cache '" + _cacheName + "' released " + (_bindIp?.ToString()) + ":" + _config.Port.ToString() + "; the port is free for the next incarnation of this cache.");
        }

        /// <summary>Full teardown.</summary>
        public void Dispose() { Stop(); }

        /// <summary>
        /// Full teardown. With <paramref name="releaseStats"/> true the counter set is detached,
        /// its connected-clients figure zeroed and the counters disposed; with false it stays attached.
        /// </summary>
        internal void Stop(bool releaseStats)
        {
            // Counters are released even on a repeated call, so Stop(true) after Stop(false) still
            // disposes them.
            StatisticsCounter counters = releaseStats ? _stats : null;
            if (counters != null)
            {
                _stats = null;            // detach first so the publish path never reaches a disposed object.
                try { counters.ConncetedClients = 0; } catch { }
                try { counters.Dispose(); } catch (Exception ex) { RespLog.Detail("RespListener.Stats", ex.Message); }
            }

            // Single-shot guard: the teardown below runs once.
            if (Interlocked.Exchange(ref _stopped, 1) != 0)
            {
                return;
            }

            RespClientDirectory.Unregister(_cacheName, this);
            StopAccepting();

            Alachisoft.NCache.Caching.Cache.OnCacheStarted -= OnCacheStarted;

            System.Threading.Timer sweeper = _idleSweeper;
            _idleSweeper = null;
            if (sweeper != null) { try { sweeper.Dispose(); } catch { } }

            // Disposing the connections outside the lock lets their OnConnectionClosed callbacks
            // take the lock without deadlocking.
            RespConnection[] snapshot;
            lock (_connectionsLock)
            {
                snapshot = new RespConnection[_connections.Count];
                _connections.CopyTo(snapshot);
            }
            foreach (RespConnection connection in snapshot)
            {
                try { connection.Dispose(); } catch { }
            }

            if (_ownedDispatcher != null)
            {
                try { _ownedDispatcher.Dispose(); } catch { }
            }

            RespLog.Critical("RespListener.Stop", "RESP listener for cache '" + _cacheName + "' stopped; closed " + snapshot.Length + " connection(s).");
        }
    }
}
