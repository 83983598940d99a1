// Stand-in for Lextm.SharpSnmpLib (not served): the BER (ASN.1 basic encoding rules) tag, length and
// value layer that the SNMP data types and messages are written in.
using System;
using System.IO;

namespace Lextm.SharpSnmpLib
{
    internal static class Ber
    {
        public static void Write(Stream stream, SnmpType tag, byte[] content)
        {
            stream.WriteByte((byte)tag);
            WriteLength(stream, content.Length);
            stream.Write(content, 0, content.Length);
        }

        private static void WriteLength(Stream stream, int length)
        {
            if (length < 0x80)
            {
                stream.WriteByte((byte)length);
                return;
            }
            int bytes = length > 0xFFFFFF ? 4 : length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
            stream.WriteByte((byte)(0x80 | bytes));
            for (int i = bytes - 1; i >= 0; i--)
                stream.WriteByte((byte)(length >> (8 * i)));
        }

        /// <summary>Reads one tag and length; the content is left in the stream.</summary>
        public static SnmpType ReadHeader(Stream stream, out int length)
        {
            int tag = stream.ReadByte();
            if (tag < 0)
                throw new SnmpException("BER: message ends before a tag");
            int first = stream.ReadByte();
            if (first < 0)
                throw new SnmpException("BER: message ends before a length");
            if (first < 0x80)
            {
                length = first;
            }
            else
            {
                int bytes = first & 0x7F;
                if (bytes == 0 || bytes > 4)
                    throw new SnmpException("BER: unsupported length form");
                length = 0;
                for (int i = 0; i < bytes; i++)
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        throw new SnmpException("BER: message ends inside a length");
                    length = (length << 8) | b;
                }
            }
            if (length < 0 || length > stream.Length - stream.Position)
                throw new SnmpException("BER: length runs past the message");
            return (SnmpType)tag;
        }

        public static byte[] ReadContent(Stream stream, int length)
        {
            byte[] content = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(content, read, length - read);
                if (n <= 0)
                    throw new SnmpException("BER: message ends inside a value");
                read += n;
            }
            return content;
        }

        /// <summary>Two's complement, shortest form.</summary>
        public static byte[] EncodeInteger(long value)
        {
            int size = 8;
            while (size > 1)
            {
                long top = value >> (8 * (size - 1) - 1);
                if (top != 0 && top != -1)
                    break;
                size--;
            }
            byte[] bytes = new byte[size];
            for (int i = 0; i < size; i++)
                bytes[i] = (byte)(value >> (8 * (size - 1 - i)));
            return bytes;
        }

        public static long DecodeInteger(byte[] content)
        {
            if (content.Length == 0 || content.Length > 8)
                throw new SnmpException("BER: bad integer length " + content.Length);
            long value = (sbyte)content[0];
            for (int i = 1; i < content.Length; i++)
                value = (value << 8) | content[i];
            return value;
        }

        /// <summary>Unsigned, shortest form, with a leading zero when the top bit is set.</summary>
        public static byte[] EncodeUnsigned(ulong value)
        {
            int size = 1;
            while (size < 8 && (value >> (8 * size)) != 0)
                size++;
            bool pad = ((value >> (8 * (size - 1))) & 0x80) != 0;
            byte[] bytes = new byte[size + (pad ? 1 : 0)];
            for (int i = 0; i < size; i++)
                bytes[bytes.Length - 1 - i] = (byte)(value >> (8 * i));
            return bytes;
        }

        public static ulong DecodeUnsigned(byte[] content)
        {
            if (content.Length == 0 || content.Length > 9 || (content.Length == 9 && content[0] != 0))
                throw new SnmpException("BER: bad unsigned length " + content.Length);
            ulong value = 0;
            foreach (byte b in content)
                value = (value << 8) | b;
            return value;
        }
    }
}
