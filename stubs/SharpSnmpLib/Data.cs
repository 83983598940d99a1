// Stand-in for Lextm.SharpSnmpLib (not served): the SNMP data types an agent reads and answers
// with, each writing and reading itself in BER.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// Only these tags exist in this stub. SharpSnmpLib's SnmpType also has Counter32, Gauge32,
    /// TimeTicks, IPAddress, Opaque and the trap, inform and report PDU tags.
    /// </summary>
    public enum SnmpType : byte
    {
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        Sequence = 0x30,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
        GetRequestPdu = 0xA0,
        GetNextRequestPdu = 0xA1,
        ResponsePdu = 0xA2,
        SetRequestPdu = 0xA3,
        GetBulkRequestPdu = 0xA5
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }

        void AppendBytesTo(Stream stream);
    }

    public sealed class SnmpException : Exception
    {
        public SnmpException(string message) : base(message)
        {
        }
    }

    public sealed class Integer32 : ISnmpData
    {
        public Integer32(int value)
        {
            ToInt32 = value;
        }

        public int ToInt32 { get; }

        public SnmpType TypeCode => SnmpType.Integer32;

        public void AppendBytesTo(Stream stream) => Ber.Write(stream, TypeCode, Ber.EncodeInteger(ToInt32));
    }

    public sealed class Counter64 : ISnmpData
    {
        public Counter64(ulong value)
        {
            ToUInt64 = value;
        }

        public ulong ToUInt64 { get; }

        public SnmpType TypeCode => SnmpType.Counter64;

        public void AppendBytesTo(Stream stream) => Ber.Write(stream, TypeCode, Ber.EncodeUnsigned(ToUInt64));
    }

    public sealed class OctetString : ISnmpData, IEquatable<OctetString>
    {
        private readonly byte[] _raw;

        /// <summary>
        /// A null text becomes an empty string here, whereas SharpSnmpLib's OctetString constructor
        /// throws ArgumentNullException for null.
        /// </summary>
        public OctetString(string text) : this(Encoding.UTF8.GetBytes(text ?? string.Empty))
        {
        }

        public OctetString(byte[] raw)
        {
            _raw = raw;
        }

        public SnmpType TypeCode => SnmpType.OctetString;

        public void AppendBytesTo(Stream stream) => Ber.Write(stream, TypeCode, _raw);

        public bool Equals(OctetString other) => other != null && _raw.SequenceEqual(other._raw);

        public override bool Equals(object obj) => Equals(obj as OctetString);

        public override int GetHashCode() => _raw.Aggregate(17, (h, b) => h * 31 + b);

        public override string ToString() => Encoding.UTF8.GetString(_raw);
    }

    public sealed class Null : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.Null;

        public void AppendBytesTo(Stream stream) => Ber.Write(stream, TypeCode, Array.Empty<byte>());
    }

    /// <summary>v2c answer for a name the agent knows no object for.</summary>
    public sealed class NoSuchObject : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.NoSuchObject;

        public void AppendBytesTo(Stream stream) => Ber.Write(stream, TypeCode, Array.Empty<byte>());
    }

    /// <summary>v2c answer for a row the agent's table does not hold.</summary>
    public sealed class NoSuchInstance : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.NoSuchInstance;

        public void AppendBytesTo(Stream stream) => Ber.Write(stream, TypeCode, Array.Empty<byte>());
    }

    /// <summary>v2c answer for a GETNEXT past the agent's last object.</summary>
    public sealed class EndOfMibView : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.EndOfMibView;

        public void AppendBytesTo(Stream stream) => Ber.Write(stream, TypeCode, Array.Empty<byte>());
    }

    /// <summary>Dotted object name, ordered arc by arc as SNMP walks them.</summary>
    public sealed class ObjectIdentifier : ISnmpData, IComparable<ObjectIdentifier>, IEquatable<ObjectIdentifier>
    {
        private readonly uint[] _arcs;

        public ObjectIdentifier(string dotted)
        {
            _arcs = dotted.Trim().TrimStart('.').Split('.').Select(uint.Parse).ToArray();
            if (_arcs.Length < 2)
                throw new ArgumentException("an object identifier has at least two arcs: " + dotted);
        }

        public ObjectIdentifier(uint[] arcs)
        {
            _arcs = arcs;
        }

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;

        public uint[] ToNumerical() => (uint[])_arcs.Clone();

        public void AppendBytesTo(Stream stream)
        {
            var content = new MemoryStream();
            WriteArc(content, _arcs[0] * 40 + _arcs[1]);
            for (int i = 2; i < _arcs.Length; i++)
                WriteArc(content, _arcs[i]);
            Ber.Write(stream, TypeCode, content.ToArray());
        }

        private static void WriteArc(Stream stream, uint arc)
        {
            int groups = 1;
            while (groups < 5 && (arc >> (7 * groups)) != 0)
                groups++;
            for (int i = groups - 1; i >= 0; i--)
                stream.WriteByte((byte)(((arc >> (7 * i)) & 0x7F) | (i > 0 ? 0x80 : 0)));
        }

        internal static ObjectIdentifier Decode(byte[] content)
        {
            var arcs = new List<uint>();
            uint arc = 0;
            foreach (byte b in content)
            {
                arc = (arc << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) != 0)
                    continue;
                if (arcs.Count == 0)
                {
                    uint first = Math.Min(arc / 40, 2);
                    arcs.Add(first);
                    arcs.Add(arc - first * 40);
                }
                else
                {
                    arcs.Add(arc);
                }
                arc = 0;
            }
            if (arcs.Count < 2)
                throw new SnmpException("BER: empty object identifier");
            return new ObjectIdentifier(arcs.ToArray());
        }

        public int CompareTo(ObjectIdentifier other)
        {
            int common = Math.Min(_arcs.Length, other._arcs.Length);
            for (int i = 0; i < common; i++)
            {
                if (_arcs[i] != other._arcs[i])
                    return _arcs[i].CompareTo(other._arcs[i]);
            }
            return _arcs.Length.CompareTo(other._arcs.Length);
        }

        public bool Equals(ObjectIdentifier other) => other != null && _arcs.SequenceEqual(other._arcs);

        public override bool Equals(object obj) => Equals(obj as ObjectIdentifier);

        public override int GetHashCode() => _arcs.Aggregate(17, (h, a) => h * 31 + (int)a);

        public override string ToString() => string.Join(".", _arcs);

        public static bool operator <(ObjectIdentifier left, ObjectIdentifier right) => left.CompareTo(right) < 0;

        public static bool operator >(ObjectIdentifier left, ObjectIdentifier right) => left.CompareTo(right) > 0;
    }

    /// <summary>One name and value pair of a request or response.</summary>
    public sealed class Variable
    {
        /// <summary>A missing value is sent as Null.</summary>
        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data ?? new Null();
        }

        public Variable(ObjectIdentifier id) : this(id, null)
        {
        }

        public ObjectIdentifier Id { get; }

        public ISnmpData Data { get; }
    }

    /// <summary>Reads a BER value back into the types above.</summary>
    internal static class DataFactory
    {
        public static ISnmpData Read(Stream stream)
        {
            SnmpType tag = Ber.ReadHeader(stream, out int length);
            byte[] content = Ber.ReadContent(stream, length);
            switch (tag)
            {
                case SnmpType.Integer32:
                    return new Integer32(checked((int)Ber.DecodeInteger(content)));
                case SnmpType.OctetString:
                    return new OctetString(content);
                case SnmpType.Null:
                    return new Null();
                case SnmpType.ObjectIdentifier:
                    return ObjectIdentifier.Decode(content);
                case SnmpType.Counter64:
                    return new Counter64(Ber.DecodeUnsigned(content));
                case SnmpType.NoSuchObject:
                    return new NoSuchObject();
                case SnmpType.NoSuchInstance:
                    return new NoSuchInstance();
                case SnmpType.EndOfMibView:
                    return new EndOfMibView();
                // Any other tag, such as Counter32, Gauge32, TimeTicks or IP address, throws here,
                // whereas SharpSnmpLib's DataFactory reads those types into their own classes.
                default:
                    throw new SnmpException("BER: unsupported type 0x" + ((byte)tag).ToString("X2"));
            }
        }

        /// <summary>Reads a constructed value's header and returns its content as its own stream.</summary>
        public static MemoryStream ReadConstructed(Stream stream, out SnmpType tag)
        {
            tag = Ber.ReadHeader(stream, out int length);
            return new MemoryStream(Ber.ReadContent(stream, length));
        }
    }
}
