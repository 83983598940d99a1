using System;
using System.Globalization;
using System.Text;

namespace Alachisoft.NCache.SocketServer.Resp.Protocol
{
    /// <summary>
    /// The reply side of the codec: builds RESP reply frames for a single client request.
    /// Can be reset and reused, so the common path appends into a reused buffer - values
    /// are copied in (see <see cref="WriteBulkString(byte[])"/>).
    /// </summary>
    internal sealed class RespWriter
    {
        /// <summary>
        /// Shared static encodings; Append only copies out of them and never writes into them.
        /// </summary>
        private static readonly byte[] Crlf = { RespConstants.CR, RespConstants.LF };
        private static readonly byte[] NullBulkString = Encoding.ASCII.GetBytes("$-1" + RespConstants.CrLf);
        private static readonly byte[] NullArray = Encoding.ASCII.GetBytes("*-1" + RespConstants.CrLf);
        private static readonly byte[] EmptyArray = Encoding.ASCII.GetBytes("*0" + RespConstants.CrLf);

        private const int InitialCapacity = 512;
        private byte[] _buffer = new byte[InitialCapacity];
        private int _length;

        /// <summary>Total bytes written so far.</summary>
        public int Length
        {
            get { return _length; }
        }

        /// <summary>True when nothing has been written since the last <see cref="Reset"/>.</summary>
        public bool IsEmpty
        {
            get { return _length == 0; }
        }

        /// <summary>
        /// View over the encoded bytes without copying. Valid only until the next write or
        /// <see cref="Reset"/> - send it before then.
        /// </summary>
        public ArraySegment<byte> GetBuffer()
        {
            // The segment aliases the internal buffer; a later write may reallocate or overwrite
            // it.
            return new ArraySegment<byte>(_buffer, 0, _length);
        }

        /// <summary>Copies the encoded bytes into a fresh array.</summary>
        public byte[] ToArray()
        {
            // Gives a snapshot that stays valid after Reset or reuse of the writer.
            byte[] result = new byte[_length];
            Buffer.BlockCopy(_buffer, 0, result, 0, _length);
            return result;
        }

        /// <summary>Resets the write position, keeping the buffer for the next request.</summary>
        public void Reset()
        {
            _length = 0;
        }

        /// <summary>
        /// Truncates to <paramref name="length"/> written bytes. Used together with
        /// <see cref="Length"/> for repair-in-place multi-key replies: a later failure rolls
        /// the reply back to a clean state.
        /// </summary>
        public void TruncateTo(int length)
        {
            // The length can only shrink to a position already written, such as a Length saved
            // earlier.
            if (length < 0 || length > _length)
                throw new ArgumentOutOfRangeException("length");
            _length = length;
        }

        public void WriteSimpleString(string value)
        {
            Append(RespConstants.Markers.SimpleString);
            AppendSanitizedAscii(value);
            Append(Crlf);
        }

        public void WriteError(string codeAndMessage)
        {
            Append(RespConstants.Markers.Error);
            AppendSanitizedAscii(codeAndMessage);
            Append(Crlf);
        }

        public void WriteInteger(long value)
        {
            Append(RespConstants.Markers.Integer);
            AppendInteger(value);
            Append(Crlf);
        }

        /// <summary>
        /// Writes <paramref name="value"/> as a bulk string, copying its bytes into the write
        /// buffer. Copying keeps the writer independent of the lifetime of the source bytes.
        /// </summary>
        public void WriteBulkString(byte[] value)
        {
            // A null byte array is the nil reply ($-1), which is not the same as an empty string
            // ($0 followed by an empty line).
            if (value == null)
            {
                Append(NullBulkString);
                return;
            }

            Append(RespConstants.Markers.BulkString);
            AppendInteger(value.Length);
            Append(Crlf);
            Append(value);
            Append(Crlf);
        }

        public void WriteBulkString(string value)
        {
            // A null string keeps its nil meaning instead of turning into an empty bulk string.
            WriteBulkString(value == null ? null : Encoding.UTF8.GetBytes(value));
        }

        public void WriteNull()
        {
            Append(NullBulkString);
        }

        /// <summary>
        /// Writes an array header (<c>*&lt;count&gt;CRLF</c>). A negative <paramref name="count"/>
        /// is the RESP2 null array; callers write its elements through the other
        /// <c>Write*</c> methods.
        /// </summary>
        public void WriteArrayHeader(int count)
        {
            // A negative count writes *-1, the nil array, and no elements should follow it.
            if (count < 0)
            {
                Append(NullArray);
                return;
            }

            if (count == 0)
            {
                Append(EmptyArray);
                return;
            }

            Append(RespConstants.Markers.MultiBulk);
            AppendInteger(count);
            Append(Crlf);
        }

        /// <summary>Writes an empty array (<c>*0CRLF</c>).</summary>
        public void WriteEmptyArray()
        {
            Append(EmptyArray);
        }

        /// <summary>
        /// Splices pre-encoded RESP bytes - the multi-key read path encodes each entry as an
        /// independent RESP reply first (so a failing key can be rolled back without
        /// corrupting the buffer), then assembles them with this.
        /// </summary>
        public void WriteRaw(byte[] encoded)
        {
            Append(encoded);
        }

        private void AppendSanitizedAscii(string value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            // One output byte per char, because every char becomes exactly one ASCII byte below.
            EnsureCapacity(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // A CR or LF inside a single-line reply would corrupt the framing.
                if (c == '\r' || c == '\n')
                    c = ' ';
                // Non-ASCII chars become '?' so that a single-line reply stays pure ASCII.
                _buffer[_length++] = c < 128 ? (byte)c : (byte)'?';
            }
        }

        private void AppendInteger(long value)
        {
            if (value == 0)
            {
                Append((byte)'0');
                return;
            }

            // Negating long.MinValue would overflow, so that single value goes through the
            // framework formatter.
            if (value == long.MinValue)
            {
                Append(Encoding.ASCII.GetBytes(value.ToString(CultureInfo.InvariantCulture)));
                return;
            }

            if (value < 0)
            {
                Append((byte)'-');
                value = -value;
            }

            // Longest rendering of a positive long: 19 digits, 20 leaves headroom.
            byte[] digits = new byte[20];
            // Digits fill from the end of the scratch array. For example, 42 leaves "42" in the
            // last two slots and p = 18.
            int p = digits.Length;
            while (value > 0)
            {
                digits[--p] = (byte)('0' + (value % 10));
                value /= 10;
            }

            // Reserves exactly the digit count before copying in.
            EnsureCapacity(digits.Length - p);
            Buffer.BlockCopy(digits, p, _buffer, _length, digits.Length - p);
            _length += digits.Length - p;
        }

        private void Append(byte value)
        {
            EnsureCapacity(1);
            _buffer[_length++] = value;
        }

        private void Append(byte[] value)
        {
            if (value == null || value.Length == 0)
                return;

            EnsureCapacity(value.Length);
            Buffer.BlockCopy(value, 0, _buffer, _length, value.Length);
            _length += value.Length;
        }

        private void EnsureCapacity(int additional)
        {
            if (_length + additional <= _buffer.Length)
                return;

            // Doubles the capacity until the pending bytes fit; the existing content is preserved
            // by the copy below.
            int capacity = _buffer.Length == 0 ? InitialCapacity : _buffer.Length;
            while (capacity < _length + additional)
                capacity *= 2;

            byte[] grown = new byte[capacity];
            Buffer.BlockCopy(_buffer, 0, grown, 0, _length);
            _buffer = grown;
        }
    }
}
