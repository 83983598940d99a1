using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Alachisoft.NCache.Common.Communication;

namespace Alachisoft.NCache.Common.RPCFramework
{
    /// <summary>
    /// The caller's end of a connection to an object a server serves: <see cref="Initialize"/>
    /// connects, and <see cref="_requestManager"/> then sends each request and waits for its reply.
    /// </summary>
    public abstract class RemoteServerBase : IDisposable
    {
        private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(30);

        protected readonly string _server;
        protected readonly int _port;
        protected RequestManager _requestManager;

        protected RemoteServerBase(string server, int port)
        {
            _server = server;
            _port = port;
        }

        /// <summary>How requests and replies are written; the formatter given to Initialize wins.</summary>
        protected abstract IChannelFormatter GetChannelFormatter();

        /// <summary>
        /// Connects, from <paramref name="bindIP"/> when one is given, within the timeout (30
        /// seconds when none is given). A connection made before is closed first.
        /// </summary>
        public virtual void Initialize(IPAddress bindIP, IChannelFormatter formatter, TimeSpan? connectTimeout)
        {
            _requestManager?.Dispose();
            _requestManager = null;

            TcpClient client = bindIP != null ? new TcpClient(new IPEndPoint(bindIP, 0)) : new TcpClient();
            try
            {
                if (!client.ConnectAsync(_server, _port).Wait(connectTimeout ?? DefaultConnectTimeout))
                    throw new TimeoutException("No connection could be made to " + _server + ":" + _port + " in time.");
            }
            catch (AggregateException e)
            {
                client.Close();
                throw e.GetBaseException();
            }
            catch
            {
                client.Close();
                throw;
            }
            client.NoDelay = true;
            _requestManager = new RequestManager(client, formatter ?? GetChannelFormatter());
        }

        public virtual void Dispose()
        {
            _requestManager?.Dispose();
            _requestManager = null;
        }
    }

    /// <summary>
    /// Sends requests over one connection, one at a time: a 4-byte little-endian length, then the
    /// formatted request; the reply comes back the same way.
    /// </summary>
    public class RequestManager : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly IChannelFormatter _formatter;

        public RequestManager(TcpClient client, IChannelFormatter formatter)
        {
            _client = client;
            _stream = client.GetStream();
            _formatter = formatter;
        }

        /// <summary>The reply; waits at most <paramref name="timeout"/> for it when one is given.</summary>
        public object SendRequest(object request, TimeSpan? timeout)
        {
            lock (this)
            {
                _client.ReceiveTimeout = timeout.HasValue ? (int)timeout.Value.TotalMilliseconds : 0;
                WriteFrame(_stream, _formatter.Serialize(request));
                return _formatter.Deserialize(ReadFrame(_stream) ?? throw new IOException("The server closed the connection."));
            }
        }

        public static void WriteFrame(Stream stream, byte[] payload)
        {
            byte[] frame = new byte[4 + payload.Length];
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
            payload.CopyTo(frame, 4);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <summary>The next frame's payload; null when the other side closed before one began.</summary>
        public static byte[] ReadFrame(Stream stream)
        {
            byte[] header = Read(stream, 4);
            if (header == null)
                return null;
            byte[] payload = Read(stream, BitConverter.ToInt32(header, 0));
            if (payload == null)
                throw new EndOfStreamException("The connection closed in the middle of a message.");
            return payload;
        }

        private static byte[] Read(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(buffer, read, length - read);
                if (n == 0)
                {
                    if (read == 0) return null;
                    throw new EndOfStreamException("The connection closed in the middle of a message.");
                }
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
