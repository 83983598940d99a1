/*
 * Lays values end to end in a Span<byte> that serves as a cursor. The Write and Read methods take
 * the span by ref, copy a value at its front, then reslice past the bytes used, so a stream must
 * be read back in the same order and with the same types it was written. Scalars use native byte
 * order, and strings and byte arrays carry a 4-byte length where -1 means null.
 * WriteObject/ReadObject add a type byte and a presence byte, the Oracle and SQL pairs add a
 * one-byte null flag, and the dictionary helpers size, write and read string maps.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Runtime.Enum;

namespace Alachisoft.NCache.Runtime.BinaryProtocol
{
    public static class BinaryProtocolUtils
    {
        /// <summary>
        /// Returns true only when every bit of flag is also set in header. For header 0b1011, flag
        /// 0b0011 gives true, while flag 0b0110 gives false because bit 2 is clear. A flag of zero
        /// always yields true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsSet(long header, long flag)
        {
            return (header & flag) == flag;
        }

        /// <summary>
        /// Reads string from the data
        /// </summary>
        /// <param name="data">buffer from which string will be read</param>
        /// <param name="result">output of the operation</param>
        public static unsafe void ReadString(ref Span<byte> data, out string result)
        {
            // The first four bytes hold the UTF-8 byte count in native byte order. The span is
            // advanced past them before the count is examined, so the cursor moves by 4 even in
            // the empty and null cases. A span shorter than four bytes makes the Slice throw.
            MemoryMarshal.TryRead(data.Slice(0, 4), out int byteCount);
            data = data.Slice(4);

            // A prefix of 0 means an empty string and -1 means null; WriteString produces both,
            // and no payload bytes follow either one.
            if (byteCount == 0)
            {
                result = "";
                return;
            }

            if (byteCount == -1)
            {
                result = null;
                return;
            }

            // Any other count is taken as the payload length. A count larger than the remaining
            // span, or any other negative value, makes Slice throw ArgumentOutOfRangeException.
            Span<byte> span = data.Slice(0, byteCount);

            // Pinning the slice allows the pointer overload of UTF8.GetString, which decodes
            // exactly byteCount bytes without first copying them into an array.
            fixed (byte* ptr = &span.GetPinnableReference())
            {
                result = Encoding.UTF8.GetString(ptr, byteCount);
            }

            // Advance past the payload so the next read starts at the following field. In total
            // the call consumes 4 + byteCount bytes, e.g. 9 bytes for the 5-byte string "hello".
            data = data.Slice(byteCount);
        }

        /// <summary>
        /// Reads string from the data
        /// </summary>
        /// <param name="data">buffer from which string will be read</param>
        /// <returns>value read</returns>
        public static unsafe string ReadString(ref Span<byte> data)
        {
            // Same decoding as the out-parameter overload: a 4-byte count, then "" for 0, null for
            // -1, otherwise that many UTF-8 bytes, with the span advanced past everything
            // consumed.
            MemoryMarshal.TryRead(data.Slice(0, 4), out int byteCount);
            data = data.Slice(4);
            if (byteCount == 0)
            {
                return "";
            }
            if (byteCount == -1)
            {
                return null;
            }
            Span<byte> span = data.Slice(0, byteCount);

            string result;
            fixed (byte* ptr = &span.GetPinnableReference())
            {
                result = Encoding.UTF8.GetString(ptr, byteCount);
            }

            data = data.Slice(byteCount);
            return result;
        }

        /// <summary>
        /// Decodes the same length-prefixed layout but also hands back the raw prefix. A caller can
        /// then tell null (-1) from empty (0) by count and knows the payload size. The span moves 4
        /// bytes, plus the count when it is positive.
        /// </summary>
        public static unsafe void ReadString(ref Span<byte> data, out string result, out int byteCount)
        {
            MemoryMarshal.TryRead(data.Slice(0, 4), out byteCount);

            data = data.Slice(4);

            if (byteCount == 0)
            {
                result = "";
                return;
            }

            if (byteCount == -1)
            {
                result = null;
                return;
            }

            Span<byte> span = data.Slice(0, byteCount);

            fixed (byte* ptr = &span.GetPinnableReference())
            {
                result = Encoding.UTF8.GetString(ptr, byteCount);
            }

            data = data.Slice(byteCount);
        }

        /// <summary>
        /// Writes string into the buffer
        /// </summary>
        /// <remarks>
        /// This method will calculate and attach size of the string in the buffer
        /// </remarks>
        /// <param name="buffer">buffer to write string into</param>
        /// <param name="str">the string value to write</param>
        public static unsafe void WriteString(ref Span<byte> buffer, string str)
        {
            // Null is written as the 4-byte marker -1 with no payload, which ReadString turns back
            // into null.
            int nullMarker = -1;
            if (str == null)
            {
                MemoryMarshal.Write(buffer, ref nullMarker);
                buffer = buffer.Slice(4);
                return;
            }

            // The prefix slot is set aside first and filled in after encoding, because the UTF-8
            // byte count is only known once GetBytes has run; this avoids a separate GetByteCount
            // pass.
            Span<byte> intSlice = buffer.Slice(0, 4);
            buffer = buffer.Slice(4);

            int byteCount = 0;
            fixed (char* charStrPtr = str)
            {
                fixed (byte* byteStrPtr = &buffer.GetPinnableReference())
                {
                    // The whole remaining span is offered as the destination, so it must hold at
                    // least the encoded size or GetBytes throws ArgumentException. For "héllo" the
                    // result is 6, because é takes two bytes in UTF-8.
                    byteCount = Encoding.UTF8.GetBytes(charStrPtr, str.Length, byteStrPtr, buffer.Length);
                }
            }


            // Back-fill the prefix with the count just produced, then advance past the payload;
            // the call consumes 4 + byteCount bytes in all.
            MemoryMarshal.Write(intSlice, ref byteCount);

            buffer = buffer.Slice(byteCount);
        }

        /// <summary>
        /// Writes string into the buffer
        /// </summary>
        /// <param name="buffer">buffer to write string into</param>
        /// <param name="str">the string value to write</param>
        /// <param name="byteCount">byte count for the given string</param>
        public static unsafe void WriteString(ref Span<byte> buffer, string str, int byteCount)
        {
            // For null the byteCount argument is ignored: the prefix becomes -1 and nothing else
            // is written.
            if (str == null)
            {
                byteCount = -1;
                MemoryMarshal.Write(buffer.Slice(0, 4), ref byteCount);
                buffer = buffer.Slice(4);
                return;
            }

            // The supplied count is written as the prefix without checking, so it must be the
            // exact UTF-8 length of str, such as GetByteCountUnsafe returns. A smaller count makes
            // GetBytes throw for lack of room.
            MemoryMarshal.Write(buffer.Slice(0, 4), ref byteCount);

            buffer = buffer.Slice(4);

            // With a count of 0 only the prefix is written, matching how ReadString returns "" for
            // a zero prefix.
            if (byteCount == 0)
            {
                return;
            }

            // The destination is limited to exactly byteCount bytes, so the cursor advance below
            // matches what the prefix states.
            Span<byte> span = buffer.Slice(0, byteCount);

            fixed (char* charStrPtr = str)
            fixed (byte* byteStrPtr = &span.GetPinnableReference())
            {
                Encoding.UTF8.GetBytes(charStrPtr, str.Length, byteStrPtr, byteCount);
            }

            buffer = buffer.Slice(byteCount);
        }

        /// <summary>
        /// Writes the 9-byte packet header: one leading byte followed by the 8-byte commandHeader
        /// in native byte order, leaving the span just past it.
        /// </summary>
        public static void WriteHeader(ref Span<byte> span, ref long commandHeader)
        {
            #region add packet initialiser
            // The leading byte is always written as 3; ReadHeader skips it without looking at its
            // value.
            span[0] = 3;
            span = span.Slice(1);
            MemoryMarshal.Write(span.Slice(0, 8), ref commandHeader);
            span = span.Slice(8);
            #endregion
        }

        public static void ReadHeader(ref Span<byte> buffer, out long commandHeader)
        {
            #region remove packet initialiser
            // Counterpart of WriteHeader: the first byte is skipped unread, then the next 8 bytes
            // become commandHeader, which can be tested with IsSet. The call consumes 9 bytes in
            // total.
            buffer = buffer.Slice(1);
            MemoryMarshal.TryRead(buffer.Slice(0, 8), out commandHeader);
            buffer = buffer.Slice(8);
            #endregion
        }
        #region Serialization

        #region Write Data
        /// <summary>
        /// The Write overloads store the value's raw bytes at the front of the span in native byte
        /// order, then advance by the type's size (float 4, double 8, decimal 16, bool 1, char 2).
        /// A span shorter than that size throws.
        /// </summary>
        public static void Write(ref Span<byte> buffer, float value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(4);
        }

        public static void Write(ref Span<byte> buffer, double value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(8);
        }

        /// <summary>
        /// A decimal is copied as its 16-byte in-memory layout, which ReadDecimal reads back byte
        /// for byte.
        /// </summary>
        public static void Write(ref Span<byte> buffer, decimal value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(16);
        }

        /// <summary>
        /// A bool takes one byte holding its in-memory representation; ReadObject's Bool case
        /// treats any nonzero byte as true.
        /// </summary>
        public static void Write(ref Span<byte> buffer, bool value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(1);
        }

        public static void Write(ref Span<byte> buffer, byte value)
        {
            buffer[0] = value;
            buffer = buffer.Slice(1);
        }

        public static void Write(ref Span<byte> buffer, char value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(2);
        }

        public static void Write(ref Span<byte> buffer, int value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(4);
        }

        public static void Write(ref Span<byte> buffer, long value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(8);
        }

        /// <summary>
        /// Goes through BitConverter.GetBytes, which allocates a 2-byte array on each call. The
        /// bytes come out in the same native order as the other overloads, so ReadShort reads them
        /// back.
        /// </summary>
        public static void Write(ref Span<byte> buffer, short value)
        {
            BitConverter.GetBytes(value).CopyTo(buffer);
            buffer = buffer.Slice(2);
        }

        public static void Write(ref Span<byte> buffer, ulong value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(8);
        }

        public static void Write(ref Span<byte> buffer, sbyte value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(1);
        }

        public static void Write(ref Span<byte> buffer, uint value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(4);
        }

        public static void Write(ref Span<byte> buffer, ushort value)
        {
            MemoryMarshal.Write(buffer, ref value);
            buffer = buffer.Slice(2);
        }


        /// <summary>
        /// Writes a 4-byte length, then the bytes. Null becomes length -1 and an empty array
        /// becomes length 0, neither with a payload, which is the layout ReadBytes expects. For {1,
        /// 2, 3} the span advances by 7.
        /// </summary>
        public static void Write(ref Span<byte> buffer, byte[] bytes)
        {
            int length = bytes != null ? bytes.Length : -1;

            BinaryProtocolUtils.Write(ref buffer, length);

            if (length == -1)
            {
                return;
            }

            bytes.CopyTo(buffer);
            buffer = buffer.Slice(bytes.Length);
        }
        #endregion


        #region Read Data

        /// <summary>
        /// The Read methods mirror the Write overloads: they reinterpret the leading bytes in
        /// native byte order and advance by the type's size, so a value must be read with the same
        /// type and width it was written with.
        /// </summary>
        public static void ReadFloat(ref Span<byte> buffer, out float value)
        {
            value = MemoryMarshal.Read<float>(buffer);
            buffer = buffer.Slice(4);
        }

        public static void ReadDouble(ref Span<byte> buffer, out double value)
        {
            value = MemoryMarshal.Read<double>(buffer);
            buffer = buffer.Slice(8);
        }

        public static void ReadDecimal(ref Span<byte> buffer, out decimal value)
        {
            value = MemoryMarshal.Read<decimal>(buffer);
            buffer = buffer.Slice(16);
        }

        /// <summary>
        /// Returns the first byte reinterpreted as a bool and advances by one; ReadOracleValue and
        /// ReadSqlValue use it for their leading null flag.
        /// </summary>
        public static bool ReadBool(ref Span<byte> buffer)
        {
            bool result = MemoryMarshal.Read<bool>(buffer);
            buffer = buffer.Slice(1);
            return result;
        }



        /// <summary>
        /// TryRead fails when fewer than four bytes remain. The fallback then slices to 4, which
        /// throws ArgumentOutOfRangeException, so a short buffer ends in an exception rather than a
        /// zero value.
        /// </summary>
        public static void ReadInt(ref Span<byte> buffer, out int value)
        {
            if (!MemoryMarshal.TryRead(buffer, out value))
            {
                value = MemoryMarshal.Read<int>(buffer.Slice(0, 4));
            }

            buffer = buffer.Slice(4);
        }
        /// <summary>
        /// Returning form of ReadInt with the same short-buffer behaviour, for places that need a
        /// length or count inline.
        /// </summary>
        public static int ReadInt(ref Span<byte> buffer)
        {
            int value = 0;
            if (!MemoryMarshal.TryRead(buffer, out value))
            {
                value = MemoryMarshal.Read<int>(buffer.Slice(0, 4));
            }

            buffer = buffer.Slice(4);

            return value;
        }

        /// <summary>
        /// Eight-byte counterpart of ReadInt. The DateTime cases below use it, since they store
        /// ticks or ToBinary values as a long.
        /// </summary>
        public static void ReadLong(ref Span<byte> buffer, out long value)
        {
            if (!MemoryMarshal.TryRead(buffer, out value))
            {
                value = MemoryMarshal.Read<long>(buffer.Slice(0, 8));
            }
            buffer = buffer.Slice(8);
        }

        public static long ReadLong(ref Span<byte> buffer)
        {
            long value = 0;
            if (!MemoryMarshal.TryRead(buffer, out value))
            {
                value = MemoryMarshal.Read<long>(buffer.Slice(0, 8));
            }
            buffer = buffer.Slice(8);
            return value;
        }

        public static void ReadShort(ref Span<byte> buffer, out short value)
        {
            if (!MemoryMarshal.TryRead(buffer, out value))
            {
                value = MemoryMarshal.Read<short>(buffer.Slice(0, 2));
            }

            buffer = buffer.Slice(2);
        }

        public static void ReadULong(ref Span<byte> buffer, out ulong value)
        {
            if (!MemoryMarshal.TryRead(buffer, out value))
            {
                value = MemoryMarshal.Read<ulong>(buffer.Slice(0, 8));
            }
            buffer = buffer.Slice(8);
        }

        public static void ReadByte(ref Span<byte> buffer, out byte value)
        {
            value = buffer[0];
            buffer = buffer.Slice(1);
        }

        public static byte ReadByte(ref Span<byte> buffer)
        {
            byte value = buffer[0];
            buffer = buffer.Slice(1);
            return value;
        }

        /// <summary>
        /// Reads the layout written by Write(byte[]): a 4-byte length, with -1 giving null and 0
        /// giving a new empty array. Otherwise that many bytes are copied into a new array that
        /// does not alias the buffer. On a little-endian machine the bytes 2, 0, 0, 0, 9, 8 return
        /// {9, 8} and advance the span by 6.
        /// </summary>
        public static byte[] ReadBytes(ref Span<byte> buffer)
        {
            int length;
            BinaryProtocolUtils.ReadInt(ref buffer, out length);

            if (length == -1)
            {
                return null;
            }

            if (length == 0)
            {
                return new byte[0];
            }

            Span<byte> value = buffer.Slice(0, length);

            buffer = buffer.Slice(length);
            return value.ToArray();
        }

        public static void ReadChar(ref Span<byte> buffer, out char charValue)
        {
            charValue = MemoryMarshal.Read<char>(buffer);
            buffer = buffer.Slice(2);
        }

        public static void ReadSByte(ref Span<byte> buffer, out sbyte sbyteValue)
        {
            sbyteValue = MemoryMarshal.Read<sbyte>(buffer);
            buffer = buffer.Slice(1);
        }

        public static void ReadUInt(ref Span<byte> buffer, out uint uintValue)
        {
            uintValue = MemoryMarshal.Read<uint>(buffer);
            buffer = buffer.Slice(4);
        }

        public static void ReadUShort(ref Span<byte> buffer, out ushort ushortValue)
        {
            ushortValue = MemoryMarshal.Read<ushort>(buffer);
            buffer = buffer.Slice(2);
        }
        #endregion

        /// <summary>
        /// Returns the UTF-8 byte count without the 4-byte prefix. Null counts as 0, so callers
        /// sizing a WriteString add 4 for the prefix separately, which also covers the -1 marker
        /// written for null.
        /// </summary>
        public static unsafe int GetByteCountUnsafe(string str)
        {
            if (str == null)
            {
                return 0;
            }

            fixed (char* strPtr = str)
            {
                return Encoding.UTF8.GetByteCount(strPtr, str.Length);
            }
        }

        /// <summary>
        /// Encodes str as UTF-8 at the start of buffer and returns the count, with no length
        /// prefix; despite the ref parameter the span is not advanced. str is read for its Length,
        /// so a null string throws, and a buffer too small for the encoding makes GetBytes throw
        /// ArgumentException.
        /// </summary>
        public static unsafe int GetBytesUnsafe(ref Span<byte> buffer, string str)
        {
            fixed (char* charStrPtr = str)
            {
                fixed (byte* byteStrPtr = &buffer.GetPinnableReference())
                {
                    return Encoding.UTF8.GetBytes(charStrPtr, str.Length, byteStrPtr, buffer.Length);
                }
            }
        }

        /// <summary>
        /// Writes a tagged value: one byte with the data type, one byte that is 1 when a value
        /// follows and 0 for null, then the payload chosen by dataType. The casts unbox, so value
        /// must already be exactly the CLR type named by dataType; an int boxed for the Long case
        /// throws InvalidCastException.
        /// </summary>
        public static void WriteObject(ref Span<byte> buffer, object value, BinaryProtocolDataType dataType)
        {
            Write(ref buffer, (byte)dataType);
            Write(ref buffer, value != null ? (byte)1 : (byte)0);

            // For null only the two header bytes are written, whatever dataType says.
            if (value == null)
            {
                return;

            }

            switch (dataType)
            {
                case BinaryProtocolDataType.Byte:
                    Write(ref buffer, (byte)value);
                    break;
                case BinaryProtocolDataType.Int:
                    Write(ref buffer, (int)value);
                    break;
                case BinaryProtocolDataType.Long:
                    Write(ref buffer, (long)value);
                    break;
                case BinaryProtocolDataType.Short:
                    Write(ref buffer, (short)value);
                    break;
                case BinaryProtocolDataType.Float:
                    Write(ref buffer, (float)value);
                    break;
                case BinaryProtocolDataType.Double:
                    Write(ref buffer, (double)value);
                    break;
                case BinaryProtocolDataType.Decimal:
                    Write(ref buffer, (decimal)value);
                    break;
                case BinaryProtocolDataType.String:
                    WriteString(ref buffer, (string)value);
                    break;
                // Only the tick count is stored, so DateTime.Kind is lost; ReadObject rebuilds the
                // value with new DateTime(ticks), which has Kind Unspecified.
                case BinaryProtocolDataType.DateTime:
                    Write(ref buffer, ((DateTime)value).Ticks);
                    break;
                case BinaryProtocolDataType.Bool:
                    Write(ref buffer, (bool)value);
                    break;
                case BinaryProtocolDataType.Char:
                    Write(ref buffer, (char)value);
                    break;
                case BinaryProtocolDataType.SByte:
                    Write(ref buffer, (sbyte)value);
                    break;
                case BinaryProtocolDataType.UInt:
                    Write(ref buffer, (uint)value);
                    break;
                case BinaryProtocolDataType.ULong:
                    Write(ref buffer, (ulong)value);
                    break;
                case BinaryProtocolDataType.UShort:
                    Write(ref buffer, (ushort)value);
                    break;
                // A Null type with a non-null value writes just the two header bytes, the same as
                // a null value.
                case BinaryProtocolDataType.Null:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataType), $"Unsupported QueryInfoDataType: {dataType}");
            }
        }

        /// <summary>
        /// Reads what WriteObject wrote. The type byte is returned through dataType even when the
        /// value is null, then the presence byte decides whether a payload follows. Values come
        /// back boxed in the CLR type that matches the tag.
        /// </summary>
        public static object ReadObject(ref Span<byte> buffer, out BinaryProtocolDataType dataType, int byteCount = -1)
        {
            ReadByte(ref buffer, out byte typeByte);
            dataType = (BinaryProtocolDataType)typeByte;

            ReadByte(ref buffer, out byte nullCheck);

            // Only a presence byte of exactly 1 means a value follows; 0 or any other byte yields
            // null with no payload consumed.
            bool isNull = (nullCheck != 1);

            if (isNull)
                return null;

            switch (dataType)
            {
                case BinaryProtocolDataType.Byte:
                    ReadByte(ref buffer, out byte value1);
                    return value1;
                case BinaryProtocolDataType.Int:
                    ReadInt(ref buffer, out int value2);
                    return value2;
                case BinaryProtocolDataType.Long:
                    ReadLong(ref buffer, out long value3);
                    return value3;
                case BinaryProtocolDataType.Short:
                    ReadShort(ref buffer, out short value4);
                    return value4;
                case BinaryProtocolDataType.Float:
                    ReadFloat(ref buffer, out float value5);
                    return value5;
                case BinaryProtocolDataType.Double:
                    ReadDouble(ref buffer, out double value6);
                    return value6;
                case BinaryProtocolDataType.Decimal:
                    ReadDecimal(ref buffer, out decimal value7);
                    return value7;
                case BinaryProtocolDataType.String:
                    ReadString(ref buffer, out string value8);
                    return value8;
                case BinaryProtocolDataType.DateTime:
                    ReadLong(ref buffer, out long value9);
                    return new DateTime(value9);
                case BinaryProtocolDataType.Bool:
                    // The bool is read as a raw byte, so any nonzero byte gives true, not only 1.
                    ReadByte(ref buffer, out byte value10);
                    return value10 == 0 ? false : true;
                case BinaryProtocolDataType.Char:
                    ReadChar(ref buffer, out char value11);
                    return value11;
                case BinaryProtocolDataType.SByte:
                    ReadSByte(ref buffer, out sbyte value12);
                    return value12;
                case BinaryProtocolDataType.UInt:
                    ReadUInt(ref buffer, out uint value13);
                    return value13;
                case BinaryProtocolDataType.ULong:
                    ReadULong(ref buffer, out ulong value14);
                    return value14;
                case BinaryProtocolDataType.UShort:
                    ReadUShort(ref buffer, out ushort value15);
                    return value15;
                // A Null tag with a presence byte of 1 leaves the switch and returns null with no
                // payload read.
                case BinaryProtocolDataType.Null:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataType), $"Unsupported QueryInfoDataType: {dataType}");
            }

            return default;
        }

        /// <summary>
        /// Reads a value written by WriteOracleValue: a one-byte flag that is true for null, then
        /// the payload laid out by type. The flag has the opposite sense to ReadObject's presence
        /// byte, so the two formats are not interchangeable.
        /// </summary>
        public static object ReadOracleValue(ref Span<byte> buffer, OracleCmdParamsType type)
        {
            bool isNull = ReadBool(ref buffer);

            if (isNull)
                return null;

            switch (type)
            {
                case OracleCmdParamsType.Byte:
                    ReadByte(ref buffer, out byte value1);
                    return value1;
                case OracleCmdParamsType.Int16:
                    ReadShort(ref buffer, out short value2);
                    return value2;
                case OracleCmdParamsType.Int32:
                    ReadInt(ref buffer, out int value3);
                    return value3;
                case OracleCmdParamsType.Int64:
                    ReadLong(ref buffer, out long value4);
                    return value4;
                case OracleCmdParamsType.Single:
                    ReadFloat(ref buffer, out float value5);
                    return value5;
                case OracleCmdParamsType.Double:
                    ReadDouble(ref buffer, out double value6);
                    return value6;
                case OracleCmdParamsType.Decimal:
                    ReadDecimal(ref buffer, out decimal value7);
                    return value7;
                case OracleCmdParamsType.Char:
                case OracleCmdParamsType.Clob:
                case OracleCmdParamsType.Long:
                case OracleCmdParamsType.NChar:
                case OracleCmdParamsType.NClob:
                case OracleCmdParamsType.NVarchar2:
                case OracleCmdParamsType.Varchar2:
                    ReadString(ref buffer, out string value9);
                    return value9;
                // Blob and Raw carry a 4-byte length and the raw bytes, with no -1 marker because
                // the flag already handles null. The bytes are copied so the array outlives the
                // buffer. A negative length makes the array allocation throw OverflowException.
                case OracleCmdParamsType.Blob:
                case OracleCmdParamsType.Raw:
                    ReadInt(ref buffer, out int length);
                    var value10 = new byte[length];
                    buffer.Slice(0, length).CopyTo(value10);
                    buffer = buffer.Slice(length);
                    return value10;
                // All date and timestamp types come back from an 8-byte DateTime.ToBinary value,
                // which keeps ticks and DateTime.Kind and nothing more.
                case OracleCmdParamsType.Date:
                case OracleCmdParamsType.TimeStamp:
                case OracleCmdParamsType.TimeStampLTZ:
                case OracleCmdParamsType.TimeStampTZ:
                    ReadLong(ref buffer, out long value12);
                    return DateTime.FromBinary(value12);
                // These types have no payload in this format: after a false null flag the reader
                // returns null and consumes nothing more, matching WriteOracleValue, which writes
                // only the flag for them.
                case OracleCmdParamsType.BFile:
                case OracleCmdParamsType.RefCursor:
                case OracleCmdParamsType.XmlType:
                    return null;
                case OracleCmdParamsType.IntervalDS:
                case OracleCmdParamsType.IntervalYM:
                    return null;
                default:
                    throw new ArgumentException($"Unsupported OracleCmdParamsType: {type}");
            }
        }

        /// <summary>
        /// Writes the null flag (true for null), then a payload per type. Numeric types go through
        /// Convert, so any convertible input, such as the string "42" for Int32, is accepted. The
        /// string and Blob/Raw cases cast directly and need the exact type.
        /// </summary>
        public static void WriteOracleValue(ref Span<byte> buffer, object value, OracleCmdParamsType type)
        {
            Write(ref buffer, value == null);

            if (value == null)
            {
                return;
            }

            switch (type)
            {
                case OracleCmdParamsType.Byte:
                    Write(ref buffer, Convert.ToByte(value));
                    break;
                case OracleCmdParamsType.Int16:
                    Write(ref buffer, Convert.ToInt16(value));
                    break;
                case OracleCmdParamsType.Int32:
                    Write(ref buffer, Convert.ToInt32(value));
                    break;
                case OracleCmdParamsType.Int64:
                    Write(ref buffer, Convert.ToInt64(value));
                    break;
                case OracleCmdParamsType.Single:
                    Write(ref buffer, Convert.ToSingle(value));
                    break;
                case OracleCmdParamsType.Double:
                    Write(ref buffer, Convert.ToDouble(value));
                    break;
                case OracleCmdParamsType.Decimal:
                    Write(ref buffer, Convert.ToDecimal(value));
                    break;
                case OracleCmdParamsType.Char:
                case OracleCmdParamsType.NChar:
                case OracleCmdParamsType.NVarchar2:
                case OracleCmdParamsType.Varchar2:
                    var value2 = (string)value;
                    WriteString(ref buffer, value2);
                    break;
                case OracleCmdParamsType.Clob:
                case OracleCmdParamsType.Long:
                case OracleCmdParamsType.NClob:
                    var value3 = (string)value;
                    WriteString(ref buffer, value3);
                    break;
                // Length, then bytes: the layout ReadOracleValue's Blob/Raw case reads back. There
                // is no -1 branch as in Write(byte[]), because the flag already covered null.
                case OracleCmdParamsType.Blob:
                case OracleCmdParamsType.Raw:
                    var value4 = (byte[])value;
                    Write(ref buffer, value4.Length);
                    value4.CopyTo(buffer);
                    buffer = buffer.Slice(value4.Length);
                    break;
                case OracleCmdParamsType.Date:
                case OracleCmdParamsType.TimeStamp:
                case OracleCmdParamsType.TimeStampLTZ:
                case OracleCmdParamsType.TimeStampTZ:
                    // Convert.ChangeType accepts a DateTime or any IConvertible that converts to
                    // one, such as a date string; ToBinary then packs ticks and Kind into one
                    // long.
                    var value6 = (DateTime)Convert.ChangeType(value, typeof(DateTime));
                    Write(ref buffer, value6.ToBinary());
                    break;
                // For these types only the flag is written, so a non-null value goes out as a
                // present but empty entry that the reader turns into null.
                case OracleCmdParamsType.BFile:
                case OracleCmdParamsType.RefCursor:
                case OracleCmdParamsType.XmlType:
                    break;
                case OracleCmdParamsType.IntervalDS:
                case OracleCmdParamsType.IntervalYM:
                    break;
                default:
                    throw new ArgumentException($"Unsupported OracleCmdParamsType: {type}");
            }
        }

        /// <summary>
        /// SQL counterpart of WriteOracleValue with the same leading null flag (true for null). The
        /// payload layout for each CmdParamsType must match ReadSqlValue case by case, since
        /// nothing else in the stream records the type.
        /// </summary>
        public static void WriteSqlValue(ref Span<byte> buffer, object value, CmdParamsType type)
        {
            Write(ref buffer, value == null);
            if (value == null)
            {
                return;
            }

            switch (type)
            {
                case CmdParamsType.BigInt:
                    Write(ref buffer, Convert.ToInt64(value));
                    break;
                // Binary uses Write(byte[]), a length prefix then the bytes; VarBinary below
                // writes the same layout by hand, and both are read back as length-prefixed
                // arrays.
                case CmdParamsType.Binary:
                    Write(ref buffer, (byte[])value);
                    break;
                // Bit is stored as a one-byte bool; ReadSqlValue returns it as a boxed byte, 0 or
                // 1, rather than a bool.
                case CmdParamsType.Bit:
                    Write(ref buffer, Convert.ToBoolean(value));
                    break;
                case CmdParamsType.Char:
                    var value4 = Convert.ToString(value);
                    WriteString(ref buffer, value4);
                    break;
                case CmdParamsType.DateTime:
                    Write(ref buffer, (Convert.ToDateTime(value).ToBinary()));
                    break;
                case CmdParamsType.Decimal:
                    Write(ref buffer, Convert.ToDecimal(value));
                    break;
                // Float maps to an 8-byte double and Real to a 4-byte float, and each is read back
                // with the same width.
                case CmdParamsType.Float:
                    Write(ref buffer, Convert.ToDouble(value));
                    break;
                case CmdParamsType.Int:
                    Write(ref buffer, Convert.ToInt32(value));
                    break;
                case CmdParamsType.Money:
                case CmdParamsType.SmallMoney:
                    Write(ref buffer, Convert.ToDecimal(value));
                    break;
                case CmdParamsType.NChar:
                case CmdParamsType.NVarChar:
                    var value5 = Convert.ToString(value);
                    WriteString(ref buffer, value5);
                    break;
                case CmdParamsType.Real:
                    Write(ref buffer, Convert.ToSingle(value));
                    break;
                // The value must be a boxed Guid. Its 16 bytes from ToByteArray go out with no
                // prefix, and new Guid(byte[]) restores it on read.
                case CmdParamsType.UniqueIdentifier:
                    Guid value6 = (Guid)value;
                    value6.ToByteArray().CopyTo(buffer);
                    buffer = buffer.Slice(16);
                    break;
                case CmdParamsType.SmallDateTime:
                case CmdParamsType.Date:
                    Write(ref buffer, Convert.ToDateTime(value).ToBinary());
                    break;
                case CmdParamsType.SmallInt:
                    Write(ref buffer, Convert.ToInt16(value));
                    break;
                case CmdParamsType.TinyInt:
                    Write(ref buffer, Convert.ToByte(value));
                    break;
                case CmdParamsType.VarBinary:
                    var value7 = (byte[])value;
                    Write(ref buffer, value7.Length);
                    value7.CopyTo(buffer);
                    buffer = buffer.Slice(value7.Length);
                    break;
                case CmdParamsType.VarChar:
                    var value8 = Convert.ToString(value);
                    WriteString(ref buffer, value8);
                    break;
                // These types, like Time below, write only the null flag and read back as null.
                case CmdParamsType.Xml:
                case CmdParamsType.Udt:
                case CmdParamsType.Structured:
                    break;
                // Both go through Convert.ToDateTime, so the input must convert to a DateTime;
                // ToBinary then keeps its Kind.
                case CmdParamsType.DateTime2:
                case CmdParamsType.DateTimeOffset:
                    Write(ref buffer, Convert.ToDateTime(value).ToBinary());
                    break;
                case CmdParamsType.Time:
                    break;
                default:
                    throw new ArgumentException($"Unsupported CmdParamsType: {type}");
            }
        }

        /// <summary>
        /// Reads what WriteSqlValue wrote: a one-byte flag that is true for null, then a payload
        /// whose width comes only from type. A wrong type misaligns every later read from the same
        /// span.
        /// </summary>
        public static object ReadSqlValue(ref Span<byte> buffer, CmdParamsType type)
        {
            bool isNull = ReadBool(ref buffer);

            if (isNull)
                return null;

            switch (type)
            {
                case CmdParamsType.BigInt:
                    ReadLong(ref buffer, out long value1);
                    return value1;
                case CmdParamsType.Binary:
                    return ReadBytes(ref buffer);
                // Read as a byte to mirror the one-byte bool that was written; callers get a boxed
                // byte, not a bool.
                case CmdParamsType.Bit:
                    ReadByte(ref buffer, out byte value3);
                    return value3;
                case CmdParamsType.Char:
                    ReadString(ref buffer, out string value4);
                    return value4;
                case CmdParamsType.DateTime:
                    ReadLong(ref buffer, out long value5);
                    return DateTime.FromBinary(value5);
                case CmdParamsType.Decimal:
                    ReadDecimal(ref buffer, out decimal value6);
                    return value6;
                case CmdParamsType.Float:
                    ReadDouble(ref buffer, out double value7);
                    return value7;
                case CmdParamsType.Int:
                    ReadInt(ref buffer, out int value8);
                    return value8;
                case CmdParamsType.Money:
                case CmdParamsType.SmallMoney:
                    ReadDecimal(ref buffer, out decimal value9);
                    return value9;
                case CmdParamsType.NChar:
                case CmdParamsType.NVarChar:
                    ReadString(ref buffer, out string value10);
                    return value10;
                case CmdParamsType.Real:
                    ReadFloat(ref buffer, out float value11);
                    return value11;
                // A fixed 16 bytes with no length prefix, copied out before the span advances.
                case CmdParamsType.UniqueIdentifier:
                    byte[] bytesRead = new byte[16];
                    buffer.Slice(0, 16).CopyTo(bytesRead);
                    buffer = buffer.Slice(16);
                    return new Guid(bytesRead);
                case CmdParamsType.SmallDateTime:
                case CmdParamsType.Date:
                    ReadLong(ref buffer, out long value12);
                    return DateTime.FromBinary(value12);
                case CmdParamsType.SmallInt:
                    ReadShort(ref buffer, out short value13);
                    return value13;
                case CmdParamsType.TinyInt:
                    ReadByte(ref buffer, out byte value14);
                    return value14;
                case CmdParamsType.VarBinary:
                    ReadInt(ref buffer, out int length);
                    var value15 = new byte[length];
                    buffer.Slice(0, length).CopyTo(value15);
                    buffer = buffer.Slice(length);
                    return value15;
                case CmdParamsType.VarChar:
                    ReadString(ref buffer, out string value16);
                    return value16;
                case CmdParamsType.Xml:
                case CmdParamsType.Udt:
                case CmdParamsType.Structured:
                    return null;
                case CmdParamsType.DateTime2:
                case CmdParamsType.DateTimeOffset:
                    ReadLong(ref buffer, out long value17);
                    return DateTime.FromBinary(value17);
                case CmdParamsType.Time:
                    return null;
                default:
                    throw new ArgumentException($"Unsupported CmdParamsType: {type}");
            }
        }

        /// <summary>
        /// Returns the byte size SerializeDictionary writes: 4 for the count plus, per entry, the
        /// key and value UTF-8 lengths with 4 bytes of prefix each. For {"a": "bc"} that is 4 + (1
        /// + 4) + (2 + 4) = 15. A null key or value counts as 0 payload bytes, matching its bare -1
        /// prefix. A null dictionary throws here, while SerializeDictionary writes one as the
        /// 4-byte count -1.
        /// </summary>
        internal static int GetDictionaryByteCount(IDictionary<string, string> parameters)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));

            int size = 4;

            foreach (var kvp in parameters)
            {
                size += GetByteCountUnsafe(kvp.Key) + 4 + GetByteCountUnsafe(kvp.Value) + 4;
            }

            return size;
        }

        /// <summary>
        /// Writes the entry count, or -1 for a null dictionary, then each key and value as
        /// length-prefixed strings in the dictionary's enumeration order. The span must already be
        /// large enough, e.g. sized with GetDictionaryByteCount.
        /// </summary>
        internal static void SerializeDictionary(ref Span<byte> buffer, IDictionary<string, string> parameters)
        {
            if (parameters == null)
            {
                Write(ref buffer, -1);
            }
            else
            {
                Write(ref buffer, parameters.Count);

                foreach (KeyValuePair<string, string> parameter in parameters)
                {
                    WriteString(ref buffer, parameter.Key);
                    WriteString(ref buffer, parameter.Value);
                }
            }
        }

        /// <summary>
        /// Reads the count written by SerializeDictionary, returning null for -1 and an empty
        /// dictionary for 0, then rebuilds the entries in stream order.
        /// </summary>
        internal static IDictionary<string, string> DeserializeDictionary(ref Span<byte> buffer)
        {
            ReadInt(ref buffer, out int parameterCount);

            if (parameterCount == -1)
                return null;

            IDictionary<string, string> parameters = new Dictionary<string, string>();

            for (int i = 0; i < parameterCount; i++)
            {
                ReadString(ref buffer, out string key);
                ReadString(ref buffer, out string val);
                // The indexer lets a repeated key overwrite the earlier value instead of throwing;
                // a null key still makes Dictionary throw ArgumentNullException.
                parameters[key] = val;
            }

            return parameters;
        }

        /// <summary>
        /// Writes the decimal text of data as UTF-8 at the start of buffer and zero-fills the rest,
        /// with no length prefix. The buffer is taken by value, so the caller's span is not
        /// advanced. For data 42 and a 6-byte buffer the result is '4', '2', 0, 0, 0, 0; a buffer
        /// shorter than the text makes GetBytesUnsafe throw.
        /// </summary>
        public static void WriteStringBytes(Span<byte> buffer, long data)
        {
            string dataAsStr = data.ToString();
            int byteCount = BinaryProtocolUtils.GetBytesUnsafe(ref buffer, dataAsStr);
            // Zero-filling from byteCount onward clears whatever bytes were in the tail of the
            // buffer.
            for (int i = byteCount; i < buffer.Length; i++)
            {
                buffer[i] = 0;
            }
        }
        #endregion
    }
}
