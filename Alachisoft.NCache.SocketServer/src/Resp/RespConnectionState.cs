/*
 * Holds the mutable per-client state shared by the connection and the command dispatcher. It
 * covers a process-wide unique Id, client-supplied names, reply-control and authentication flags,
 * and Pub/Sub channel and pattern sets. Byte counters are updated atomically, and the remote
 * endpoint text is parsed lazily into an address and port. That parsed data feeds CacheClientId
 * and the ClientInfo reported to the cache, and Push forwards frames to whatever target is
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.SocketServer.Resp
{
    internal sealed class RespConnectionState
    {
        /// <summary>
        /// Shared by all instances. Interlocked.Increment gives the first connection Id 1 and never
        /// repeats a value.
        /// </summary>
        private static long _nextId;

        public volatile bool Closed;
        private long _bytesReceived;
        private long _bytesSent;

        private IPAddress _remoteAddress;
        private int _remotePort;
        /// <summary>
        /// Ensures the endpoint string is parsed at most once; later reads return the cached
        /// values.
        /// </summary>
        private bool _remoteParsed;

        public string Name { get; set; } = string.Empty;
        public string LibraryName { get; set; } = string.Empty;
        public string LibraryVersion { get; set; } = string.Empty;
        public bool RepliesEnabled { get; set; } = true;

        public object ClientSync { get; } = new object();

        /// <summary>
        /// Channel and pattern names are compared case-sensitively. SubscriptionCount and
        /// InSubscriberMode read both sets under SubSync.
        /// </summary>
        public HashSet<string> Channels { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> Patterns { get; } = new HashSet<string>(StringComparer.Ordinal);
        public object SubSync { get; } = new object();

        public RespConnectionState(string remoteEndPoint)
        {
            Id = Interlocked.Increment(ref _nextId);
            RemoteEndPoint = remoteEndPoint ?? "?";
        }

        public long Id { get; }

        public string RemoteEndPoint { get; }

        public bool IsPeerConnection { get; set; }

        public bool SkipNextReply { get; set; }

        public bool ForceReplyThisCommand { get; set; }

        public bool Authenticated { get; set; }

        public string AuthenticatedUser { get; set; }

        public bool ClientRegistered { get; set; }

        public long BytesReceived { get { return Interlocked.Read(ref _bytesReceived); } }

        public long BytesSent { get { return Interlocked.Read(ref _bytesSent); } }

        public void AddReceived(int count)
        {
            Interlocked.Add(ref _bytesReceived, count);
        }

        public void AddSent(int count)
        {
            Interlocked.Add(ref _bytesSent, count);
        }

        public IPAddress RemoteAddress
        {
            get
            {
                ParseRemote();
                return _remoteAddress;
            }
        }

        public int RemotePort
        {
            get
            {
                ParseRemote();
                return _remotePort;
            }
        }

        private void ParseRemote()
        {
            if (_remoteParsed)
            {
                return;
            }

            IPEndPoint parsed;
            if (IPEndPoint.TryParse(RemoteEndPoint, out parsed))
            {
                _remoteAddress = parsed.Address;
                _remotePort = parsed.Port;
            }
            else
            {
                _remoteAddress = IPAddress.None;
            }

            _remoteParsed = true;
        }

        public string CacheClientId
        {
            get { return "RESP-" + Id + ":" + RemoteAddress + ":" + RemotePort; }
        }

        public ClientInfo CacheClientInfo { get; set; }

        /// <summary>
        /// Each call builds a new ClientInfo. The remote port is reported as ProcessID and the
        /// address text as MachineName, and AppName falls back to "RESP Client" when no library
        /// name was given.
        /// </summary>
        public ClientInfo BuildClientInfo()
        {
            return new ClientInfo
            {
                ClientID = CacheClientId,
                AppName = string.IsNullOrEmpty(LibraryName) ? "RESP Client" : LibraryName,
                IPAddress = RemoteAddress,
                MachineName = RemoteAddress.ToString(),
                ProcessID = RemotePort,
                Status = ConnectivityStatus.Connected,
                ClientVersion = 5300
            };
        }

        public int SubscriptionCount
        {
            get
            {
                lock (SubSync)
                {
                    return Channels.Count + Patterns.Count;
                }
            }
        }

        public bool InSubscriberMode
        {
            get
            {
                lock (SubSync)
                {
                    return Channels.Count > 0 || Patterns.Count > 0;
                }
            }
        }

        public IRespPushTarget PushTarget { get; set; }

        /// <summary>
        /// Returns false when no push target is attached; otherwise it returns the target's own
        /// result.
        /// </summary>
        public bool Push(byte[] frame)
        {
            IRespPushTarget target = PushTarget;
            return target != null && target.Push(frame);
        }
    }
}
