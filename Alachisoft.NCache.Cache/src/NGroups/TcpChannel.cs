using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NGroups.Blocks;
using Alachisoft.NGroups.Util;
using TimeoutException = Alachisoft.NCache.Runtime.Exceptions.TimeoutException;

namespace Alachisoft.NGroups
{
    /// <summary>Answers the calls other members make on this one.</summary>
    public interface IRequestHandler
    {
        object HandleRequest(Address src, object request);
    }

    /// <summary>
    /// The group of a clustered cache over TCP. A member listens on its own address and dials the
    /// cache's configured servers; every pair of members shares one connection (when both dial at
    /// once, the one dialed by the lower address stays). The view is this member and every member it
    /// has a live connection to, oldest first (by start, then address); the first is the coordinator. A lost connection
    /// is a member that left. Calls carry their request and reply with the compact formatter.
    /// </summary>
    public class TcpChannel : IDisposable
    {
        private const byte Hello = 1, Request = 2, Reply = 3, Failure = 4, OneWay = 5, Probe = 6;

        private readonly string _groupName;
        private readonly Address _localAddress;
        private readonly List<Address> _initialHosts;
        private readonly IRequestHandler _handler;
        private readonly ConcurrentDictionary<Address, Connection> _connections = new ConcurrentDictionary<Address, Connection>();
        private TcpListener _listener;
        private long _lastRequestId;
        private volatile bool _closed;
        private readonly object _identity;
        private long _startedAt = DateTime.UtcNow.Ticks;
        private readonly ConcurrentDictionary<Address, long> _peerStartedAt = new ConcurrentDictionary<Address, long>();
        private readonly object _leaves = new object();

        public TcpChannel(string groupName, Address localAddress, IEnumerable<Address> initialHosts, IRequestHandler handler)
            : this(groupName, localAddress, initialHosts, handler, null)
        {
        }

        /// <summary><paramref name="identity"/>: what this member tells the others when it joins.</summary>
        public TcpChannel(string groupName, Address localAddress, IEnumerable<Address> initialHosts, IRequestHandler handler, object identity)
        {
            _identity = identity;
            _groupName = groupName;
            _localAddress = localAddress;
            _initialHosts = new List<Address>(initialHosts);
            _handler = handler;
        }

        /// <summary>A member joined, with the identity it sent.</summary>
        public event Action<Address, object> MemberJoined;

        public event Action<Address, object> MemberLeft;

        /// <summary>Told of each frame sent to or read from a member: its size in bytes and the milliseconds its socket write or read took.</summary>
        public Action<int, double> FrameSent, FrameReceived;

        public Address LocalAddress => _localAddress;

        /// <summary>Answers the calls of a process that is not a member (a probe): what the cluster-split manager answers. Probes are refused while none is set.</summary>
        public IRequestHandler ProbeHandler { get; set; }

        /// <summary>
        /// Calls the member listening on <paramref name="host"/> without joining its group, over a
        /// connection of its own, and returns its reply.
        /// </summary>
        /// <exception cref="TimeoutException">No reply within <paramref name="timeout"/> milliseconds.</exception>
        public static object Call(Address host, string groupName, object request, long timeout)
        {
            using (TcpClient client = new TcpClient())
            {
                if (!client.ConnectAsync(host.IpAddress, host.Port).Wait(TimeSpan.FromMilliseconds(timeout)))
                    throw new TimeoutException("No connection to " + host + " within " + timeout + " ms.");
                client.ReceiveTimeout = client.SendTimeout = (int)timeout;
                NetworkStream stream = client.GetStream();
                byte[] frame = Frame(Probe, 1, new object[] { groupName, request });
                stream.Write(frame, 0, frame.Length);
                byte[] header = new byte[13];
                try
                {
                    stream.ReadExactly(header, 0, 13);
                }
                catch (IOException e) when (e.InnerException is SocketException s && s.SocketErrorCode == SocketError.TimedOut)
                {
                    throw new TimeoutException("No reply from " + host + " within " + timeout + " ms.");
                }
                byte[] body = new byte[BitConverter.ToInt32(header, 0)];
                stream.ReadExactly(body, 0, body.Length);
                object reply = CompactBinaryFormatter.FromByteBuffer(body, null);
                if (header[4] == Failure) throw new Exception((string)reply);
                return reply;
            }
        }

        private static byte[] Frame(byte kind, long requestId, object payload)
        {
            byte[] body = CompactBinaryFormatter.ToByteBuffer(payload, null);
            byte[] frame = new byte[13 + body.Length];
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), body.Length);
            frame[4] = kind;
            BitConverter.TryWriteBytes(new Span<byte>(frame, 5, 8), requestId);
            body.CopyTo(frame, 13);
            return frame;
        }

        public List<Address> Members
        {
            get
            {
                List<Address> members = new List<Address>(_connections.Keys) { _localAddress };
                members.Sort((a, b) => StartedAt(a) != StartedAt(b) ? StartedAt(a).CompareTo(StartedAt(b)) : a.CompareTo(b));
                return members;
            }
        }

        private long StartedAt(Address member) => member.Equals(_localAddress) ? _startedAt : _peerStartedAt.GetValueOrDefault(member);

        public Address Coordinator => Members[0];

        public bool IsCoordinator => _localAddress.Equals(Coordinator);

        /// <summary>Starts listening and joins every configured server that answers.</summary>
        public void Connect()
        {
            _listener = new TcpListener(_localAddress.IpAddress, _localAddress.Port);
            _listener.Start();
            // A member's start is when it listens: one that starts later reaches it when it dials.
            _startedAt = DateTime.UtcNow.Ticks;
            Task.Run(AcceptLoop);
            foreach (Address host in _initialHosts)
            {
                if (host.Equals(_localAddress) || _connections.ContainsKey(host)) continue;
                try
                {
                    TcpClient client = new TcpClient(new IPEndPoint(_localAddress.IpAddress, 0));
                    client.Connect(host.IpAddress, host.Port);
                    Connection connection = new Connection(this, client, true);
                    connection.Send(Hello, 0, new object[] { _groupName, _localAddress, _identity, _startedAt });
                    connection.Start();
                    connection.Greeted.Wait(TimeSpan.FromSeconds(5));
                }
                catch (Exception e) when (e is SocketException || e is IOException)
                {
                    // Not running yet, or stopping as it was dialed: it dials this member when it starts.
                }
            }
        }

        public void Disconnect()
        {
            _closed = true;
            _listener?.Stop();
            foreach (Connection connection in _connections.Values) connection.Close();
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>Calls one member and returns its reply.</summary>
        /// <exception cref="Alachisoft.NCache.Runtime.Exceptions.SuspectedException">The member is not in the view or was lost during the call.</exception>
        /// <exception cref="TimeoutException">No reply within <paramref name="timeout"/> milliseconds.</exception>
        public object SendMessage(Address dest, object request, long timeout)
        {
            if (dest.Equals(_localAddress)) return _handler.HandleRequest(_localAddress, request);
            if (!_connections.TryGetValue(dest, out Connection connection))
                throw new Alachisoft.NCache.Runtime.Exceptions.SuspectedException(dest + " is not a member of " + _groupName);
            Task<object> reply = connection.Call(Interlocked.Increment(ref _lastRequestId), request);
            try
            {
                if (!reply.Wait(TimeSpan.FromMilliseconds(timeout)))
                    throw new TimeoutException("No reply from " + dest + " within " + timeout + " ms.");
            }
            catch (AggregateException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return reply.Result;
        }

        /// <summary>Calls the given members at once and waits for the replies <paramref name="mode"/> asks for.</summary>
        public RspList Multicast(IList dests, object request, byte mode, long timeout)
        {
            RspList rsps = new RspList();
            List<Task> pending = new List<Task>();
            foreach (Address dest in dests)
            {
                Rsp rsp = new Rsp(dest);
                rsps.addRsp(rsp);
                if (mode == GroupRequest.GET_NONE && _connections.TryGetValue(dest, out Connection oneWay))
                {
                    oneWay.Send(OneWay, 0, request);
                    continue;
                }
                pending.Add(Task.Run(() =>
                {
                    try
                    {
                        rsp.Value = SendMessage(dest, request, timeout);
                        rsp.Received = true;
                    }
                    catch (Alachisoft.NCache.Runtime.Exceptions.SuspectedException)
                    {
                        rsp.Suspected = true;
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception e)
                    {
                        rsp.Value = e;
                        rsp.Received = true;
                    }
                }));
            }
            int needed = mode == GroupRequest.GET_FIRST ? Math.Min(1, pending.Count)
                : mode == GroupRequest.GET_MAJORITY || mode == GroupRequest.GET_ABS_MAJORITY ? Math.Min(dests.Count / 2 + 1, pending.Count)
                : mode == GroupRequest.GET_NONE ? 0 : pending.Count;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            while (needed > 0 && pending.Count > 0 && DateTime.UtcNow < deadline)
            {
                int done = Task.WaitAny(pending.ToArray(), deadline - DateTime.UtcNow);
                if (done < 0) break;
                pending.RemoveAt(done);
                needed--;
            }
            return rsps;
        }

        /// <summary>Calls every member of the view, this one included.</summary>
        public RspList Broadcast(object request, byte mode, long timeout)
        {
            return Multicast(Members, request, mode, timeout);
        }

        private async Task AcceptLoop()
        {
            while (!_closed)
            {
                try
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    new Connection(this, client, false).Start();
                }
                catch (Exception) when (_closed)
                {
                    return;
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>Keeps one connection per member: of two, the one dialed by the lower address. False for the one closed.</summary>
        private bool Register(Address peer, Connection connection, out bool isNew)
        {
            Connection existing;
            lock (_connections)
            {
                isNew = !_connections.TryGetValue(peer, out existing) || existing.Closed;
                if (!isNew && !connection.DialedByLower(_localAddress, peer))
                {
                    connection.Close();
                    return false;
                }
                _connections[peer] = connection;
            }
            if (!isNew) existing.Close();
            return true;
        }

        private void Unregister(Address peer, object identity, Connection connection)
        {
            // Leaves are reported one at a time, by whichever thread removes the connection, each before the joins that come after it (which wait here).
            lock (_leaves)
                // A member that has left hears no more of the others.
                if (peer != null && ((ICollection<KeyValuePair<Address, Connection>>)_connections).Remove(new KeyValuePair<Address, Connection>(peer, connection)) && !_closed)
                    MemberLeft?.Invoke(peer, identity);
        }

        /// <summary>One TCP connection to a member: frames of length, kind, request id and a formatted payload.</summary>
        private class Connection
        {
            private readonly TcpChannel _channel;
            private readonly TcpClient _client;
            private readonly NetworkStream _stream;
            private readonly bool _dialedByMe;
            private readonly ConcurrentDictionary<long, TaskCompletionSource<object>> _calls = new ConcurrentDictionary<long, TaskCompletionSource<object>>();
            private Address _peer;
            private object _peerIdentity;
            private long _peerStartedAt;

            public Connection(TcpChannel channel, TcpClient client, bool dialedByMe)
            {
                _channel = channel;
                _client = client;
                _client.NoDelay = true;
                _stream = client.GetStream();
                _dialedByMe = dialedByMe;
            }

            public bool Closed { get; private set; }

            /// <summary>Set once both ends have said who they are.</summary>
            public ManualResetEventSlim Greeted { get; } = new ManualResetEventSlim();

            public bool DialedByLower(Address local, Address peer)
            {
                bool localIsLower = local.CompareTo(peer) < 0;
                return _dialedByMe == localIsLower;
            }

            public void Start()
            {
                new Thread(ReadLoop) { IsBackground = true, Name = "TcpChannel.Read" }.Start();
            }

            public Task<object> Call(long requestId, object request)
            {
                TaskCompletionSource<object> reply = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                _calls[requestId] = reply;
                try
                {
                    Send(Request, requestId, request);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // The connection closed as the member left: the call fails as on a lost member.
                    Fail();
                }
                if (Closed) Fail();
                return reply.Task;
            }

            public void Send(byte kind, long requestId, object payload)
            {
                byte[] frame = Frame(kind, requestId, payload);
                long start = System.Diagnostics.Stopwatch.GetTimestamp();
                lock (_stream) _stream.Write(frame, 0, frame.Length);
                _channel.FrameSent?.Invoke(frame.Length, System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            }

            public void Close()
            {
                Closed = true;
                _client.Close();
            }

            private void ReadLoop()
            {
                byte[] header = new byte[13];
                try
                {
                    while (true)
                    {
                        _stream.ReadExactly(header, 0, 13);
                        byte[] body = new byte[BitConverter.ToInt32(header, 0)];
                        long start = System.Diagnostics.Stopwatch.GetTimestamp();
                        _stream.ReadExactly(body, 0, body.Length);
                        _channel.FrameReceived?.Invoke(13 + body.Length, System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                        long requestId = BitConverter.ToInt64(header, 5);
                        object payload = CompactBinaryFormatter.FromByteBuffer(body, null);
                        switch (header[4])
                        {
                            case Hello:
                                object[] hello = (object[])payload;
                                if ((string)hello[0] != _channel._groupName) { Close(); return; }
                                _peer = (Address)hello[1];
                                _peerIdentity = hello[2];
                                _channel._peerStartedAt[_peer] = _peerStartedAt = (long)hello[3];
                                if (!_dialedByMe) Send(Hello, 0, new object[] { _channel._groupName, _channel._localAddress, _channel._identity, _channel._startedAt });
                                // A member back on its address: the connection of its former start (closed, or not seen closed yet) is a leave, reported first; so are the leaves under way.
                                if (!_channel._connections.TryGetValue(_peer, out Connection former) || !former.Closed && former._peerStartedAt == _peerStartedAt) former = null;
                                former?.Close();
                                _channel.Unregister(_peer, former?._peerIdentity, former);
                                if (!_channel.Register(_peer, this, out bool isNew)) return;
                                Greeted.Set();
                                if (isNew) _channel.MemberJoined?.Invoke(_peer, _peerIdentity);
                                break;
                            case Request:
                            case OneWay:
                                byte kind = header[4];
                                ThreadPool.QueueUserWorkItem(_ => Handle(kind, requestId, payload));
                                break;
                            case Probe:
                                object[] probe = (object[])payload;
                                IRequestHandler prober = _channel.ProbeHandler;
                                if ((string)probe[0] != _channel._groupName || prober == null) { TrySend(Failure, requestId, "No cluster-split manager of " + probe[0] + " here."); Close(); return; }
                                ThreadPool.QueueUserWorkItem(_ => Answer(prober, requestId, probe[1]));
                                break;
                            case Reply:
                                if (_calls.TryRemove(requestId, out TaskCompletionSource<object> reply)) reply.TrySetResult(payload);
                                break;
                            case Failure:
                                if (_calls.TryRemove(requestId, out TaskCompletionSource<object> failed)) failed.TrySetException(new Exception((string)payload));
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    Closed = true;
                    Greeted.Set();
                    _client.Close();
                    Fail();
                    _channel.Unregister(_peer, _peerIdentity, this);
                }
            }

            private void Handle(byte kind, long requestId, object request)
            {
                object result;
                try
                {
                    result = _channel._handler.HandleRequest(_peer, request);
                }
                catch (Exception e)
                {
                    if (kind == Request) TrySend(Failure, requestId, e.Message);
                    return;
                }
                if (kind == Request) TrySend(Reply, requestId, result);
            }

            /// <summary>Answers a probe; the prober closes the connection once it has the reply.</summary>
            private void Answer(IRequestHandler prober, long requestId, object request)
            {
                try
                {
                    TrySend(Reply, requestId, prober.HandleRequest(null, request));
                }
                catch (Exception e)
                {
                    TrySend(Failure, requestId, e.Message);
                }
            }

            private void TrySend(byte kind, long requestId, object payload)
            {
                try
                {
                    Send(kind, requestId, payload);
                }
                catch (Exception e) when (kind == Reply && !(e is IOException || e is ObjectDisposedException))
                {
                    // A reply the formatter cannot write goes back as a failure.
                    TrySend(Failure, requestId, e.Message);
                }
                catch (Exception)
                {
                    // The member is gone; its side fails the call.
                }
            }

            private void Fail()
            {
                foreach (long id in _calls.Keys)
                    if (_calls.TryRemove(id, out TaskCompletionSource<object> call))
                        call.TrySetException(new Alachisoft.NCache.Runtime.Exceptions.SuspectedException(_peer + " left the group."));
            }
        }
    }
}
