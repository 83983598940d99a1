using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp.Protocol
{
    /// <summary>
    /// The request side of the codec: turns the arriving TCP byte stream into CRLF-terminated
    /// request frames. Supports <b>pipelining</b> - every complete request already buffered is
    /// handed back, and only a request that arrived partially is held until the next socket
    /// read completes it.
    /// </summary>
    internal sealed class RespReader
    {
        /// <summary>
        /// Starting size of the receive buffer; it doubles on demand and is reclaimed by Compact.
        /// </summary>
        private const int InitialCapacity = 1024;

        private byte[] _buffer;
        /// <summary>
        /// Unconsumed bytes always sit in [_start, _end); everything before _start belongs to
        /// requests already returned.
        /// </summary>
        private int _start;
        private int _end;

        public RespReader()
        {
            _buffer = new byte[InitialCapacity];
        }

        /// <summary>Bytes buffered but not yet consumed as a complete request.</summary>
        public int Buffered
        {
            get { return _end - _start; }
        }

        /// <summary>Appends freshly received bytes to the buffer.</summary>
        public void Feed(byte[] data, int offset, int count)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // Rejects a slice that runs past the array, so the BlockCopy below never reads out of
            // bounds.
            if (offset < 0 || count < 0 || offset + count > data.Length)
                throw new ArgumentOutOfRangeException("count");
            if (count == 0)
                return;

            // May compact first and so move _start and _end; the copy must use _end as it is after
            // this call.
            EnsureCapacity(count);
            Buffer.BlockCopy(data, offset, _buffer, _end, count);
            _end += count;
        }

        /// <summary>Appends the whole array as fed bytes.</summary>
        public void Feed(byte[] data)
        {
            Feed(data, 0, data == null ? 0 : data.Length);
        }

        /// <summary>
        /// Reads the next complete request, skipping empty frames.
        /// Returns <c>false</c> when only an incomplete request is buffered (the bytes stay
        /// put for the next <see cref="Feed(byte[],int,int)"/>). A protocol error throws
        /// <see cref="RespProtocolException"/>.
        /// </summary>
        public bool TryReadRequest(out RespRequest request)
        {
            request = null;
            while (true)
            {
                if (_start >= _end)
                {
                    // Everything buffered was consumed: reclaim the space at the front so a
                    // steady stream of pipelined requests keeps using the initial 1KB buffer.
                    Compact();
                    return false;
                }

                // The parse works on a local cursor and commits it to _start only when a whole
                // frame parsed, so a partial frame is retried from its first byte.
                int p = _start;
                // A leading '*' selects the multibulk format; any other first byte is treated as
                // an inline command line.
                bool complete = _buffer[p] == RespConstants.Markers.MultiBulk
                    ? TryParseMultibulk(ref p, out request)
                    : TryParseInline(ref p, out request);

                if (!complete)
                {
                    // Compacting here moves the partial frame to offset 0, so it can keep growing
                    // without the buffer reallocating.
                    Compact();
                    return false;
                }

                // Commit only after a complete frame; an empty frame also advances the cursor, and
                // the loop then keeps reading.
                _start = p;
                if (request != null)
                    return true;

                // A skippable frame (an empty inline line or empty multibulk): keep reading.
            }
        }

        /// <summary>
        /// Parses a RESP2 request: <c>*&lt;argc&gt;CRLF</c> followed by <c>argc</c> bulk strings
        /// <c>$&lt;len&gt;CRLF&lt;bytes&gt;CRLF</c>.
        /// </summary>
        private bool TryParseMultibulk(ref int position, out RespRequest request)
        {
            request = null;
            // The caller has already checked that this byte is the '*' marker.
            int p = position + 1; // past the '*' marker

            int lineStart, lineLength;
            if (!TryReadCrlfLine(ref p, out lineStart, out lineLength))
                return false;

            long argCount = ParseInteger(lineStart, lineLength, "invalid multibulk length");
            // Caps the argument count at 1048576 before the array is allocated, so a bogus header
            // cannot force a huge allocation.
            if (argCount > 1048576L)
                throw new RespProtocolException("invalid multibulk length");

            // For example, "*0\r\n" or "*-1\r\n" is consumed whole and returns success with a null
            // request.
            if (argCount <= 0)
            {
                // A zero- or negative-length multibulk is an empty request: nothing to dispatch.
                position = p;
                return true;
            }

            byte[][] arguments = new byte[argCount][];
            for (int i = 0; i < argCount; i++)
            {
                // Returning false discards the arguments parsed so far; the next call re-parses
                // the whole frame from _start.
                if (p >= _end)
                    return false;

                if (_buffer[p] != RespConstants.Markers.BulkString)
                    throw new RespProtocolException("expected '$', got '" + Printable(_buffer[p]) + "'");
                p++;

                if (!TryReadCrlfLine(ref p, out lineStart, out lineLength))
                    return false;

                long length = ParseInteger(lineStart, lineLength, "invalid bulk length");
                // Bulk strings are limited to 0..536870912 bytes; this bound also keeps the (int)
                // casts below from overflowing.
                if (length < 0 || length > 536870912L)
                    throw new RespProtocolException("invalid bulk length");

                // Waits until the payload and its trailing CRLF have both arrived. For example,
                // length 5 needs 7 bytes from p.
                if (_end - p < length + 2L)
                    return false;

                byte[] value = new byte[length];
                Buffer.BlockCopy(_buffer, p, value, 0, (int)length);
                p += (int)length;

                // The check above guarantees that p and p + 1 are still inside the buffered bytes.
                if (_buffer[p] != RespConstants.CR || _buffer[p + 1] != RespConstants.LF)
                    throw new RespProtocolException("bulk string is not terminated by CRLF");
                p += 2;

                arguments[i] = value;
            }

            request = new RespRequest(arguments);
            position = p;
            return true;
        }

        /// <summary>
        /// Parses an inline request: one CRLF-terminated line of whitespace-separated arguments.
        /// Double- and single-quoted arguments may contain whitespace; inside double quotes a
        /// backslash escapes the next character (<c>\n</c>, <c>\r</c>, <c>\t</c>, <c>\b</c>,
        /// <c>\a</c>, or just the character itself). An empty line is a skippable frame,
        /// returned as success with a <c>null</c> request.
        /// </summary>
        private bool TryParseInline(ref int position, out RespRequest request)
        {
            request = null;

            // An inline line ends at LF alone; a CR before it is stripped below, so both CRLF and
            // bare LF are accepted.
            int lineFeed = -1;
            for (int i = position; i < _end; i++)
            {
                if (_buffer[i] == RespConstants.LF)
                {
                    lineFeed = i;
                    break;
                }
            }

            // With no LF yet, more than 65536 buffered bytes rejects the request instead of
            // buffering without bound.
            if (lineFeed < 0)
            {
                // The partial line grew past the inline limit without terminating: a malformed
                // client streaming one endless line. Real senders send a CRLF-terminated line.
                if (_end - position > 65536)
                    throw new RespProtocolException("too big inline request");
                return false;
            }

            int lineEnd = lineFeed;
            // The lineEnd > position guard keeps an empty line made of just "\n" from looking back
            // before the frame.
            if (lineEnd > position && _buffer[lineEnd - 1] == RespConstants.CR)
                lineEnd--;

            int lineLength = lineEnd - position;
            if (lineLength > 65536)
                throw new RespProtocolException("too big inline request");

            List<byte[]> arguments = SplitInline(position, lineLength);

            // The cursor moves past the LF whether or not the line held any arguments.
            position = lineFeed + 1;
            if (arguments.Count == 0)
                return true; // blank line: skippable frame

            request = new RespRequest(arguments.ToArray());
            return true;
        }

        /// <summary>
        /// Splits on space or tab. A quoted section joins the argument it touches, so abc"d e"
        /// yields the single argument abcd e.
        /// </summary>
        private List<byte[]> SplitInline(int start, int length)
        {
            List<byte[]> arguments = new List<byte[]>();
            List<byte> current = new List<byte>();
            bool inArgument = false;
            int i = start;
            int end = start + length;

            while (i < end)
            {
                byte b = _buffer[i];
                if (b == RespConstants.Space || b == RespConstants.Tab)
                {
                    if (inArgument)
                    {
                        arguments.Add(current.ToArray());
                        current.Clear();
                        inArgument = false;
                    }
                    i++;
                    continue;
                }

                // Quotes can open anywhere in an argument, not only at its start.
                if (b == RespConstants.DoubleQuote || b == RespConstants.SingleQuote)
                {
                    byte quote = b;
                    i++;
                    while (i < end && _buffer[i] != quote)
                    {
                        // Escapes apply only inside double quotes, and a backslash as the last
                        // byte of the line is kept as a literal.
                        if (quote == RespConstants.DoubleQuote && _buffer[i] == RespConstants.Backslash && i + 1 < end)
                        {
                            i++;
                            current.Add(Unescape(_buffer[i]));
                            i++;
                            continue;
                        }
                        current.Add(_buffer[i]);
                        i++;
                    }

                    // Running off the end of the line without a closing quote fails the whole
                    // request.
                    if (i >= end)
                        throw new RespProtocolException("unbalanced quotes in request");

                    i++; // closing quote
                    // Marks an argument even for an empty quoted string, so "" yields a
                    // zero-length argument instead of being dropped.
                    inArgument = true;
                    continue;
                }

                current.Add(b);
                inArgument = true;
                i++;
            }

            if (inArgument)
                arguments.Add(current.ToArray());

            return arguments;
        }

        /// <summary>
        /// Maps the byte after a backslash; any unlisted byte, including a quote or a backslash,
        /// stands for itself.
        /// </summary>
        private static byte Unescape(byte escaped)
        {
            switch (escaped)
            {
                case (byte)'n': return RespConstants.LF;
                case (byte)'r': return RespConstants.CR;
                case (byte)'t': return RespConstants.Tab;
                case (byte)'b': return (byte)0x08;
                case (byte)'a': return (byte)0x07;
                default: return escaped;
            }
        }

        /// <summary>
        /// Finds the CRLF ending the line starting at <paramref name="p"/>; on success
        /// <paramref name="p"/> advances past the CRLF and the line's [<paramref name="lineStart"/>,
        /// <paramref name="lineLength"/>) span is returned. A line with no terminating CRLF yet
        /// rejects once it exceeds the inline limit - no header line in the protocol is ever
        /// that long.
        /// </summary>
        private bool TryReadCrlfLine(ref int p, out int lineStart, out int lineLength)
        {
            lineStart = p;
            lineLength = 0;

            // Stops one byte short of _end so that _buffer[i + 1] is always inside the buffered
            // data.
            for (int i = p; i + 1 < _end; i++)
            {
                if (_buffer[i] == RespConstants.CR && _buffer[i + 1] == RespConstants.LF)
                {
                    lineLength = i - p;
                    p = i + 2;
                    return true;
                }
            }

            // Same 65536-byte ceiling as inline lines; header lines in a multibulk frame are only
            // a few digits long.
            if (_end - p > 65536)
                throw new RespProtocolException("too big inline request");

            return false;
        }

        /// <summary>Parses a RESP integer line (optionally signed). Bounded to int range.</summary>
        private long ParseInteger(int start, int length, string errorMessage)
        {
            if (length == 0)
                throw new RespProtocolException(errorMessage);

            int p = start;
            int end = start + length;

            bool negative = false;
            if (_buffer[p] == RespConstants.Hyphen)
            {
                negative = true;
                p++;
                if (p == end)
                    throw new RespProtocolException(errorMessage);
            }
            else if (_buffer[p] == (byte)'+')
            {
                p++;
                if (p == end)
                    throw new RespProtocolException(errorMessage);
            }

            long value = 0;
            for (; p < end; p++)
            {
                byte b = _buffer[p];
                if (b < (byte)'0' || b > (byte)'9')
                    throw new RespProtocolException(errorMessage);

                value = value * 10 + (b - (byte)'0');
                // Caps the value at int.MaxValue; past that, further digits could overflow the
                // long accumulator.
                if (value > int.MaxValue)
                    throw new RespProtocolException(errorMessage);
            }

            // The lowest result is therefore -int.MaxValue; callers then apply their own range
            // checks.
            return negative ? -value : value;
        }

        private static string Printable(byte b)
        {
            // Control and non-ASCII bytes are shown as \xNN in error text so the message stays
            // single-line and printable.
            if (b < 0x20 || b >= 0x7f)
                return "\\x" + b.ToString("x2");
            return ((char)b).ToString();
        }

        /// <summary>Grows the backing buffer (after first reclaiming consumed space) when needed.</summary>
        private void EnsureCapacity(int additional)
        {
            if (_end + additional <= _buffer.Length)
                return;

            // Reclaiming consumed space first often avoids growing the buffer at all.
            Compact();

            if (_end + additional <= _buffer.Length)
                return;

            // Doubles until the data fits. For example, 1024 bytes with 1500 pending and 600 more
            // gives 4096.
            int capacity = _buffer.Length == 0 ? InitialCapacity : _buffer.Length;
            while (capacity < _end + additional)
                capacity *= 2;

            byte[] grown = new byte[capacity];
            // Only [0, _end) is copied; Compact has already placed the unconsumed bytes at offset
            // 0.
            Buffer.BlockCopy(_buffer, 0, grown, 0, _end);
            _buffer = grown;
        }

        /// <summary>Shifts unconsumed bytes back to offset 0.</summary>
        private void Compact()
        {
            // A zero _start means nothing has been consumed, so there is nothing to move.
            if (_start == 0)
                return;

            int remaining = _end - _start;
            if (remaining > 0)
                Buffer.BlockCopy(_buffer, _start, _buffer, 0, remaining);

            _start = 0;
            _end = remaining;
        }
    }
}
