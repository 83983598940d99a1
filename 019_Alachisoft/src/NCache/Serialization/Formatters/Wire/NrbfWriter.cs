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
        private readonly BinaryWriter _bw;

        internal NrbfWriter(Stream stream, bool leaveOpen)
        {
            _bw = new BinaryWriter(stream, new UTF8Encoding(false), leaveOpen);
        }

        internal void WriteRecordType(RecordType rt) => _bw.Write((byte)rt);
        internal void WriteBinaryType(BinaryType bt) => _bw.Write((byte)bt);
        internal void WritePrimitiveType(PrimitiveType pt) => _bw.Write((byte)pt);
        internal void WriteByte(byte b) => _bw.Write(b);
        internal void WriteInt32(int v) => _bw.Write(v);
        internal void WriteLengthPrefixedString(string s) => _bw.Write(s);

        internal void WritePrimitiveValue(PrimitiveType pt, object value)
        {
            switch (pt)
            {
                case PrimitiveType.Boolean: _bw.Write((bool)value); break;
                case PrimitiveType.Byte: _bw.Write((byte)value); break;
                case PrimitiveType.SByte: _bw.Write((sbyte)value); break;
                case PrimitiveType.Char: _bw.Write((char)value); break;
                case PrimitiveType.Int16: _bw.Write((short)value); break;
                case PrimitiveType.UInt16: _bw.Write((ushort)value); break;
                case PrimitiveType.Int32: _bw.Write((int)value); break;
                case PrimitiveType.UInt32: _bw.Write((uint)value); break;
                case PrimitiveType.Int64: _bw.Write((long)value); break;
                case PrimitiveType.UInt64: _bw.Write((ulong)value); break;
                case PrimitiveType.Single: _bw.Write((float)value); break;
                case PrimitiveType.Double: _bw.Write((double)value); break;
                // Decimal travels as its invariant text form.
                case PrimitiveType.Decimal: _bw.Write(((decimal)value).ToString(CultureInfo.InvariantCulture)); break;
                case PrimitiveType.TimeSpan: _bw.Write(((TimeSpan)value).Ticks); break;
                // Ticks in the low 62 bits, DateTimeKind in the top two.
                case PrimitiveType.DateTime:
                    var dt = (DateTime)value;
                    _bw.Write(dt.Ticks | ((long)dt.Kind << 62));
                    break;
                case PrimitiveType.String: _bw.Write((string)value); break;
                case PrimitiveType.Null: break;
                default: throw new SerializationException($"Unexpected PrimitiveType: {pt}");
            }
        }

        public void Dispose() => _bw.Dispose();
    }
}
