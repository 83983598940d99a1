/*
 * Reads the fields of a binary record stream in the layout NrbfWriter writes. One-byte codes are
 * cast straight to the enums; numbers are little-endian; strings are UTF-8 after a 7-bit-group
 * length. Decimal is read as invariant text, and DateTime as ticks with its kind in the top two
 * bits. Every read drains the pushback queue before touching the stream, so bytes that
 * TryReadWindowHex peeked from a non-seekable stream are read again in order.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Alachisoft.NCache.Serialization.Formatters.Wire
{
    /// <summary>
    /// Reads the little-endian fields of a binary record stream. Running out of bytes raises
    /// <see cref="EndOfStreamException"/>. Bytes peeked from a non-seekable stream for
    /// diagnostics are pushed back and read again first.
    /// </summary>
    internal sealed class NrbfReader : IDisposable
    {
        private readonly Stream _stream;
        private readonly bool _leaveOpen;
        /// <summary>
        /// Bytes to be read before the stream. TryReadWindowHex replaces the whole queue, so the
        /// field is not readonly.
        /// </summary>
        private Queue<byte> _pushback = new Queue<byte>();

        internal NrbfReader(Stream stream, bool leaveOpen)
        {
            _stream = stream;
            _leaveOpen = leaveOpen;
        }

        internal bool CanSeek => _stream.CanSeek;
        internal int PushbackCount => _pushback.Count;
        /// <summary>
        /// The logical read position: the stream's position less the bytes still queued, or -1 when
        /// the stream cannot seek.
        /// </summary>
        internal long StreamPosition => _stream.CanSeek ? _stream.Position - _pushback.Count : -1;

        internal byte ReadByte()
        {
            int b = _pushback.Count > 0 ? _pushback.Dequeue() : _stream.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return (byte)b;
        }

        internal RecordType ReadRecordType() => (RecordType)ReadByte();
        internal BinaryType ReadBinaryType() => (BinaryType)ReadByte();
        internal BinaryArrayType ReadBinaryArrayType() => (BinaryArrayType)ReadByte();
        internal PrimitiveType ReadPrimitiveType() => (PrimitiveType)ReadByte();

        internal int ReadInt32()
        {
            Span<byte> b = stackalloc byte[4];
            Fill(b);
            return BinaryPrimitives.ReadInt32LittleEndian(b);
        }

        private long ReadInt64()
        {
            Span<byte> b = stackalloc byte[8];
            Fill(b);
            return BinaryPrimitives.ReadInt64LittleEndian(b);
        }

        /// <summary>UTF-8 text after a length of at most five 7-bit groups.</summary>
        internal string ReadLengthPrefixedString()
        {
            int length = 0;
            for (int shift = 0; ; shift += 7)
            {
                // Five groups carry 35 bits, enough for any int, so a sixth is rejected. For
                // example, 0x85 0x01 gives 5 + (1 << 7) = 133.
                if (shift == 35) throw new SerializationException("Invalid string length prefix.");
                byte b = ReadByte();
                length |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
            }
            // The fifth group lands in bits 28 to 31, so FF FF FF FF 0F makes -1 and is rejected,
            // while FF FF FF FF 07 gives int.MaxValue.
            if (length < 0) throw new SerializationException("Invalid string length prefix.");
            var bytes = new byte[length];
            Fill(bytes);
            return Encoding.UTF8.GetString(bytes);
        }

        internal object ReadPrimitiveValue(PrimitiveType pt)
        {
            Span<byte> b = stackalloc byte[8];
            switch (pt)
            {
                case PrimitiveType.Boolean: return ReadByte() != 0;
                case PrimitiveType.Byte: return ReadByte();
                case PrimitiveType.SByte: return (sbyte)ReadByte();
                case PrimitiveType.Char: return ReadUtf8Char();
                // Each fixed-size case fills the front of the shared eight-byte buffer and decodes
                // from its start.
                case PrimitiveType.Int16: Fill(b[..2]); return BinaryPrimitives.ReadInt16LittleEndian(b);
                case PrimitiveType.UInt16: Fill(b[..2]); return BinaryPrimitives.ReadUInt16LittleEndian(b);
                case PrimitiveType.Int32: return ReadInt32();
                case PrimitiveType.UInt32: Fill(b[..4]); return BinaryPrimitives.ReadUInt32LittleEndian(b);
                case PrimitiveType.Int64: return ReadInt64();
                case PrimitiveType.UInt64: Fill(b); return BinaryPrimitives.ReadUInt64LittleEndian(b);
                case PrimitiveType.Single: Fill(b[..4]); return BinaryPrimitives.ReadSingleLittleEndian(b);
                case PrimitiveType.Double: Fill(b); return BinaryPrimitives.ReadDoubleLittleEndian(b);
                case PrimitiveType.Decimal: return decimal.Parse(ReadLengthPrefixedString(), CultureInfo.InvariantCulture);
                case PrimitiveType.TimeSpan: return new TimeSpan(ReadInt64());
                case PrimitiveType.DateTime:
                    long raw = ReadInt64();
                    // The top two bits hold the kind and the low 62 the ticks. A kind of 3 is
                    // clamped to Local; a top pair of 01 gives Utc.
                    var kind = (DateTimeKind)Math.Min((int)((ulong)raw >> 62), (int)DateTimeKind.Local);
                    return new DateTime(raw & 0x3FFFFFFFFFFFFFFF, kind);
                case PrimitiveType.String: return ReadLengthPrefixedString();
                case PrimitiveType.Null: return null;
                default: throw new SerializationException($"Unexpected PrimitiveType: {pt}");
            }
        }

        private char ReadUtf8Char()
        {
            byte lead = ReadByte();
            // The lead byte sets the sequence length: 0x41 takes one byte, 0xC3 two, 0xE2 three
            // and 0xF0 four. The first decoded char is returned.
            int n = lead < 0x80 ? 1 : lead < 0xE0 ? 2 : lead < 0xF0 ? 3 : 4;
            var bytes = new byte[n];
            bytes[0] = lead;
            Fill(bytes.AsSpan(1));
            return Encoding.UTF8.GetString(bytes)[0];
        }

        private void Fill(Span<byte> buf)
        {
            int i = 0;
            while (i < buf.Length && _pushback.Count > 0) buf[i++] = _pushback.Dequeue();
            if (i < buf.Length) _stream.ReadExactly(buf[i..]);
        }

        /// <summary>
        /// Hex of up to <paramref name="before"/> bytes behind and <paramref name="after"/> bytes
        /// ahead of the read position, split by '|', leaving the position as it was. A
        /// non-seekable stream shows only the bytes ahead, which are pushed back.
        /// </summary>
        internal string TryReadWindowHex(int before, int after)
        {
            try
            {
                if (_stream.CanSeek)
                {
                    long here = _stream.Position;
                    long start = Math.Max(0, here - before);
                    // Holds the bytes behind plus after bytes ahead. Near the start fewer lie
                    // behind: position 3 with before 8 keeps only 3.
                    var buf = new byte[(int)(here - start) + after];
                    _stream.Position = start;
                    int got = 0, n;
                    while (got < buf.Length && (n = _stream.Read(buf, got, buf.Length - got)) > 0) got += n;
                    _stream.Position = here;
                    int back = (int)(here - start);
                    return BitConverter.ToString(buf, 0, back) + " | " + BitConverter.ToString(buf, back, Math.Max(0, got - back));
                }

                var ahead = new List<byte>();
                int b;
                // Pending pushback bytes are taken before new stream bytes, so the window starts
                // at the true read position.
                while (ahead.Count < after && (b = _pushback.Count > 0 ? _pushback.Dequeue() : _stream.ReadByte()) >= 0)
                    ahead.Add((byte)b);
                // The peeked bytes go back in front of those still queued, keeping their order for
                // later reads.
                _pushback = new Queue<byte>(ahead.Concat(_pushback));
                return "| " + BitConverter.ToString(ahead.ToArray());
            }
            catch (Exception ex)
            {
                // The diagnostic never throws; any failure comes back as text.
                return $"(unavailable: {ex.Message})";
            }
        }

        public void Dispose()
        {
            if (!_leaveOpen) _stream.Dispose();
        }
    }
}
