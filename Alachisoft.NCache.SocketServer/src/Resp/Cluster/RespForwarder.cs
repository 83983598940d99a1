using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.Cluster
{
    internal sealed class RespForwarder
    {
        private const string Module = "RespForwarder";

        /// <summary>
        /// Read once when the type is first used; only the exact value "1" disables forwarding.
        /// </summary>
        internal static readonly bool ForwardingDisabled =
            Environment.GetEnvironmentVariable("NCACHE_RESP_FORWARD_DISABLED") == "1";

        // Last time an inbound fallback was reported per peer. TryForward fires on every command for a
        // foreign key while authentication is off or mismatched, and the reason never changes within a
        // peer's lifetime, so this is the difference between an occasional warning and a log line per
        // request.
        private static readonly ConcurrentDictionary<string, long> AuthFallbackReported =
            new ConcurrentDictionary<string, long>(StringComparer.Ordinal);

        private enum KeyShape
        {
            None,
            Single,
            AllArgsAreKeys,
            KeyValuePairs,
            OneSlot
        }

        private readonly RespCacheGateway _gateway;
        private readonly RespPeerPool _peers;
        private readonly Func<string, byte[]> _mgetValue;

        /// <param name="gateway">The local cache surface.</param>
        /// <param name="peers">Connections to the other nodes.</param>
        /// <param name="mgetValue">Value lookup for MGET sub-keys served locally.</param>
        public RespForwarder(RespCacheGateway gateway, RespPeerPool peers, Func<string, byte[]> mgetValue)
        {
            _gateway = gateway;
            _peers = peers;
            _mgetValue = mgetValue;
        }

        /// <summary>
        /// Forwards the request when any of its keys is owned remotely.
        /// Returns false, with nothing written, when every key belongs to this node so the caller can
        /// process it locally;
        /// returns true once a reply has been written (a peer's, or an error if the peer was unreachable).
        /// A command spanning nodes is not a failure: each remote sub-key is forwarded on its own, and the
        /// per-key replies are composed back into the single reply a local command would give, at the
        /// cost of it no longer being one atomic cache operation.
        /// </summary>
        public bool TryForward(RespRequest request, RespWriter writer, RespConnectionState state)
        {
            // Already a peer call. Forwarding it again could loop if two nodes briefly disagree about
            // ownership.
            if (state.IsPeerConnection)
            {
                return false;
            }

            if (ForwardingDisabled)
            {
                return false;
            }

            // Cross-slot is a property of the requested keys, not of where their data currently lives, so
            // it is enforced before any forwarding fan-out rather than after it.
            if (RedisKeyHash.Enabled && IsMultiKey(Shape(request.Name)))
            {
                List<string> keys = RespKeySpec.KeysOf(request);
                if (keys != null && keys.Count > 1 && !RespKeySpec.SameSlot(keys))
                {
                    RespLog.Detail("RespForwarder.CrossSlot",
                        request.Name + " spans slots: " + string.Join(", ", keys.ToArray()));
                    writer.WriteError("CROSSSLOT Keys in request don't hash to the same slot");
                    return true;
                }
            }

            // Self-test counts as partitioned so that the forwarding paths run on a single node.
            bool partitioned = _gateway.IsPartitioned || RespClusterRouter.SelfTestEnabled;

            if (!partitioned)
            {
                return false;
            }

            try
            {
                switch (Shape(request.Name))
                {
                    case KeyShape.None:
                        return false;

                    case KeyShape.Single:
                        return ForwardSingle(request, writer);

                    case KeyShape.OneSlot:
                        return ForwardOneSlot(request, writer);

                    // With cluster commands enabled, multi-key commands are answered by a single
                    // MOVED or a single forward; otherwise each key is routed on its own.
                    case KeyShape.AllArgsAreKeys:
                        // Cluster mode handles a multi-key command by the one slot its keys hash to, in a
                        // single hop. Without it a foreign key is fanned out one key at a time.
                        if (RespClusterCommands.Enabled)
                        {
                            return ForwardOneSlot(request, writer);
                        }
                        return ForwardPerKey(request, writer, everyArgIsKey: true);

                    case KeyShape.KeyValuePairs:
                        if (RespClusterCommands.Enabled)
                        {
                            return ForwardOneSlot(request, writer);
                        }
                        return ForwardPerKey(request, writer, everyArgIsKey: false);
                }

                return false;
            }
            catch (RespPeerUnavailableException e) when (e.IsAuthFailure)
            {
                // The owner cannot be reached for a reason that has nothing to do with the key: this node
                // has no credential for its peer connection. The command is served locally instead of
                // handing the client an error for data the cluster holds.
                NoteAuthFallback(e);
                return false;
            }
            catch (RespPeerUnavailableException e)
            {
                // A peer is unreachable or refused the connection. TRYAGAIN -- the reply a hash slot
                // mid-migration gets -- tells the client to retry.
                RespLog.Error("RespForwarder.TryForward", request.Name + ": " + e.Message);
                writer.WriteError("TRYAGAIN " + e.Message);
                return true;
            }
            catch (Exception e)
            {
                RespLog.Error("RespForwarder.TryForward", "forwarding " + request.Name + " failed. " + e);
                writer.WriteError("TRYAGAIN could not reach the node that owns this key");
                return true;
            }
        }

        /// <summary>
        /// Forwarding for a command whose keys all hash to one slot: ask the node that owns that slot once
        /// and return its reply or, when cluster mode is on and that node is not us, refuse with MOVED so
        /// the client balances by hash slot.
        /// </summary>
        private bool ForwardOneSlot(RespRequest request, RespWriter writer)
        {
            List<string> keys = RespKeySpec.KeysOf(request);
            if (keys == null || keys.Count == 0)
            {
                // Without keys there is nothing to route, so the command runs locally.
                return false;
            }

            // Cross-slot is always an error, in cluster mode and outside it alike, so it is decided before
            // any routing.
            if (!RespKeySpec.SameSlot(keys))
            {
                RespLog.Detail("RespForwarder.CrossSlot",
                    request.Name + " spans slots: " + string.Join(", ", keys.ToArray()));
                writer.WriteError("CROSSSLOT Keys in request don't hash to the same slot");
                return true;
            }

            // All keys share one slot, so the owner of the first key decides the route for every
            // key.
            RespRoute route = _gateway.RouteFor(keys[0]);
            if (route.IsLocal)
            {
                return false;
            }

            if (RespClusterCommands.Enabled)
            {
                RespAnnounce.Resolve(route.Host, route.Port, out string hostToAnnounce,
                                     out int announcedPort);
                RespLog.Detail("RespForwarder.Moved", request.Name + " '" + keys[0] + "' -> MOVED " + hostToAnnounce + ":" + announcedPort);
                // The MOVED reply reads "MOVED slot host:port" and uses the announced address, the
                // same one CLUSTER SLOTS reports.
                writer.WriteError("MOVED " + RedisKeyHash.GetSlot(keys[0]) + " " + hostToAnnounce + ":" + announcedPort);
                return true;
            }

            RespLog.Detail("RespForwarder.OneSlot", request.Name + " -> " + route.Endpoint);
            writer.WriteRaw(_peers.Forward(route, request));
            return true;
        }

        // -- single key ------------------------------------------------------------------------------------

        /// <summary>
        /// When the key is remote and cluster mode is on, answer MOVED instead of forwarding.
        /// Otherwise the request is forwarded transparently to the owner.
        /// </summary>
        private bool ForwardSingle(RespRequest request, RespWriter writer)
        {
            // A command with no key argument is left to local handling, which reports the error.
            if (request.ArgCount < 1)
            {
                return false;
            }

            string key = Text(request.GetArg(0));
            RespRoute route = _gateway.RouteFor(key);
            if (route.IsLocal)
            {
                return false;
            }

            if (RespClusterCommands.Enabled)
            {
                RespAnnounce.Resolve(route.Host, route.Port, out string hostToAnnounce,
                                     out int announcedPort);
                RespLog.Detail("RespForwarder.Moved", request.Name + " '" + key + "' -> MOVED " + hostToAnnounce + ":" + announcedPort);
                writer.WriteError("MOVED " + RedisKeyHash.GetSlot(key) + " " + hostToAnnounce + ":" + announcedPort);
                return true;
            }

            RespLog.Detail("RespForwarder.Single", request.Name + " '" + key + "' -> " + route.Endpoint);
            writer.WriteRaw(_peers.Forward(route, request));
            return true;
        }

        // -- multi key -------------------------------------------------------------------------------------

        private bool ForwardPerKey(RespRequest request, RespWriter writer, bool everyArgIsKey)
        {
            int stride = everyArgIsKey ? 1 : 2;
            // Key/value commands need an even argument count; odd or too-short requests go to
            // local handling to be rejected there.
            if (request.ArgCount < stride || (!everyArgIsKey && request.ArgCount % 2 != 0))
            {
                return false;
            }

            var keys = new List<string>();
            var routes = new List<RespRoute>();
            bool anyRemote = false;

            for (int i = 0; i < request.ArgCount; i += stride)
            {
                string key = Text(request.GetArg(i));
                RespRoute route = _gateway.RouteFor(key);
                keys.Add(key);
                routes.Add(route);
                if (!route.IsLocal)
                {
                    anyRemote = true;
                }
            }

            if (!anyRemote)
            {
                return false;
            }

            RespLog.Detail("RespForwarder.MultiKey", request.Name + " spans nodes; " + keys.Count + " key(s) fanned out");

            // Commands outside this list return false even when some keys are remote, and are then
            // served locally.
            switch (request.Name)
            {
                case "MGET":
                    return FanOutMGet(request, writer, routes);

                case "MSET":
                    return FanOutMSet(request, writer, routes);

                case "DEL":
                case "UNLINK":
                case "TOUCH":
                case "EXISTS":
                    return FanOutCounted(request, writer, routes);

                default:
                    return false;
            }
        }

        /// <summary>
        /// MGET returns one bulk string per key. Replies are collected by the position of the key in the
        /// request, because Redis replies to MGET in request order. A remote key whose owner cannot be
        /// asked is read locally instead.
        /// </summary>
        private bool FanOutMGet(RespRequest request, RespWriter writer, List<RespRoute> routes)
        {
            var replies = new byte[routes.Count][];

            for (int i = 0; i < routes.Count; i++)
            {
                byte[] key = request.GetArg(i);
                // A null reply means either the key is local or the peer's credentials failed;
                // both read the value locally.
                byte[] reply = routes[i].IsLocal ? null : ForwardOrFallBack(routes[i], Single("MGET", key));

                if (reply == null)
                {
                    var local = new RespWriter();
                    local.WriteBulkString(_mgetValue(Text(key)));
                    replies[i] = local.ToArray();
                    continue;
                }

                // The first error aborts the whole MGET; earlier sub-replies are discarded.
                if (IsError(reply))
                {
                    writer.WriteRaw(reply);
                    return true;
                }

                // Each remote key is sent as a one-key MGET, so the array header is stripped to
                // leave the single element.
                replies[i] = FirstElement(reply);
            }

            writer.WriteArrayHeader(replies.Length);
            foreach (byte[] reply in replies)
            {
                writer.WriteRaw(reply);
            }
            return true;
        }

        private bool FanOutMSet(RespRequest request, RespWriter writer, List<RespRoute> routes)
        {
            for (int i = 0; i < routes.Count; i++)
            {
                byte[] key = request.GetArg(i * 2);
                byte[] value = request.GetArg(i * 2 + 1);
                byte[] reply = routes[i].IsLocal ? null : ForwardOrFallBack(routes[i], Pair("SET", key, value));

                if (reply == null)
                {
                    // Local keys are written as they are reached. A later remote error returns
                    // that error while earlier keys stay set.
                    _gateway.Set(Text(key), value, null);
                }
                else if (IsError(reply))
                {
                    writer.WriteRaw(reply);
                    return true;
                }
            }

            writer.WriteSimpleString("OK");
            return true;
        }

        private bool FanOutCounted(RespRequest request, RespWriter writer, List<RespRoute> routes)
        {
            long count = 0;

            for (int i = 0; i < routes.Count; i++)
            {
                byte[] raw = request.GetArg(i);
                string key = Text(raw);
                byte[] reply = routes[i].IsLocal ? null : ForwardOrFallBack(routes[i], Single(request.Name, raw));

                if (reply == null)
                {
                    // EXISTS and TOUCH count a key present here; DEL and UNLINK count it only when
                    // it was actually deleted.
                    bool hit = request.Name == "EXISTS" || request.Name == "TOUCH"
                        ? _gateway.Contains(key)
                        : _gateway.Delete(key);
                    if (hit)
                    {
                        count++;
                    }
                    continue;
                }

                if (IsError(reply))
                {
                    writer.WriteRaw(reply);
                    return true;
                }

                // Integer replies are summed, so a key named twice in EXISTS counts twice, as in
                // Redis.
                count += ParseInteger(reply);
            }

            writer.WriteInteger(count);
            return true;
        }

        private static RespForwarder.KeyShape Shape(string command)
        {
            switch (RespKeySpec.ShapeOf(command))
            {
                case RespKeySpec.Shape.Single:
                    return KeyShape.Single;

                case RespKeySpec.Shape.AllArgsAreKeys:
                    return KeyShape.AllArgsAreKeys;

                case RespKeySpec.Shape.KeyValuePairs:
                    return KeyShape.KeyValuePairs;

                case RespKeySpec.Shape.OneSlot:
                    return KeyShape.OneSlot;

                default:
                    return KeyShape.None;
            }
        }

        private static bool IsMultiKey(KeyShape shape)
        {
            return shape == KeyShape.OneSlot || shape == KeyShape.AllArgsAreKeys || shape == KeyShape.KeyValuePairs;
        }

        // -- helpers ---------------------------------------------------------------------------------------

        private static RespRequest Single(string command, byte[] key)
        {
            return new RespRequest(new[] { Encoding.ASCII.GetBytes(command), key });
        }

        private static RespRequest Pair(string command, byte[] key, byte[] value)
        {
            return new RespRequest(new[] { Encoding.ASCII.GetBytes(command), key, value });
        }

        /// <summary>
        /// A RESP key is the raw bytes a client sent; it is decoded as UTF8 for routing and for local
        /// cache lookups.
        /// </summary>
        private static string Text(byte[] raw)
        {
            return raw == null ? string.Empty : Encoding.UTF8.GetString(raw);
        }

        /// <summary>
        /// Strips the array header from an array reply, leaving the element that follows it.
        /// </summary>
        private static byte[] FirstElement(byte[] reply)
        {
            if (reply == null || reply.Length < 4 || reply[0] != (byte)'*')
                return reply;

            // The element starts after the first LF. For "*1\r\n$1\r\na\r\n" the result is
            // "$1\r\na\r\n".
            int header = Array.IndexOf(reply, (byte)'\n');
            if (header < 0 || header + 1 >= reply.Length)
                return reply;

            var element = new byte[reply.Length - header - 1];
            Buffer.BlockCopy(reply, header + 1, element, 0, element.Length);
            return element;
        }

        /// <summary>
        /// A single sub-command's round trip. Returns null when the peer could not be asked because this
        /// node has no credential for it, so the caller serves the key locally instead.
        /// </summary>
        private byte[] ForwardOrFallBack(RespRoute route, RespRequest request)
        {
            try
            {
                return _peers.Forward(route, request);
            }
            catch (RespPeerUnavailableException e) when (e.IsAuthFailure)
            {
                NoteAuthFallback(e);
                return null;
            }
        }

        private static bool IsError(byte[] reply)
        {
            return reply != null && reply.Length > 0 && reply[0] == (byte)'-';
        }

        /// <summary>
        /// Says, at most once every ten minutes per peer, that a forward was withheld because this node
        /// holds no credential with which to authenticate its outbound peer connection -- and that it is
        /// now being served locally instead, which is silent on its own.
        /// </summary>
        private static void NoteAuthFallback(RespPeerUnavailableException e)
        {
            long now = DateTime.UtcNow.Ticks;
            // A new endpoint starts at zero, so its first failure is always logged.
            long last = AuthFallbackReported.GetOrAdd(e.Endpoint, 0L);

            if (now - last < TimeSpan.TicksPerMinute * 10)
            {
                return;
            }

            // TryUpdate succeeds for only one of several concurrent callers that saw the same last
            // value, so each window produces a single warning.
            if (!AuthFallbackReported.TryUpdate(e.Endpoint, now, last))
            {
                return;
            }

            RespLog.Warn("RespForwarder.AuthFallback", e.Message +
                " Commands for keys it owns are served through NCache's cluster channel instead of being" +
                " forwarded, which costs an internal hop but answers correctly.");
        }

        private static long ParseInteger(byte[] reply)
        {
            // Only an integer reply is counted; anything else counts as zero.
            if (reply == null || reply.Length < 4 || reply[0] != (byte)':')
            {
                return 0;
            }

            long value = 0;
            bool negative = false;
            int i = 1;

            // The length check above guarantees index 1 exists.
            if (reply[i] == (byte)'-')
            {
                negative = true;
                i++;
            }

            while (i < reply.Length && reply[i] != (byte)'\r')
            {
                byte b = reply[i];
                if (b < (byte)'0' || b > (byte)'9')
                {
                    return 0;
                }
                // Any non-digit before CR makes the whole reply count as zero; there is no
                // overflow check.
                value = (value * 10) + (b - (byte)'0');
                i++;
            }

            return negative ? -value : value;
        }
    }
}
