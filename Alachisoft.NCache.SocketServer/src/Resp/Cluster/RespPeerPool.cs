using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.Cluster
{
    /// <summary>
    /// Idle node-to-node links, keyed by endpoint. Forwarding checks one out, runs a command and checks
    /// it back in - so a link serves many client commands in turn rather than each one paying a
    /// handshake.
    /// <para>
    /// A link that fails mid-command is disposed, not returned: its stream may hold a reply half-read,
    /// and reusing it would hand the next client somebody else's answer. A pooled link that closes
    /// before any reply is read is retried once on a fresh link, because a pooled link can be idle
    /// long enough that the peer closed it.
    /// </para>
    /// </summary>
    internal sealed class RespPeerPool : IDisposable
    {
        private const string Module = "RespPeerPool";

        private readonly int _connectTimeoutMs;
        private readonly int _receiveTimeoutMs;
        private volatile bool _disposed;
        private readonly ConcurrentDictionary<string, ConcurrentBag<RespPeerLink>> _idle =
            new ConcurrentDictionary<string, ConcurrentBag<RespPeerLink>>();

        public RespPeerPool(int connectTimeoutMs = 5000, int receiveTimeoutMs = 15000)
        {
            _connectTimeoutMs = connectTimeoutMs;
            _receiveTimeoutMs = receiveTimeoutMs;
        }

        public byte[] Forward(RespRoute route, RespRequest request)
        {
            if (_disposed)
            {
                throw new RespPeerUnavailableException(route.Endpoint, "listener is shutting down");
            }

            bool fresh;
            // fresh records whether the link was just opened. Only a pooled link is retried after
            // a lost connection.
            RespPeerLink link = Rent(route, out fresh);

            byte[] reply;
            try
            {
                reply = Run(route, link, request);
            }
            catch (RespPeerUnavailableException ex) when (!fresh && ex.IsConnectionLost)
            {
                RespLog.Detail(
                    Module + ".Forward",
                    route.Endpoint + " dropped a pooled link (" + ex.Message + "); retrying on a fresh one.");

                // An idle link can have been closed by the peer. Retry once, fresh, but only when the
                // link closed before any reply was read.
                DropIdle(route);
                // The retry is not guarded, so a second failure reaches the caller.
                link = RespPeerLink.Connect(route, _connectTimeoutMs, _receiveTimeoutMs);
                fresh = true;
                reply = Run(route, link, request);
            }

            if (IsNoAuth(reply))
            {
                // The peer considers this link logged out. A pooled link is replaced by a fresh one,
                // which logs in again before it is used.
                if (!fresh)
                {
                    RespLog.Detail(
                        Module + ".Forward",
                        route.Endpoint + " answered NOAUTH on a pooled link; reconnecting to log in again.");

                    DropIdle(route);
                    link = RespPeerLink.Connect(route, _connectTimeoutMs, _receiveTimeoutMs);
                    // Run already disposed the link that answered NOAUTH, so this replacement logs
                    // in from scratch.
                    reply = Run(route, link, request);

                    if (!IsNoAuth(reply))
                    {
                        return reply;
                    }
                }

                // NOAUTH on a fresh link, or twice in a row, means the login itself does not work.
                // Idle links for this node would fail in the same way.
                DropIdle(route);
                throw new RespPeerUnavailableException(route.Endpoint,
                    "peer requires authentication and refused this node's login", authFailure: true);
            }

            return reply;
        }

        private byte[] Run(RespRoute route, RespPeerLink link, RespRequest request)
        {
            bool reusable = false;
            try
            {
                byte[] reply = link.Execute(request);
                // A NOAUTH link is disposed instead of pooled. Exceptions also leave reusable
                // false, so a failed link is never returned.
                reusable = !IsNoAuth(reply);
                return reply;
            }
            finally
            {
                if (reusable)
                {
                    Return(route, link);
                }
                else
                {
                    link.Dispose();
                }
            }
        }

        private static bool IsNoAuth(byte[] reply)
        {
            // This checks for the "-NOAUTH" prefix on the raw reply. Shorter replies cannot match.
            return reply != null && reply.Length >= 7 && reply[0] == (byte)'-'
                   && reply[1] == (byte)'N' && reply[2] == (byte)'O' && reply[3] == (byte)'A'
                   && reply[4] == (byte)'U' && reply[5] == (byte)'T' && reply[6] == (byte)'H';
        }

        /// <summary>
        /// Close every idle link held for a node, so the next command opens a fresh one.
        /// </summary>
        private void DropIdle(RespRoute route)
        {
            ConcurrentBag<RespPeerLink> bag;
            if (!_idle.TryGetValue(route.Endpoint, out bag))
            {
                return;
            }

            RespPeerLink stale;
            // TryTake drains the bag in place, so links another thread adds at the same moment may
            // survive.
            while (bag.TryTake(out stale))
            {
                try
                {
                    stale.Dispose();
                }
                catch
                {
                }
            }
        }

        private RespPeerLink Rent(RespRoute route, out bool fresh)
        {
            ConcurrentBag<RespPeerLink> bag = _idle.GetOrAdd(route.Endpoint, _ => new ConcurrentBag<RespPeerLink>());
            RespPeerLink link;
            while (bag.TryTake(out link))
            {
                // Idle links the peer has closed are discarded until a live one is found. If none
                // is found, a new link is opened.
                if (link.IsUsable)
                {
                    fresh = false;
                    return link;
                }
                link.Dispose();
            }

            fresh = true;
            return RespPeerLink.Connect(route, _connectTimeoutMs, _receiveTimeoutMs);
        }

        private void Return(RespRoute route, RespPeerLink link)
        {
            // A link checked in after Dispose has started is closed, so it never lands in a pool
            // that is being emptied.
            if (_disposed || !link.IsUsable)
            {
                link.Dispose();
                return;
            }

            _idle.GetOrAdd(route.Endpoint, _ => new ConcurrentBag<RespPeerLink>()).Add(link);
        }

        public void Dispose()
        {
            // This is set before draining, so Return stops adding links while the bags are being
            // emptied.
            _disposed = true;
            foreach (ConcurrentBag<RespPeerLink> bag in _idle.Values)
            {
                RespPeerLink link;
                while (bag.TryTake(out link))
                {
                    try
                    {
                        link.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            _idle.Clear();
            RespLog.Detail(Module + ".Dispose", "peer connections closed.");
        }
    }

    /// <summary>A peer that could not be reached or did not answer.</summary>
    internal sealed class RespPeerUnavailableException : Exception
    {
        public RespPeerUnavailableException(string endpoint, string reason,
            bool authFailure = false, bool connectionLost = false)
            : base("node " + endpoint + " is unreachable: " + reason)
        {
            Endpoint = endpoint;
            IsAuthFailure = authFailure;
            IsConnectionLost = connectionLost;
        }
        public string Endpoint { get; }
        /// <summary>Whether this node's own login is what the peer refused, as opposed to the link dropping.</summary>
        public bool IsAuthFailure { get; }
        /// <summary>
        /// Whether the link closed before any reply had been read. This is the one failure that is
        /// retried: once a reply has started arriving the command may already have been applied, and
        /// retrying an INCR on the back of a lost answer would apply it twice.
        /// </summary>
        public bool IsConnectionLost { get; }
    }
}
