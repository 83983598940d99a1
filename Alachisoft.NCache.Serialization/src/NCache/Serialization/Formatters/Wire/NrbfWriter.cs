/*
 * Writes each record field through a BinaryWriter in the layout NrbfReader reads back: byte codes,
 * little-endian numbers and length-prefixed UTF-8 strings. WritePrimitiveValue unboxes the value
 * to the type its PrimitiveType names, so a value of another type throws InvalidCastException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Alachisoft.NCache.Serialization.Formatters.Wire
{
    /// <summary>
    /// Writes the little-endian fields of a binary record stream. Strings are length-prefixed
    /// UTF-8 with a 7-bit encoded length, which is what <see cref="BinaryWriter"/> writes.
    /// </summary>
    internal sealed class NrbfWriter : IDisposable
    {
        private readonly BinaryWriter _writer;

        internal NrbfWriter(Stream stream, bool leaveOpen)
        {
            // UTF-8 encodes both strings and Write(char), so a char takes one to three bytes, as
            // ReadUtf8Char expects.
            _writer = new BinaryWriter(stream, new UTF8Encoding(false), leaveOpen);
        }

        internal void WriteRecordType(RecordType rt) => _writer.Write((byte)rt);
        internal void WriteBinaryType(BinaryType bt) => _writer.Write((byte)bt);
        internal void WritePrimitiveType(PrimitiveType pt) => _writer.Write((byte)pt);
        internal void WriteByte(byte b) => _writer.Write(b);
        internal void WriteInt32(int v) => _writer.Write(v);
        /// <summary>
        /// BinaryWriter prefixes the UTF-8 bytes with their count in 7-bit groups; 133 bytes, for
        /// example, are prefixed 0x85 0x01.
        /// </summary>
        internal void WriteLengthPrefixedString(string s) => _writer.Write(s);

        internal void WritePrimitiveValue(PrimitiveType pt, object value)
        {
            switch (pt)
            {
                case PrimitiveType.Boolean: _writer.Write((bool)value); break;
                case PrimitiveType.Byte: _writer.Write((byte)value); break;
                case PrimitiveType.SByte: _writer.Write((sbyte)value); break;
                case PrimitiveType.Char: _writer.Write((char)value); break;
                case PrimitiveType.Int16: _writer.Write((short)value); break;
                case PrimitiveType.UInt16: _writer.Write((ushort)value); break;
                case PrimitiveType.Int32: _writer.Write((int)value); break;
                case PrimitiveType.UInt32: _writer.Write((uint)value); break;
                case PrimitiveType.Int64: _writer.Write((long)value); break;
                case PrimitiveType.UInt64: _writer.Write((ulong)value); break;
                case PrimitiveType.Single: _writer.Write((float)value); break;
                case PrimitiveType.Double: _writer.Write((double)value); break;
                // Decimal travels as its invariant text form.
                case PrimitiveType.Decimal: _writer.Write(((decimal)value).ToString(CultureInfo.InvariantCulture)); break;
                case PrimitiveType.TimeSpan: _writer.Write(((TimeSpan)value).Ticks); break;
                // Ticks in the low 62 bits, DateTimeKind in the top two.
                case PrimitiveType.DateTime:
                    var dt = (DateTime)value;
                    // Ticks never exceed 62 bits, so the kind fits above them: a Utc value (kind
                    // 1) sets bit 62, and a Local value (kind 2) sets bit 63.
                    _writer.Write(dt.Ticks | ((long)dt.Kind << 62));
                    break;
                case PrimitiveType.String: _writer.Write((string)value); break;
                // Null adds no bytes, and the reader consumes none for it.
                case PrimitiveType.Null: break;
                default: throw new SerializationException($"Unexpected PrimitiveType: {pt}");
            }
        }

        /// <summary>
        /// Also disposes the stream unless it was constructed with leaveOpen.
        /// </summary>
        public void Dispose() => _writer.Dispose();
    }
}
