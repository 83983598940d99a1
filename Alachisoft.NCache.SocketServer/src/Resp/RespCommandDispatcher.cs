using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.SocketServer.Resp.Cluster;
using Alachisoft.NCache.SocketServer.Resp.DataTypes;
using Alachisoft.NCache.SocketServer.Resp.Protocol;
using Alachisoft.NCache.SocketServer.Resp.PubSub;
using Alachisoft.NCache.SocketServer.Resp.Streams;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// Maps RESP commands onto the NCache cache.
    /// </summary>
    internal sealed class RespCommandDispatcher : IRespCommandDispatcher
    {
        private const string Module = "RespCommandDispatcher";

        // The NCache logger of the cache this dispatcher serves. Null when the cache
        // is not resolvable.
        internal Alachisoft.NCache.Common.Logger.ILogger CacheLogger => _gateway.ResolvedCacheOrNull?.Context.NCacheLog;

        internal Alachisoft.NCache.Common.Logger.ILogger ResolveCacheLogger() => _gateway.CacheOrNull?.Context.NCacheLog;

        // The cache's security provider, handed to HELLO and AUTH.
        private Alachisoft.NCache.Security.ICacheSecurityProvider SecurityProvider => _gateway != null ? _gateway.CacheOrNull?.CacheSecurityProvider : null;

        private readonly string _cacheName;
        private readonly RespPubSubHub _pubsub;
        private readonly RespDataTypeGateway _dataTypes;
        private readonly Streams.RespStreamStore _streams;
        private readonly int _respPort;
        private readonly IPAddress _selfIp;
        private readonly RespCacheGateway _gateway;
        private readonly RespPeerPool _peers;
        private readonly RespForwarder _forwarder;

        public RespCommandDispatcher(string cacheName, int respPort, IPAddress selfIp)
            : this(cacheName, respPort, selfIp, null)
        {
        }

        public RespCommandDispatcher(string cacheName, int respPort, IPAddress selfIp,
            Alachisoft.NCache.SocketServer.Statistics.StatisticsCounter stats)
        {
            _stats = stats;
            _cacheName = cacheName;
            _respPort = respPort;
            _selfIp = selfIp;
            _gateway = new RespCacheGateway(cacheName, respPort, selfIp);
            // The hub reads the client count through a callback, so it always sees the listener's
            // current figure.
            _pubsub = new RespPubSubHub(_gateway, cacheName, respPort, selfIp, () => ConnectedClients);
            _dataTypes = new RespDataTypeGateway(_gateway);
            _streams = new Streams.RespStreamStore(_dataTypes);
            // The two numbers are passed straight to the peer pool. Their meaning is set by
            // RespPeerPool.
            _peers = new RespPeerPool(5000, 15000);
            // The forwarder gets MGetValue so that forwarded reads answer counters and collections
            // the way GET does.
            _forwarder = new RespForwarder(_gateway, _peers, MGetValue);
        }

        internal Action CacheStopped { set => _gateway.Stopped = value; }

        // Handed to the gateway, which invokes it when the cache is stopping.
        internal Action CacheStopping { set => _gateway.Stopping = value; }

        /// <summary>
        /// Resolve the cache, returning true once it is up.
        /// </summary>
        internal bool AttachToCache()
        {
            // Any failure while resolving the cache counts as not attached.
            try { return _gateway.CacheOrNull != null; }
            catch { return false; }
        }

        /// <summary>
        /// This node's identity - the IP:port the cluster map is keyed on.
        /// </summary>
        private string MyNodeId
        {
            get { return RespSlotMap.NodeIdFor(_selfIp, _respPort); }
        }

        /// <summary>
        /// Drop a closed connection's pub/sub subscriptions. Failures are only logged.
        /// </summary>
        internal void OnConnectionClosed(RespConnectionState state)
        {
            try
            {
                _pubsub.RemoveConnection(state);
            }
            catch (Exception e)
            {
                // Only the message is logged, so closing the connection carries on.
                RespLog.Detail("RespCommandDispatcher.Closed", e.Message);
            }
        }

        /// <summary>
        /// Bring the cache's client registration for this connection in line with its
        /// role: registered while it is open and neither a forwarding peer nor in
        /// subscriber mode, deregistered otherwise. The cache callback runs only when
        /// that state changes, under the connection's client lock.
        ///
        /// Nothing happens while the cache is not resolvable, and failures are logged
        /// rather than thrown.
        /// </summary>
        internal void SyncClientRegistration(RespConnectionState state, Func<long> clientCount)
        {
            try
            {
                lock (state.ClientSync)
                {
                    // A peer connection or a subscriber-mode connection is never counted as a
                    // cache client, even while it is open.
                    var shouldBeRegistered = !state.Closed && !state.IsPeerConnection && !state.InSubscriberMode;
                    // When the registration already matches the target state, the cache callback
                    // is skipped. This keeps repeated syncs from double-counting connect or
                    // disconnect.
                    if (shouldBeRegistered == state.ClientRegistered)
                    {
                        return;
                    }
                    // With no resolved cache the state stays unchanged. The next sync once the
                    // cache is up performs the pending transition.
                    var cache = _gateway.ResolvedCacheOrNull;
                    if (cache == null)
                    {
                        return;
                    }
                    var clientId = state.CacheClientId;
                    // The count is read inside the lock, so the figure passed to the cache matches
                    // this registration step.
                    var count = clientCount();
                    if (shouldBeRegistered)
                    {
                        // Kept on the connection alongside its registration.
                        var info = state.BuildClientInfo();
                        cache.OnClientConnected(clientId, _cacheName, info, count);
                        // The info is stored only after OnClientConnected returns. If the call
                        // throws, ClientRegistered stays unchanged and a later sync tries again.
                        state.CacheClientInfo = info;
                    }
                    else
                    {
                        cache.OnClientDisconnected(clientId, _cacheName, count);
                        state.CacheClientInfo = null;
                    }
                    state.ClientRegistered = shouldBeRegistered;
                }
            }
            catch (Exception e)
            {
                RespLog.Detail("RespCommandDispatcher.ClientRegistry", e.Message);
            }
        }

        internal void Dispose()
        {
            // Errors on disposal are swallowed so shutdown always completes.
            try { _peers.Dispose(); } catch { }
        }

        // The connected-client count, supplied by the listener and passed to the
        // pub/sub hub. Zero when it is unavailable or fails.
        internal Func<long> ConnectedClientsProvider { get; set; }

        // INFO's, CLIENT LIST's and CONFIG GET's figures, supplied by the listener too, so each
        // listener's clients are answered with its own. An unset or throwing one reads as zero
        // in INFO; CONFIG GET leaves an unset one out.
        internal Func<long> ConnectionsReceivedProvider { get; set; }
        internal Func<int> MaxConnectionsProvider { get; set; }
        internal Func<long> RejectedConnectionsProvider { get; set; }
        internal Func<string> ClientListProvider { get; set; }
        internal Func<int> PortProvider { get; set; }
        internal Func<int> IdleTimeoutProvider { get; set; }

        private long ConnectedClients
        {
            get
            {
                // The delegate is read once, so a concurrent reassignment cannot null it between
                // the check and the call.
                var provider = ConnectedClientsProvider;
                if (provider == null)
                {
                    return 0L;
                }
                try { return provider(); }
                catch { return 0L; }
            }
        }

        // Statistics hook, once per dispatched command.
        private readonly Alachisoft.NCache.SocketServer.Statistics.StatisticsCounter _stats;

        public RespCommandOutcome Dispatch(RespRequest request, RespWriter writer, RespConnectionState state)
        {
            // Every request is counted before the auth check, so refused and unsupported commands
            // show up in the statistics too.
            RespInfo.CountCommand();
            if (_stats != null)
            {
                // One request and one response are counted per command up front, even if dispatch
                // later fails. A statistics failure is logged and never blocks the command.
                try { _stats.IncrementRequestsPerSecStats(1); _stats.IncrementResponsesPerSecStats(1); } catch (Exception e) { RespLog.Detail("RespCommandDispatcher.Stats", e.Message); }
            }
            try
            {
                // AUTH gate - when the cache is secure, a data connection must authenticate
                // before any data command; an unauthenticated one is refused with
                // NOAUTH and kept open for a follow-up AUTH.
                if (RespAuth.Blocks(request, writer, state))
                {
                    return RespCommandOutcome.Continue;
                }

                // The forwarding handshake marks this connection as a peer server
                // rather than a client.
                if (request.Name == "NCRESPFORWARD")
                {
                    state.IsPeerConnection = true;
                    writer.WriteSimpleString("FORWARDING");
                    RespLog.Detail("RespCommandDispatcher.Peer", "connection " + state.RemoteEndPoint + " identified as a forwarding peer.");
                    return RespCommandOutcome.Continue;
                }

                // A single-key command for a key another node owns is relayed to it
                // before this node touches its own copy.
                if (_forwarder.TryForward(request, writer, state))
                {
                    return RespCommandOutcome.Continue;
                }

            // A subscriber-mode connection may only run P/(S)SUBSCRIBE,
            // RESET, PING or QUIT. Anything else is refused here, before it can reach
            // the cache. PING is allowed and replies as a pub/sub message.
            if (state.InSubscriberMode && !RespPubSubCommands.IsAllowedInSubscriberMode(request.Name))
            {
                writer.WriteError("ERR Can't execute '" + (request.Name ?? "?").ToLowerInvariant()
                    + "': only (P|S)SUBSCRIBE / (P|S)UNSUBSCRIBE / PING / QUIT / RESET are allowed in this context");
                return RespCommandOutcome.Continue;
            }

                // Names are matched exactly, so they are expected here already in upper case.
                switch (request.Name)
                {
                    // Redis streams.
                    case "XADD": return RespStreamCommands.XAdd(request, writer, _streams);
                    case "XLEN": return RespStreamCommands.XLen(request, writer, _streams);
                    case "XRANGE": return RespStreamCommands.XRange(request, writer, _streams, false);
                    case "XREVRANGE": return RespStreamCommands.XRange(request, writer, _streams, true);
                    case "XDEL": return RespStreamCommands.XDel(request, writer, _streams);
                    case "XTRIM": return RespStreamCommands.XTrim(request, writer, _streams);
                    case "XREAD": return RespStreamCommands.XRead(request, writer, _streams);
                    case "XGROUP": return RespStreamCommands.XGroup(request, writer, _streams);
                    case "XREADGROUP": return RespStreamCommands.XReadGroup(request, writer, _streams);
                    case "XACK": return RespStreamCommands.XAck(request, writer, _streams);
                    case "XINFO": return RespStreamCommands.XInfo(request, writer, _streams);
                    case "XPENDING": return RespStreamCommands.XPending(request, writer, _streams);
                    case "XCLAIM": return RespStreamCommands.XClaim(request, writer, _streams);
                    case "XSETID": return RespStreamCommands.XSetId(request, writer, _streams);
                    // The remaining string commands.
                    case "STRLEN": return RespStringExtras.StrLen(request, writer, _gateway);
                    case "APPEND": return RespStringExtras.Append(request, writer, _gateway, _dataTypes);
                    case "SUBSTR":
                    case "GETRANGE": return RespStringExtras.GetRange(request, writer, _gateway);
                    case "SETRANGE": return RespStringExtras.SetRange(request, writer, _gateway, _dataTypes);
                    // The last argument is the unit in milliseconds: 1000 answers in seconds, 1 in
                    // milliseconds. The same convention runs through the expiry commands below.
                    case "EXPIRETIME": return RespStringExtras.ExpireTime(request, writer, _gateway, 1000);
                    case "PEXPIRETIME": return RespStringExtras.ExpireTime(request, writer, _gateway, 1);
                    // More string commands.
                    case "INCRBYFLOAT": return RespStringMore.IncrByFloat(request, writer, _gateway, _dataTypes);
                    case "MSETNX": return RespStringMore.MSetNx(request, writer, _gateway);
                    case "LCS": return RespStringMore.Lcs(request, writer, _gateway, _dataTypes);
                    // Keyspace and misc commands.
                    case "COPY": return RespKeyspaceExtras.Copy(request, writer, _gateway, _dataTypes, _streams);
                    case "RENAME": return RespKeyspaceExtras.Rename(request, writer, _gateway, _dataTypes, _streams, false);
                    case "RENAMENX": return RespKeyspaceExtras.Rename(request, writer, _gateway, _dataTypes, _streams, true);
                    case "OBJECT": return RespKeyspaceExtras.Object(request, writer, _gateway, _dataTypes, _streams);
                    case "SORT": return RespKeyspaceExtras.Sort(request, writer, _gateway, _dataTypes, false);
                    case "SORT_RO": return RespKeyspaceExtras.Sort(request, writer, _gateway, _dataTypes, true);
                    // Serialisation and keyspace.
                    case "DUMP": return RespSerialise.Dump(request, writer, _gateway, _dataTypes, _streams);
                    case "RESTORE": return RespSerialise.Restore(request, writer, _gateway, _dataTypes);
                    case "RANDOMKEY": return RespSerialise.RandomKey(request, writer, _gateway);
                    // Counters.
                    case "INCR": return RespDataTypeCommands.IncrBy(request, writer, _dataTypes, "INCR", 1, false);
                    case "DECR": return RespDataTypeCommands.IncrBy(request, writer, _dataTypes, "DECR", -1, false);
                    // A zero delta with true marks that the amount comes from the arguments.
                    // DECRBY's name tells the handler to negate it.
                    case "INCRBY": return RespDataTypeCommands.IncrBy(request, writer, _dataTypes, "INCRBY", 0, true);
                    case "DECRBY": return RespDataTypeCommands.IncrBy(request, writer, _dataTypes, "DECRBY", 0, true);
                    // Hashes.
                    case "HSET": return RespDataTypeCommands.HSet(request, writer, _dataTypes, false);
                    case "HMSET": return RespDataTypeCommands.HSet(request, writer, _dataTypes, true);
                    case "HGET": return RespDataTypeCommands.HGet(request, writer, _dataTypes);
                    case "HSTRLEN": return RespDataTypeCommands.HStrLen(request, writer, _dataTypes);
                    case "HMGET": return RespDataTypeCommands.HMGet(request, writer, _dataTypes);
                    case "HDEL": return RespDataTypeCommands.HDel(request, writer, _dataTypes);
                    case "HEXISTS": return RespDataTypeCommands.HExists(request, writer, _dataTypes);
                    case "HSETNX": return RespDataTypeCommands.HSetNx(request, writer, _dataTypes);
                    case "HLEN": return RespDataTypeCommands.HLen(request, writer, _dataTypes);
                    case "HKEYS":
                    case "HVALS":
                    case "HGETALL": return RespDataTypeCommands.HEnumerate(request, writer, _dataTypes, request.Name);
                    case "HINCRBY": return RespHashExtras.HIncrBy(request, writer, _dataTypes);
                    case "HINCRBYFLOAT": return RespHashExtras.HIncrByFloat(request, writer, _dataTypes);
                    case "HRANDFIELD": return RespHashExtras.HRandField(request, writer, _dataTypes);
                    case "HSCAN": return RespHashExtras.HScan(request, writer, _dataTypes);
                    // Hash field expiry.
                    case "HEXPIRE": return RespHashExpiry.Expire(request, writer, _dataTypes, "HEXPIRE", 1000, false);
                    case "HPEXPIRE": return RespHashExpiry.Expire(request, writer, _dataTypes, "HPEXPIRE", 1, false);
                    case "HEXPIREAT": return RespHashExpiry.Expire(request, writer, _dataTypes, "HEXPIREAT", 1000, true);
                    case "HPEXPIREAT": return RespHashExpiry.Expire(request, writer, _dataTypes, "HPEXPIREAT", 1, true);
                    case "HTTL": return RespHashExpiry.Read(request, writer, _dataTypes, "HTTL", 1000, false);
                    case "HPTTL": return RespHashExpiry.Read(request, writer, _dataTypes, "HPTTL", 1, false);
                    case "HEXPIRETIME": return RespHashExpiry.Read(request, writer, _dataTypes, "HEXPIRETIME", 1000, true);
                    case "HPEXPIRETIME": return RespHashExpiry.Read(request, writer, _dataTypes, "HPEXPIRETIME", 1, true);
                    case "HPERSIST": return RespHashExpiry.Persist(request, writer, _dataTypes, _gateway);
                    case "HGETEX": return RespHashExpiry.GetEx(request, writer, _dataTypes, _gateway);
                    case "HSETEX": return RespHashExpiry.SetEx(request, writer, _dataTypes);
                    // Lists.
                    case "LPUSH": return RespDataTypeCommands.Push(request, writer, _dataTypes, true, false);
                    case "RPUSH": return RespDataTypeCommands.Push(request, writer, _dataTypes, false, false);
                    case "LPUSHX": return RespDataTypeCommands.Push(request, writer, _dataTypes, true, true);
                    case "RPUSHX": return RespDataTypeCommands.Push(request, writer, _dataTypes, false, true);
                    case "LPOP": return RespDataTypeCommands.Pop(request, writer, _dataTypes, true);
                    case "RPOP": return RespDataTypeCommands.Pop(request, writer, _dataTypes, false);
                    case "LLEN": return RespDataTypeCommands.LLen(request, writer, _dataTypes);
                    case "LINDEX": return RespDataTypeCommands.LIndex(request, writer, _dataTypes);
                    case "LSET": return RespDataTypeCommands.LSet(request, writer, _dataTypes);
                    case "LRANGE": return RespDataTypeCommands.LRange(request, writer, _dataTypes);
                    // The rest of the list surface.
                    case "LREM": return RespListExtras.LRem(request, writer, _dataTypes);
                    case "LPOS": return RespListExtras.LPos(request, writer, _dataTypes);
                    case "LINSERT": return RespListExtras.LInsert(request, writer, _dataTypes);
                    case "LTRIM": return RespListExtras.LTrim(request, writer, _dataTypes);
                    case "LMOVE": return RespListExtras.LMove(request, writer, _dataTypes, false);
                    case "RPOPLPUSH": return RespListExtras.LMove(request, writer, _dataTypes, true);
                    case "LMPOP": return RespListExtras.LMPop(request, writer, _dataTypes);
                    // Blocking list commands.
                    case "BLPOP": return RespListBlocking.BPop(request, writer, _dataTypes, true);
                    case "BRPOP": return RespListBlocking.BPop(request, writer, _dataTypes, false);
                    case "BLMOVE": return RespListBlocking.BMove(request, writer, _dataTypes, false);
                    case "BRPOPLPUSH": return RespListBlocking.BMove(request, writer, _dataTypes, true);
                    case "BLMPOP": return RespListBlocking.BMPop(request, writer, _dataTypes);
                    // Sets.
                    case "SADD": return RespDataTypeCommands.SAdd(request, writer, _dataTypes);
                    case "SREM": return RespDataTypeCommands.SRem(request, writer, _dataTypes);
                    case "SISMEMBER": return RespDataTypeCommands.SIsMember(request, writer, _dataTypes);
                    case "SCARD": return RespDataTypeCommands.SCard(request, writer, _dataTypes);
                    case "SMEMBERS": return RespDataTypeCommands.SMembers(request, writer, _dataTypes);
                    case "SPOP": return RespDataTypeCommands.SPop(request, writer, _dataTypes);
                    case "SRANDMEMBER": return RespDataTypeCommands.SRandMember(request, writer, _dataTypes);
                    // Multi-set algebra.
                    case "SDIFF": return RespSetAlgebra.Combine(request, writer, _dataTypes, "SDIFF");
                    case "SINTER": return RespSetAlgebra.Combine(request, writer, _dataTypes, "SINTER");
                    case "SUNION": return RespSetAlgebra.Combine(request, writer, _dataTypes, "SUNION");
                    case "SDIFFSTORE": return RespSetAlgebra.CombineAndStore(request, writer, _dataTypes, "SDIFF");
                    case "SINTERSTORE": return RespSetAlgebra.CombineAndStore(request, writer, _dataTypes, "SINTER");
                    case "SUNIONSTORE": return RespSetAlgebra.CombineAndStore(request, writer, _dataTypes, "SUNION");
                    case "SINTERCARD": return RespSetAlgebra.InterCard(request, writer, _dataTypes);
                    case "SMISMEMBER": return RespSetAlgebra.MIsMember(request, writer, _dataTypes);
                    case "SMOVE": return RespSetAlgebra.Move(request, writer, _dataTypes);
                    case "SSCAN": return RespSetAlgebra.Scan(request, writer, _dataTypes);
                    // Pub/sub.
                    case "SUBSCRIBE": return RespPubSubCommands.Subscribe(request, writer, state, _pubsub);
                    case "UNSUBSCRIBE": return RespPubSubCommands.Unsubscribe(request, writer, state, _pubsub);
                    case "PSUBSCRIBE": return RespPubSubCommands.PSubscribe(request, writer, state, _pubsub);
                    case "PUNSUBSCRIBE": return RespPubSubCommands.PUnsubscribe(request, writer, state, _pubsub);
                    case "PUBLISH": return RespPubSubCommands.Publish(request, writer, _pubsub);
                    case "PUBSUB": return RespPubSubCommands.PubSub(request, writer, _pubsub);
                    case "SPUBLISH": return RespPubSubCommands.Publish(request, writer, _pubsub, true);
                    case "SSUBSCRIBE": return RespPubSubCommands.Subscribe(request, writer, state, _pubsub, true);
                    case "SUNSUBSCRIBE": return RespPubSubCommands.Unsubscribe(request, writer, state, _pubsub, true);


                    case "PING": return Ping(request, writer, state);
                    case "ECHO": return Echo(request, writer);
                    case "TIME": return Time(request, writer);
                    case "QUIT": return Quit(writer);

                    case "HELLO": return RespHandshakeCommands.Hello(request, writer, state, _cacheName, SecurityProvider);
                    case "AUTH": return RespAuth.Auth(request, writer, state, _cacheName, SecurityProvider);
                    case "SELECT": return RespHandshakeCommands.Select(request, writer);
                    case "RESET": return RespHandshakeCommands.Reset(writer, state, _pubsub);

                    case "CLIENT": return RespHandshakeCommands.Client(request, writer, state, this);
                    case "COMMAND": return RespHandshakeCommands.Command(request, writer);
                    case "CONFIG": return RespHandshakeCommands.Config(request, writer, this);
                    case "INFO": return RespInfo.Write(request, writer, _cacheName, _respPort,
                        _gateway, RespClusterCommands.Enabled, this);
                    case "CLUSTER":
                        // With cluster support off, CLUSTER is refused rather than
                        // reporting a one-node cluster.
                        if (!RespClusterCommands.Enabled)
                        {
                            // Refused before any slot map is built.
                            return RespUnsupported.ClusterDisabled(request, writer);
                        }
                        return RespClusterCommands.Dispatch(request, writer,
                            _gateway.GetSlotMap(_respPort), MyNodeId);

                    case "GET": return Get(request, writer);
                    case "GETEX": return GetEx(request, writer);
                    case "SET": return Set(request, writer);
                    case "SETNX": return SetNx(request, writer);
                    case "SETEX": return SetEx(request, writer, 1000L);
                    case "PSETEX": return SetEx(request, writer, 1L);
                    case "GETSET": return GetSet(request, writer);
                    case "GETDEL": return GetDel(request, writer);
                    case "UNLINK":
                    case "DEL":
                        // UNLINK is handled as DEL: the removal is immediate either
                        // way and the reply is the same.
                        return Del(request, writer);

                    case "EXISTS": return Exists(request, writer);
                    case "TOUCH": return Touch(request, writer);
                    case "MGET": return MGet(request, writer);
                    case "MSET": return MSet(request, writer);
                    case "TYPE": return Type(request, writer);
                    case "FLUSHALL":
                    case "FLUSHDB": return Flush(request, writer);

                    case "EXPIRE": return Expire(request, writer, 1000L, false);
                    case "PEXPIRE": return Expire(request, writer, 1L, false);
                    case "EXPIREAT": return Expire(request, writer, 1000L, true);
                    case "PEXPIREAT": return Expire(request, writer, 1L, true);
                    case "TTL": return Ttl(request, writer, 1000L);
                    case "PTTL": return Ttl(request, writer, 1L);
                    case "PERSIST": return Persist(request, writer);

                    default: return RespUnsupported.Write(request, writer);
                }
            }
            catch (Exception exception)
            {
                // Any exception from a handler ends as an error reply and the connection stays
                // open. Stopped-cache failures are mapped to their own error text first.
                RespLog.Error(nameof(RespCommandDispatcher) + ".Dispatch",
                    "cache '" + _cacheName + "' command " + request.Name + " failed. " + exception);
                RespErrorMapper.WriteError(writer, _gateway.TranslateStopped(exception));
                return RespCommandOutcome.Continue;
            }
        }

        // PING answers according to the mode the connection is in: a +PONG (or the
        // argument as a bulk) in normal mode, but a two-element ["pong", arg] push
        // while the connection is in subscriber mode - which is how a client keeps
        // its subscription alive in that mode. "pong" carries an empty
        // argument when none was sent.
        private static RespCommandOutcome Ping(RespRequest request, RespWriter writer, RespConnectionState state)
        {
            // PING accepts zero or one argument, and more is an arity error in either mode.
            if (request.ArgCount > 1)
            {
                return WriteWrongArity(request, writer);
            }

            if (state != null && state.InSubscriberMode)
            {
                writer.WriteArrayHeader(2);
                writer.WriteBulkString("pong");
                // With no argument, an empty bulk string is sent, not a null.
                writer.WriteBulkString(request.ArgCount == 1 ? request.GetArg(0) : EmptyArgument);
                return RespCommandOutcome.Continue;
            }

            if (request.ArgCount == 0)
            {
                writer.WriteSimpleString("PONG");
            }
            else
            {
                writer.WriteBulkString(request.GetArg(0));
            }

            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome Echo(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount != 1)
            {
                return WriteWrongArity(request, writer);
            }
            writer.WriteBulkString(request.GetArg(0));
            return RespCommandOutcome.Continue;
        }

        // TIME answers with the server's wall clock as a two-element array of decimal
        // strings: the Unix time in whole seconds, then the microsecond part of that
        // second (0..999999). Computed off one DateTime.UtcNow so the pair is coherent
        // within the same reply.
        private static RespCommandOutcome Time(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount != 0)
            {
                return WriteWrongArity(request, writer);
            }
            var since = DateTime.UtcNow - UnixEpoch;
            // The cast truncates. Together with the remainder, the whole-second and sub-second
            // parts come from the same span.
            var seconds = (long)since.TotalSeconds;
            // The remainder is in 100 ns ticks, and dividing by 10 gives microseconds. For
            // example, 12345678 ticks into the second becomes 1234567 / ... no, 12345678 %
            // 10000000 = 2345678 ticks, which is 234567 µs.
            var microseconds = (since.Ticks % TimeSpan.TicksPerSecond) / 10;
            writer.WriteArrayHeader(2);
            writer.WriteBulkString(seconds.ToString(CultureInfo.InvariantCulture));
            writer.WriteBulkString(microseconds.ToString(CultureInfo.InvariantCulture));
            return RespCommandOutcome.Continue;
        }

        // QUIT answers +OK and asks the connection loop to close, for clients that
        // close the connection explicitly.
        private static RespCommandOutcome Quit(RespWriter writer)
        {
            writer.WriteSimpleString("OK");
            return RespCommandOutcome.CloseConnection;
        }

        // GETEX answers like GET - current value, WRONGTYPE on a collection - and
        // adjusts the key's expiry in the same step: EX/PX/EXAT/PXAT to set one,
        // PERSIST to clear it, or nothing at all for a plain read. When an
        // option is given the key is locked, so the read and the expiry change happen
        // as one step rather than racing another connection's write.
        private RespCommandOutcome GetEx(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount < 1)
            {
                return WriteWrongArity(request, writer);
            }

            System.DateTime? deadline = null;
            var persist = false;
            if (request.ArgCount > 1)
            {
                persist = request.ArgEquals(1, "PERSIST");
                if (persist)
                {
                    if (request.ArgCount != 2)
                    {
                        return WriteSyntaxError(writer);
                    }
                }
                else
                {
                    // The flag named relative is true for EX and EXAT. It selects the seconds
                    // multiplier, not the origin; the absolute flag picks the epoch as origin for
                    // EXAT and PXAT.
                    var relative = request.ArgEquals(1, "EX") || request.ArgEquals(1, "EXAT");
                    var absolute = request.ArgEquals(1, "EXAT") || request.ArgEquals(1, "PXAT");
                    if (request.ArgCount != 3
                        || !(relative || request.ArgEquals(1, "PX") || request.ArgEquals(1, "PXAT")))
                    {
                        return WriteSyntaxError(writer);
                    }
                    if (!TryParseLong(request.GetArg(2), out var amount))
                    {
                        return WriteNotAnInteger(writer);
                    }
                    if (amount <= 0)
                    {
                        return WriteInvalidExpire(writer, "getex");
                    }
                    try
                    {
                        // Converts the amount to milliseconds under checked arithmetic, so a huge
                        // EX or EXAT overflows into the invalid-expire reply instead of wrapping.
                        // For example, EX 10 gives 10 * 1000 = 10000 ms, which is 10000 * 10000 =
                        // 100000000 ticks.
                        var milliseconds = checked(amount * (relative ? SecondsToMilliseconds : 1L));
                        var origin = absolute ? UnixEpoch : System.DateTime.UtcNow;
                        deadline = origin.AddTicks(checked(milliseconds * TimeSpan.TicksPerMillisecond));
                    }
                    catch (OverflowException)
                    {
                        return WriteInvalidExpire(writer, "getex");
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        return WriteInvalidExpire(writer, "getex");
                    }
                }
            }

            var key = KeyOf(request, 0);
            // Only the expiry-changing forms take the key lock. A plain GETEX with just the key
            // reads without it, and using on a null resource is a no-op.
            using (request.ArgCount > 1 ? _dataTypes.Lock(key) : null)
            {
                var value = _gateway.Get(key, out var entryType);
                if (IsCollectionType(entryType))
                {
                    writer.WriteError(WrongTypeError);
                    return RespCommandOutcome.Continue;
                }
                // A stored counter answers with its current number, as a bulk string.
                if (entryType == EntryType.CounterValue)
                {
                    value = CounterText(key);
                }

                // A missing key gets no expiry change and answers null. A counter whose text could
                // not be read is also null here and is left untouched.
                if (value != null)
                {
                    // The deadline was computed before the lock and the read, so it is compared
                    // with the clock again here.
                    if (deadline.HasValue && deadline.Value <= System.DateTime.UtcNow)
                    {
                        // A deadline already passed means the key is due now - remove
                        // it rather than writing an expiry that is already spent.
                        _gateway.Delete(key);
                    }
                    else if (deadline.HasValue || persist)
                    {
                        _gateway.ReplaceExpiration(key, deadline);
                    }
                }
                // The value is written even when the key was just deleted, so the reply always
                // carries the value as it was before this command.
                writer.WriteBulkString(value);
            }
            return RespCommandOutcome.Continue;
        }

        // GET answers a counter with its number as a bulk string. A collection is
        // refused with WRONGTYPE rather than played back as some string form of it.
        private RespCommandOutcome Get(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount != 1) return WriteWrongArity(request, writer);
            var key = KeyOf(request, 0);
            var value = _gateway.Get(key, out var entryType);
            if (IsCollectionType(entryType))
            {
                writer.WriteError(WrongTypeError);
            }
            else
            {
                writer.WriteBulkString(entryType == EntryType.CounterValue ? CounterText(key) : value);
            }
            return RespCommandOutcome.Continue;
        }

        // One key's value the way GET answers it, for the forwarder: a counter as its
        // number, a collection as null.
        private byte[] MGetValue(string key)
        {
            var value = _gateway.Get(key, out var entryType);
            if (IsCollectionType(entryType))
            {
                return null;
            }
            return entryType == EntryType.CounterValue ? CounterText(key) : value;
        }

        // A counter's current number as ASCII, read through the data-type gateway.
        private byte[] CounterText(string key)
        {
            // CounterGet can fail if the key changed type after its entry type was read.
            try
            {
                var number = _dataTypes.CounterGet(key);
                return Encoding.ASCII.GetBytes(
                    number.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception exception)
            {
                // The key stopped being a counter by the time it was read; the
                // failure is logged and the reply carries a null.
                RespLog.Detail(nameof(RespCommandDispatcher) + ".CounterText",
                    key + ": " + exception.Message);
                return null;
            }
        }

        private RespCommandOutcome Set(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount < 2) return WriteWrongArity(request, writer);

            var key = KeyOf(request, 0);
            var value = request.GetArg(1);

            var onlyIfAbsent = false;
            var onlyIfExisting = false;
            var keepTtl = false;
            var returnOld = false;
            DateTime? deadline = null;

            for (var i = 2; i < request.ArgCount; i++)
            {
                if (request.ArgEquals(i, "NX")) onlyIfAbsent = true;
                else if (request.ArgEquals(i, "XX")) onlyIfExisting = true;
                else if (request.ArgEquals(i, "GET")) returnOld = true;
                else if (request.ArgEquals(i, "KEEPTTL")) keepTtl = true;
                else if (request.ArgEquals(i, "EX") || request.ArgEquals(i, "PX") || request.ArgEquals(i, "EXAT") || request.ArgEquals(i, "PXAT"))
                {
                    // EX, PX, EXAT and PXAT must be followed by a value. A repeated option simply
                    // overwrites the deadline set before it.
                    if (i + 1 >= request.ArgCount) return WriteSyntaxError(writer);
                    if (!TryParseLong(request.GetArg(i + 1), out var amount)) return WriteNotAnInteger(writer);

                    var unit = request.ArgEquals(i, "EX") || request.ArgEquals(i, "EXAT") ? SecondsToMilliseconds : 1L;
                    if (request.ArgEquals(i, "EXAT") || request.ArgEquals(i, "PXAT"))
                    {
                        // Absolute forms skip the positive check. An EXAT in the past becomes a
                        // deadline that leads to the delete branch below. The multiplication is
                        // unchecked here, unlike in GETEX.
                        deadline = UnixEpoch.AddMilliseconds(amount * unit);
                    }
                    else
                    {
                        if (amount <= 0)
                        {
                            return WriteInvalidExpire(writer, "set");
                        }
                        // Relative amounts must be positive. For example, EX 5 gives a deadline
                        // 5000 ms after now.
                        deadline = System.DateTime.UtcNow.AddMilliseconds(amount * unit);
                    }
                    i++;
                }
                else return WriteSyntaxError(writer);
            }

            if (onlyIfAbsent && onlyIfExisting)
            {
                return WriteSyntaxError(writer);
            }

            // KEEPTTL keeps the current deadline and cannot be combined with
            // an explicit one in the same command.
            if (keepTtl && deadline.HasValue)
            {
                return WriteSyntaxError(writer);
            }

            // The old value is read before any write or delete, so GET always returns the value
            // from before this SET.
            var oldValue = returnOld ? _gateway.Get(key) : null;

            // An expired deadline with NX or XX does not delete here. It carries on to the
            // conditional path with a deadline already in the past.
            if (deadline.HasValue && deadline.Value <= System.DateTime.UtcNow && !onlyIfAbsent && !onlyIfExisting)
            {
                // Already-past deadline behaves as a plain "delete this key".
                _gateway.Delete(key);
                if (returnOld) writer.WriteBulkString(oldValue);
                else writer.WriteSimpleString("OK");
                return RespCommandOutcome.Continue;
            }

            // Existence is read before any collection is removed, so XX sees the key as it was.
            var existedBefore = onlyIfExisting && _gateway.Contains(key);

            // A collection under this key is removed whole before the string is
            // written.
            if (!onlyIfAbsent && IsCollectionType(_gateway.GetEntryType(key)))
            {
                DeleteWhole(key);
            }

            if (onlyIfAbsent)
            {
                // Cache.Add fails when the key already exists - a false outcome here
                // covers both that and other cache-side refusals.
                var added = _gateway.Add(key, value, ExpirationFor(deadline));
                // With GET, the reply is the old value whether or not the add succeeded.
                if (returnOld)
                {
                    writer.WriteBulkString(oldValue);
                }
                else if (added)
                {
                    writer.WriteSimpleString("OK");
                }
                else
                {
                    writer.WriteNull();
                }
                return RespCommandOutcome.Continue;
            }

            if (onlyIfExisting && !existedBefore)
            {
                if (returnOld) writer.WriteBulkString(oldValue);
                else writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            var expiration = ExpirationFor(deadline);

            // KEEPTTL copies the remaining time as a new absolute deadline. A key with no deadline
            // or a missing key, where remaining is 0 or less, keeps the null expiration and is
            // stored with none.
            if (keepTtl)
            {
                var remaining = _gateway.GetTtlMilliseconds(key);
                if (remaining > 0)
                {
                    expiration = _gateway.CreateAbsoluteExpiration(System.DateTime.UtcNow.AddMilliseconds(remaining));
                }
            }

            _gateway.Set(key, value, expiration);
            if (returnOld) writer.WriteBulkString(oldValue);
            else writer.WriteSimpleString("OK");

            return RespCommandOutcome.Continue;
        }

        private RespCommandOutcome SetNx(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount != 2) return WriteWrongArity(request, writer);
            // SETNX stores with no expiry and answers 1 or 0, unlike SET NX, which answers OK or
            // null.
            var added = _gateway.Add(KeyOf(request, 0), request.GetArg(1), null);
            writer.WriteInteger(added ? 1 : 0);
            return RespCommandOutcome.Continue;
        }

        private RespCommandOutcome SetEx(RespRequest request, RespWriter writer, long unitInMilliseconds)
        {
            if (request.ArgCount != 3) return WriteWrongArity(request, writer);
            if (!TryParseLong(request.GetArg(1), out var amount)) return WriteNotAnInteger(writer);
            if (amount <= 0)
            {
                return WriteInvalidExpire(writer, request.Name.ToLowerInvariant());
            }

            // The multiplication is unchecked, so a very large amount can overflow before
            // AddMilliseconds is reached.
            var deadline = System.DateTime.UtcNow.AddMilliseconds(amount * unitInMilliseconds);
            _gateway.Set(KeyOf(request, 0), request.GetArg(2), _gateway.CreateAbsoluteExpiration(deadline));
            writer.WriteSimpleString("OK");
            return RespCommandOutcome.Continue;
        }

        private RespCommandOutcome GetSet(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount != 2) return WriteWrongArity(request, writer);
            var key = KeyOf(request, 0);
            var old = _gateway.Get(key);
            // GETSET drops any existing expiry because it writes with a null expiration.
            _gateway.Set(key, request.GetArg(1), null);
            writer.WriteBulkString(old);
            return RespCommandOutcome.Continue;
        }

        private RespCommandOutcome GetDel(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount != 1) return WriteWrongArity(request, writer);
            // A counter answers with its number, not its entry's placeholder byte.
            var counter = _gateway.GetEntryType(KeyOf(request, 0)) == EntryType.CounterValue ? CounterText(KeyOf(request, 0)) : null;
            var removed = _gateway.Remove(KeyOf(request, 0));
            writer.WriteBulkString(removed == null ? null : counter ?? removed);
            return RespCommandOutcome.Continue;
        }

        private RespCommandOutcome Del(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount < 1) return WriteWrongArity(request, writer);
            var removed = 0;
            for (var i = 0; i < request.ArgCount; i++)
            {
                // Each key counts once per occurrence it is removed. A duplicate key listed twice
                // counts only on the first delete that succeeds.
                if (DeleteWhole(KeyOf(request, i))) removed++;
            }
            writer.WriteInteger(removed);
            return RespCommandOutcome.Continue;
        }

        // A stream is removed through the stream store, so its backing entries go
        // with it; any other key is deleted through the gateway.
        private bool DeleteWhole(string key)
        {
            try
            {
                // A failure while checking or deleting the stream is logged, and the code falls
                // back to a plain gateway delete of the key.
                if (_streams.IsStream(key))
                {
                    _streams.Delete(key);
                    return true;
                }
            }
            catch (Exception e)
            {
                RespLog.Detail("RespCommandDispatcher.Delete", key + ": " + e.Message);
            }
            return _gateway.Delete(key);
        }

        private RespCommandOutcome Exists(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount < 1) return WriteWrongArity(request, writer);
            var count = 0;
            for (var i = 0; i < request.ArgCount; i++)
            {
                // Duplicate keys are counted each time they appear, so EXISTS a a answers 2 when a
                // exists.
                if (_gateway.Contains(KeyOf(request, i))) count++;
            }
            writer.WriteInteger(count);
            return RespCommandOutcome.Continue;
        }

        // TOUCH counts the keys that exist, and resets each one's last-access time
        // to now through the cache's touch.
        private RespCommandOutcome Touch(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount < 1) return WriteWrongArity(request, writer);
            var keys = new List<string>(request.ArgCount);
            for (var i = 0; i < request.ArgCount; i++)
            {
                keys.Add(KeyOf(request, i));
            }

            // Existence is counted before the touch, and a touch failure only gets logged, so the
            // count is always returned.
            var alive = 0;
            foreach (var key in keys)
            {
                if (_gateway.Contains(key)) alive++;
            }

            try
            {
                _gateway.Touch(keys);
            }
            catch (Exception exception)
            {
                RespLog.Detail(nameof(RespCommandDispatcher) + ".Touch", exception.Message);
            }

            writer.WriteInteger(alive);
            return RespCommandOutcome.Continue;
        }

        private RespCommandOutcome MGet(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount < 1) return WriteWrongArity(request, writer);

            var keys = new string[request.ArgCount];
            for (var i = 0; i < request.ArgCount; i++)
            {
                keys[i] = KeyOf(request, i);
            }

            // One bulk fetch rather than a read per key.
            var values = _gateway.GetBulk(keys, out var entryTypes);

            writer.WriteArrayHeader(values.Length);
            for (var i = 0; i < values.Length; i++)
            {
                // A counter is answered as its number, the same way GET answers
                // one.
                if (entryTypes[i] == EntryType.CounterValue)
                {
                    // A null becomes a RESP null in its own slot, not a short
                    // reply.
                    writer.WriteBulkString(CounterText(keys[i]));
                    continue;
                }
                if (IsCollectionType(entryTypes[i]))
                {
                    // MGET has no way to say "this key is the wrong type", so a
                    // collection answers nil in its slot.
                    writer.WriteNull();
                    continue;
                }
                writer.WriteBulkString(values[i]);
            }
            return RespCommandOutcome.Continue;
        }

        private RespCommandOutcome MSet(RespRequest request, RespWriter writer)
        {
            // MSET needs key and value pairs: an even argument count of at least 2.
            if (request.ArgCount < 2 || request.ArgCount % 2 != 0)
            {
                return WriteWrongArity(request, writer);
            }

            // Pairs are written one by one, so a failure partway leaves the earlier pairs stored.
            for (var i = 0; i < request.ArgCount; i += 2)
            {
                // Set, not AddBulk - MSET overwrites keys that already
                // exist.
                _gateway.Set(KeyOf(request, i), request.GetArg(i + 1), null);
            }

            writer.WriteSimpleString("OK");
            return RespCommandOutcome.Continue;
        }

        // NCache has one database per cache name, so FLUSHDB and FLUSHALL mean the
        // same thing here: an empty cache. ASYNC and SYNC are accepted and
        // both clear at once.
        private RespCommandOutcome Flush(RespRequest request, RespWriter writer)
        {
            // At most one argument is accepted, and it must be ASYNC or SYNC.
            if (request.ArgCount > 1)
            {
                return WriteSyntaxError(writer);
            }
            if (request.ArgCount == 1 && !request.ArgEquals(0, "ASYNC") && !request.ArgEquals(0, "SYNC"))
            {
                return WriteSyntaxError(writer);
            }

            var name = (request.Name ?? "FLUSHDB").ToUpperInvariant();
            RespLog.Critical(nameof(RespCommandDispatcher) + ".Flush",
                name + " on cache '" + _cacheName + "': clearing every key. This is cluster-wide.");
            _gateway.Clear();

            writer.WriteSimpleString("OK");
            return RespCommandOutcome.Continue;
        }

        // The Redis name of the type the cache holds under this key: "stream" for a
        // list that backs a stream, "list" for other lists and queues, "set", "hash",
        // and "string" for everything else, counters included.
        private string RedisTypeName(string key, EntryType type)
        {
            switch (type)
            {
                case EntryType.CounterValue: return "string";
                // Streams are stored as lists, so only the stream store can tell the two apart.
                case EntryType.ListValue: return _streams.IsStream(key) ? "stream" : "list";
                case EntryType.QueueValue: return "list";
                case EntryType.SetValue: return "set";
                case EntryType.DictionaryValue: return "hash";
                default: return "string";
            }
        }

        private RespCommandOutcome Type(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount != 1) return WriteWrongArity(request, writer);
            var key = KeyOf(request, 0);
            var entryType = _gateway.GetEntryType(key);
            writer.WriteSimpleString(
                !entryType.HasValue ? "none" : RedisTypeName(key, entryType.Value));
            return RespCommandOutcome.Continue;
        }

        // True for the list, queue, set and dictionary entry types.
        private static bool IsCollectionType(EntryType? type) => type.HasValue && type.Value is EntryType.ListValue or EntryType.QueueValue or EntryType.SetValue or EntryType.DictionaryValue;

        // Decides whether an EXPIRE variant's requested deadline should be
        // applied at all, given the key's current remaining time-to-live and
        // the option the client passed. GT and LT compare the new
        // deadline against the key's current one.
        private bool ExpiryConditionHolds(string key, string condition, System.DateTime deadline)
        {
            var remaining = _gateway.GetTtlMilliseconds(key);
            // A result of -2 means the key is missing, and no condition applies to a missing key.
            if (remaining == -2)
            {
                return false;
            }

            // A negative remaining time here means the key has no deadline.
            var set = remaining >= 0;
            switch (condition)
            {
                case "NX":
                    return !set;
                case "XX":
                    return set;
                case "GT":
                    // A key with no deadline at all counts as one that never
                    // expires, so no finite deadline is ever greater than that.
                    if (!set)
                    {
                        return false;
                    }
                    // The current deadline is rebuilt as now plus the remaining time. For example,
                    // 5000 ms left makes a new deadline 10 s away count as greater.
                    return deadline > System.DateTime.UtcNow.AddMilliseconds(remaining);
                case "LT":
                    // Same rule from the other side: any deadline is less than a
                    // key that never expires at all.
                    if (!set)
                    {
                        return true;
                    }
                    return deadline < System.DateTime.UtcNow.AddMilliseconds(remaining);
                default:
                    return true;
            }
        }

        // Sets a key's deadline, relative to now or as an absolute Unix time, subject
        // to the NX/XX/GT/LT option. Answers 1 when applied, 0 otherwise.
        private RespCommandOutcome Expire(RespRequest request, RespWriter writer, long unitInMilliseconds, bool absolute)
        {
            if (request.ArgCount < 2 || request.ArgCount > 3)
            {
                return WriteWrongArity(request, writer);
            }

            if (!TryParseLong(request.GetArg(1), out var amount))
            {
                return WriteNotAnInteger(writer);
            }

            string condition = null;
            if (request.ArgCount == 3)
            {
                // The option is compared case-insensitively. An unknown option is rejected before
                // the key is touched.
                condition = Encoding.ASCII.GetString(request.GetArg(2) ?? EmptyArgument).ToUpperInvariant();
                if (condition != "NX" && condition != "XX" && condition != "GT" && condition != "LT")
                {
                    writer.WriteError("ERR Unsupported option " + condition);
                    return RespCommandOutcome.Continue;
                }
            }

            var key = KeyOf(request, 0);
            // The multiplication is unchecked, and the absolute forms are measured from the Unix
            // epoch. For example, EXPIREAT 60 lands one minute after the epoch, which is in the
            // past and so deletes the key.
            var deadline = absolute
                ? UnixEpoch.AddMilliseconds(amount * unitInMilliseconds)
                : System.DateTime.UtcNow.AddMilliseconds(amount * unitInMilliseconds);

            // The condition is checked first, so a past deadline that fails NX, XX, GT or LT
            // answers 0 and never deletes.
            if (condition != null && !ExpiryConditionHolds(key, condition, deadline))
            {
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            // Only reached when no condition was given or the condition held.
            if (deadline <= System.DateTime.UtcNow)
            {
                // A deadline that has already passed deletes the key - the same rule
                // GETEX and SET follow.
                writer.WriteInteger(DeleteWhole(key) ? 1 : 0);
                return RespCommandOutcome.Continue;
            }

            var applied = _gateway.ReplaceExpiration(key, deadline);
            if (applied)
            {
                // A stream's backing keys get the same deadline as the stream
                // itself.
                try
                {
                    if (_streams.IsStream(key))
                    {
                        // The stream's own key already has its deadline, so it is skipped here.
                        foreach (var backing in Streams.RespStreamStore.BackingKeys(key))
                        {
                            if (backing != key)
                            {
                                _gateway.ReplaceExpiration(backing, deadline);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    RespLog.Detail(nameof(RespCommandDispatcher) + ".Expire", key + ": " + e.Message);
                }
            }
            else
            {
                // Nothing to apply the expiry to: answered with 0, as Redis does
                // for a missing key.
                RespLog.Detail(nameof(RespCommandDispatcher) + ".Expire",
                    "no key '" + key + "' to set an expiry on.");
            }

            writer.WriteInteger(applied ? 1 : 0);
            return RespCommandOutcome.Continue;
        }

        // Both TTL forms read as Redis does. A key with no deadline is -1 and a missing
        // key -2, neither of which is a number of the requested unit - so those pass
        // through unchanged, and only a genuine deadline is converted. PTTL is the same
        // read at a unit of one. Rounded up, so a deadline 100 ms away is 1
        // second and never the misleading 0 a truncation gives.
        private RespCommandOutcome Ttl(RespRequest request, RespWriter writer, long unitInMilliseconds)
        {
            if (request.ArgCount != 1) return WriteWrongArity(request, writer);
            var remaining = _gateway.GetTtlMilliseconds(KeyOf(request, 0));
            // Sentinels -1 (no deadline) and -2 (missing key) pass through unconverted.
            if (remaining < 0)
            {
                writer.WriteInteger(remaining);
                return RespCommandOutcome.Continue;
            }
            var converted = unitInMilliseconds == 1
                ? remaining
                : (remaining + unitInMilliseconds - 1) / unitInMilliseconds;
            writer.WriteInteger(converted);
            return RespCommandOutcome.Continue;
        }

        private RespCommandOutcome Persist(RespRequest request, RespWriter writer)
        {
            if (request.ArgCount != 1) return WriteWrongArity(request, writer);
            writer.WriteInteger(_gateway.Persist(KeyOf(request, 0)) ? 1 : 0);
            return RespCommandOutcome.Continue;
        }

        private ExpirationHint ExpirationFor(System.DateTime? deadline)
        {
            if (!deadline.HasValue) return null;
            return _gateway.CreateAbsoluteExpiration(deadline.Value);
        }

        private static string KeyOf(RespRequest request, int argIndex)
        {
            // Keys are treated as UTF-8 rather than raw bytes so a Redis key stays
            // recognisable in NCache's own monitors. Bulk string VALUES stay as
            // opaque bytes - that is what makes this usable as a serializer target
            // rather than only for text.
            return Encoding.UTF8.GetString(request.GetArg(argIndex));
        }

        private static bool TryParseLong(byte[] raw, out long value)
        {
            value = 0;
            // A null or empty argument is never a number. Only an optional sign and digits are
            // accepted, with no spaces or thousands separators.
            if (raw == null || raw.Length == 0)
            {
                return false;
            }
            return long.TryParse(Encoding.ASCII.GetString(raw), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        // Points at the command itself rather than echoing the whole line back - a
        // SET of a multi-megabyte value is the common way to reach this error.
        private static RespCommandOutcome WriteWrongArity(RespRequest request, RespWriter writer)
        {
            writer.WriteError("ERR wrong number of arguments for '" + request.Name.ToLowerInvariant() + "' command");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome WriteSyntaxError(RespWriter writer)
        {
            writer.WriteError("ERR syntax error");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome WriteNotAnInteger(RespWriter writer)
        {
            writer.WriteError("ERR value is not an integer or out of range");
            return RespCommandOutcome.Continue;
        }

        // Refuses a relative duration that does not move the key forward at all,
        // instead of letting it resolve to a deadline already in the past and silently
        // removing the key.
        private static RespCommandOutcome WriteInvalidExpire(RespWriter writer, string command)
        {
            writer.WriteError("ERR invalid expire time in '" + command + "' command");
            return RespCommandOutcome.Continue;
        }

        private const string WrongTypeError = "WRONGTYPE Operation against a key holding the wrong kind of value";

        private const long SecondsToMilliseconds = 1000L;

        private static readonly byte[] EmptyArgument = new byte[0];

        private static readonly System.DateTime UnixEpoch = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
    }
}
