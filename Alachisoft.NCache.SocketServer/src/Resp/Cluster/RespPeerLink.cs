using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.Cluster
{
    /// <summary>
    /// One open RESP connection to a peer node, used to forward a command the client sent the wrong node.
    /// <para>
    /// The forwarding connection logs in with the credentials this node can offer rather than with a
    /// client's connection. RESP is in-order with no correlation ids, so the link is single-flight - it
    /// carries one request and reads synchronously through its reply.
    /// </para>
    /// <para>
    /// A link is not usable after any failure: a half-read reply leaves the stream knowing nothing about
    /// where the next one starts, so the only safe recovery is to close it.
    /// </para>
    /// </summary>
    internal sealed class RespPeerLink : IDisposable
    {
        private const string Module = "RespPeerLink";

        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly string _endpoint;

        // One reply at a time, but a reply can arrive across several reads, so bytes are held between
        // replies. A second reply that happened to land in the same read is kept here rather than
        // discarded.
        private byte[] _buffer = new byte[8 * 1024];
        private int _buffered;
        private bool _broken;

        // Set once the first byte of a reply has been read. Distinguishes a peer that vanished before
        // answering, which is safe to retry, from one that died mid-answer, which is not (the command
        // may already have been applied).
        private bool _answering;

        private RespPeerLink(TcpClient client, Stream stream, string endpoint)
        {
            _client = client;
            _stream = stream;
            _endpoint = endpoint;
        }

        public bool IsUsable
        {
            get
            {
                if (_broken) return false;
                try
                {
                    // A peer that closed the connection leaves it readable with zero bytes.
                    return _client != null && _client.Connected
                           && !_client.Client.Poll(0, SelectMode.SelectRead);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Open a link, log in as this node and perform the forwarding handshake.
        /// </summary>
        public static RespPeerLink Connect(RespRoute route, int connectTimeoutMs, int receiveTimeoutMs)
        {
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                client.NoDelay = true;

                IAsyncResult pending = client.BeginConnect(route.Host, route.Port, null, null);
                // Only the wait is bounded. The thrown exception closes the client, which ends the
                // pending connect.
                if (!pending.AsyncWaitHandle.WaitOne(connectTimeoutMs))
                {
                    throw new RespPeerUnavailableException(route.Endpoint, "connect timed out");
                }
                client.EndConnect(pending);

                // Both timeouts use the receive value, so a stalled send fails as soon as a
                // stalled read would.
                client.Client.ReceiveTimeout = receiveTimeoutMs;
                client.Client.SendTimeout = receiveTimeoutMs;

                // The link uses TLS when the RESP listener does.
                Stream stream = RespTls.Enabled ? RespTls.AuthenticateClient(client.Client) : (Stream)client.GetStream();
                RespPeerLink link = new RespPeerLink(client, stream, route.Endpoint);
                link.Handshake();
                RespLog.Detail(Module + ".Connect", "opened forwarding connection to " + route.Endpoint);
                return link;
            }
            catch (RespPeerUnavailableException)
            {
                if (client != null) { try { client.Close(); } catch { } }
                throw;
            }
            catch (Exception ex)
            {
                if (client != null) { try { client.Close(); } catch { } }
                throw new RespPeerUnavailableException(route.Endpoint, ex.Message);
            }
        }

        private void Handshake()
        {
            LogIn();

            // Ask the peer to treat this connection as a forwarding session; anything but a simple
            // string reply means it refused.
            RespWriter writer = new RespWriter();
            writer.WriteArrayHeader(1);
            writer.WriteBulkString("NCRESPFORWARD");

            byte[] reply = Execute(writer);
            string text = Encoding.ASCII.GetString(reply);
            // The reply is decoded as ASCII only to check its first byte and build the message. A
            // NOAUTH refusal is flagged as an auth failure.
            if (text.Length == 0 || text[0] != '+')
            {
                _broken = true;
                throw new RespPeerUnavailableException(_endpoint,
                    "peer rejected the forwarding handshake: " + text.Trim(),
                    text.StartsWith("-NOAUTH", StringComparison.Ordinal));
            }
        }

        private void LogIn()
        {
            var candidates = RespPeerCredentials.Candidates();
            // With no credentials to offer, the link does not log in and relies on the peer
            // requiring none.
            if (candidates.Count == 0) return;

            string lastRefusal = null;

            foreach (var candidate in candidates)
            {
                RespWriter writer = new RespWriter();
                if (candidate.User == null)
                {
                    writer.WriteArrayHeader(2);
                    writer.WriteBulkString("AUTH");
                    writer.WriteBulkString(candidate.Password);
                }
                else
                {
                    writer.WriteArrayHeader(3);
                    writer.WriteBulkString("AUTH");
                    writer.WriteBulkString(candidate.User);
                    writer.WriteBulkString(candidate.Password);
                }

                // Each AUTH reply is read in full before the next candidate is sent, so replies
                // stay matched to the request that caused them.
                string reply = Encoding.UTF8.GetString(Execute(writer)).Trim();
                if (reply.Length > 0 && reply[0] == '+') return;

                // A peer with no password set needs no login; the link can be used as it is.
                if (reply.IndexOf("no password is set", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return;
                }

                // A peer that is still loading cannot check any credential, so offering the next
                // one would only meet the same answer.
                if (reply.StartsWith("-LOADING", StringComparison.Ordinal))
                {
                    _broken = true;
                    throw new RespPeerUnavailableException(_endpoint, "peer cannot check credentials yet: " + reply);
                }

                RespLog.Detail(Module + ".LogIn", _endpoint + " refused " + candidate.Describe() + ": " + reply);
                // A refused user credential is dropped, so later links do not spend an attempt on
                // it. The node password stays.
                RespPeerCredentials.Forget(candidate);
                lastRefusal = reply;
            }

            _broken = true;
            throw new RespPeerUnavailableException(_endpoint,
                "peer refused every login this node could offer (" + lastRefusal + "). "
                + "Set the same NCACHE_RESP_PASSWORD on every node to give forwarding a credential of its own.",
                authFailure: true);
        }

        /// <summary>Send one request and return the reply's raw bytes, byte-for-byte.</summary>
        public byte[] Execute(RespRequest request)
        {
            RespWriter writer = new RespWriter();
            writer.WriteArrayHeader(request.Count);
            for (int i = 0; i < request.Count; i++)
            {
                writer.WriteBulkString(request[i]);
            }
            return Execute(writer);
        }

        private byte[] Execute(RespWriter writer)
        {
            // This is reset for each request, so a reply from an earlier request does not mark the
            // new one as answered.
            _answering = false;
            try
            {
                ArraySegment<byte> outgoing = writer.GetBuffer();
                _stream.Write(outgoing.Array, outgoing.Offset, outgoing.Count);
                _stream.Flush();

                return ReadOneReply();
            }
            catch (RespPeerUnavailableException)
            {
                _broken = true;
                throw;
            }
            catch (Exception ex)
            {
                _broken = true;

                // Nothing of the reply had arrived and the failure was not a timeout: the link closed,
                // which is what a peer closing a stale pooled link looks like. A timed-out read is not
                // that, and is not reported as a lost connection.
                bool closed = !_answering && !IsTimeout(ex);
                throw new RespPeerUnavailableException(_endpoint, ex.Message, authFailure: false,
                    connectionLost: closed);
            }
        }

        private static bool IsTimeout(Exception ex)
        {
            // Timeouts are often wrapped, for example as an IOException around a SocketException,
            // so the inner chain is searched.
            for (Exception cursor = ex; cursor != null; cursor = cursor.InnerException)
            {
                if (cursor is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
                {
                    return true;
                }
                if (cursor is TimeoutException) return true;
            }
            return false;
        }

        private byte[] ReadOneReply()
        {
            while (true)
            {
                // Bytes left over from the previous read are framed first. Only an incomplete
                // reply goes back to the socket.
                if (_buffered > 0 && RespReplyFramer.TryGetReplyLength(_buffer, 0, _buffered, out int length))
                {
                    byte[] reply = new byte[length];
                    Buffer.BlockCopy(_buffer, 0, reply, 0, length);

                    int remaining = _buffered - length;
                    if (remaining > 0)
                    {
                        // The extra bytes are shifted to the front, so the next reply always
                        // starts at offset 0.
                        Buffer.BlockCopy(_buffer, length, _buffer, 0, remaining);
                    }
                    _buffered = remaining;
                    return reply;
                }

                // The buffer doubles only when it is full, so it grows to the size of the largest
                // reply and then stays there.
                if (_buffered == _buffer.Length)
                {
                    Grow();
                }

                int read = _stream.Read(_buffer, _buffered, _buffer.Length - _buffered);
                if (read <= 0)
                {
                    // A clean close is the connection being dead, not a protocol error - whether any
                    // reply bytes had arrived decides whether the command may be retried.
                    throw new RespPeerUnavailableException(_endpoint, "peer closed the connection",
                        authFailure: false, connectionLost: !_answering);
                }
                // Any byte received counts as the start of an answer, even if it only finishes the
                // previous reply.
                _answering = true;
                _buffered += read;
            }
        }

        private void Grow()
        {
            byte[] larger = new byte[_buffer.Length * 2];
            Buffer.BlockCopy(_buffer, 0, larger, 0, _buffered);
            _buffer = larger;
        }

        public void Dispose()
        {
            _broken = true;
            try { _stream?.Close(); } catch { }
            try { _client?.Close(); } catch { }
        }
    }

    /// <summary>
    /// Finds where one reply ends inside a byte stream, without parsing its contents - enough here,
    /// because a forwarded reply is relayed byte-for-byte rather than re-encoded.
    /// <para>
    /// Only RESP2 replies are understood: simple strings, errors, integers, bulk strings (possibly nil)
    /// and arrays (possibly nil). Any other type byte is rejected.
    /// </para>
    /// </summary>
    internal static class RespReplyFramer
    {
        private const int MaxDepth = 32;

        /// <summary>
        /// Length of one complete reply starting at <paramref name="start"/>, or false when more bytes
        /// are needed. Throws on a stream that cannot be a reply at all, since reading on from a
        /// desynchronised stream only produces nonsense.
        /// </summary>
        public static bool TryGetReplyLength(byte[] buffer, int start, int end, out int length)
        {
            length = 0;
            int cursor = start;
            if (!TryScan(buffer, ref cursor, end, 0))
            {
                return false;
            }

            length = cursor - start;
            return true;
        }

        private static bool TryScan(byte[] buffer, ref int cursor, int end, int depth)
        {
            // Nesting is capped at 32, so a hostile reply cannot drive the recursion into a stack
            // overflow.
            if (depth > MaxDepth)
            {
                throw new RespProtocolException("reply nesting is too deep");
            }
            if (cursor >= end)
            {
                return false;
            }

            byte type = buffer[cursor];
            switch (type)
            {
                case (byte)'+':
                case (byte)'-':
                case (byte)':':
                    return TrySkipLine(buffer, ref cursor, end);

                case (byte)'$':
                    return TryScanBulk(buffer, ref cursor, end);

                case (byte)'*':
                    return TryScanArray(buffer, ref cursor, end, depth);

                default:
                    throw new RespProtocolException("unexpected reply type byte '" + Printable(type) + "'");
            }
        }

        private static bool TryScanBulk(byte[] buffer, ref int cursor, int end)
        {
            int afterHeader = cursor + 1;
            int lineEnd = cursor;
            if (!TrySkipLine(buffer, ref lineEnd, end))
            {
                return false;
            }

            // lineEnd - 2 leaves out the CRLF. For "$5\r\nhello\r\n", lineEnd is 4 and the number
            // is read from bytes 1 to 2.
            long declared = ParseInteger(buffer, afterHeader, lineEnd - 2, "invalid bulk length");

            // "$-1" is a nil bulk with no payload and no closing CRLF.
            if (declared < 0)
            {
                cursor = lineEnd;
                return true;
            }

            const long BulkStringMaximum = 512L * 1024 * 1024;
            if (declared > BulkStringMaximum)
            {
                throw new RespProtocolException("invalid bulk length");
            }

            // The payload is followed by its own CRLF. For "$5" with lineEnd 4, cursorEnd = 4 + 5
            // + 2 = 11. The long math avoids overflow before the bounds check.
            long cursorEnd = lineEnd + declared + 2;
            if (cursorEnd > end)
            {
                return false;
            }

            cursor = (int)cursorEnd;
            return true;
        }

        private static bool TryScanArray(byte[] buffer, ref int cursor, int end, int depth)
        {
            int afterHeader = cursor + 1;
            int lineEnd = cursor;
            if (!TrySkipLine(buffer, ref lineEnd, end))
            {
                return false;
            }

            long declared = ParseInteger(buffer, afterHeader, lineEnd - 2, "invalid multibulk length");

            // "*0" is an empty array and "*-1" is a nil one. Neither has elements.
            if (declared <= 0)
            {
                cursor = lineEnd;
                return true;
            }

            const long MultibulkMaximum = 1024L * 1024;
            if (declared > MultibulkMaximum)
            {
                throw new RespProtocolException("invalid multibulk length");
            }

            // Elements are scanned on a local cursor, so an incomplete array leaves the caller's
            // cursor where it was.
            int inner = lineEnd;
            for (long i = 0; i < declared; i++)
            {
                if (!TryScan(buffer, ref inner, end, depth + 1))
                {
                    return false;
                }
            }

            cursor = inner;
            return true;
        }

        private static bool TrySkipLine(byte[] buffer, ref int cursor, int end)
        {
            for (int i = cursor; i + 1 < end; i++)
            {
                if (buffer[i] == 13 && buffer[i + 1] == 10)
                {
                    cursor = i + 2;
                    return true;
                }
            }

            // A missing CRLF within 64 KiB is treated as a corrupt stream, so an endless line
            // cannot make the buffer grow forever.
            if (end - cursor > 64 * 1024)
            {
                throw new RespProtocolException("reply line is too long");
            }
            return false;
        }

        private static long ParseInteger(byte[] buffer, int start, int end, string error)
        {
            if (end <= start)
            {
                throw new RespProtocolException(error);
            }

            int cursor = start;
            bool negative = false;
            if (buffer[cursor] == (byte)'-')
            {
                negative = true;
                cursor++;
            }

            if (cursor >= end)
            {
                throw new RespProtocolException(error);
            }

            long value = 0;
            for (; cursor < end; cursor++)
            {
                byte b = buffer[cursor];
                if (b < (byte)'0' || b > (byte)'9')
                {
                    throw new RespProtocolException(error);
                }
                value = value * 10 + (b - (byte)'0');
                // Values are capped at int.MaxValue before they can overflow a long. Callers then
                // apply tighter limits.
                if (value > int.MaxValue)
                {
                    throw new RespProtocolException(error);
                }
            }

            return negative ? -value : value;
        }

        private static string Printable(byte b)
        {
            return (b >= 32 && b < 127) ? ((char)b).ToString() : ("\\x" + b.ToString("x2"));
        }
    }
}
