using System;
using Alachisoft.NCache.Runtime.BinaryProtocol;

namespace Alachisoft.NCache.Runtime.Enum
{
    /// <summary>
    /// Maps CLR types to binary protocol type tags and back, gives a tag's fixed byte size, and
    /// tests header bits.
    /// </summary>
    public static class BinaryProtocolExtensions
    {
        /// <summary>
        /// True only when every bit of flag is set in header.
        /// </summary>
        public static bool IsSet(this byte header, long flag)
        {
            return BinaryProtocolUtils.IsSet(header, flag);
        }

        /// <summary>
        /// The tag for the value's runtime type; the value must not be null.
        /// </summary>
        public static BinaryProtocolDataType GetBinaryProtocolDataType(this object value)
        {
            return value.GetType().FullName.GetBinaryProtocolDataType();
        }

        /// <summary>
        /// The tag for a CLR full type name such as "System.Int32"; "System.Object" stands for
        /// the Null tag, the reverse of GetTypeInstance.
        /// </summary>
        public static BinaryProtocolDataType GetBinaryProtocolDataType(this string typeName)
        {
            switch (typeName)
            {
                case "System.Object": return BinaryProtocolDataType.Null;
                case "System.Byte": return BinaryProtocolDataType.Byte;
                case "System.SByte": return BinaryProtocolDataType.SByte;
                case "System.Int16": return BinaryProtocolDataType.Short;
                case "System.UInt16": return BinaryProtocolDataType.UShort;
                case "System.Int32": return BinaryProtocolDataType.Int;
                case "System.UInt32": return BinaryProtocolDataType.UInt;
                case "System.Int64": return BinaryProtocolDataType.Long;
                case "System.UInt64": return BinaryProtocolDataType.ULong;
                case "System.Single": return BinaryProtocolDataType.Float;
                case "System.Double": return BinaryProtocolDataType.Double;
                case "System.Decimal": return BinaryProtocolDataType.Decimal;
                case "System.Boolean": return BinaryProtocolDataType.Bool;
                case "System.Char": return BinaryProtocolDataType.Char;
                case "System.String": return BinaryProtocolDataType.String;
                case "System.DateTime": return BinaryProtocolDataType.DateTime;
                default:
                    throw new ArgumentException($"Type '{typeName}' has no binary protocol data type.", nameof(typeName));
            }
        }

        public static Type GetTypeInstance(this BinaryProtocolDataType dataType)
        {
            switch (dataType)
            {
                case BinaryProtocolDataType.Null: return typeof(object);
                case BinaryProtocolDataType.Byte: return typeof(byte);
                case BinaryProtocolDataType.SByte: return typeof(sbyte);
                case BinaryProtocolDataType.Short: return typeof(short);
                case BinaryProtocolDataType.UShort: return typeof(ushort);
                case BinaryProtocolDataType.Int: return typeof(int);
                case BinaryProtocolDataType.UInt: return typeof(uint);
                case BinaryProtocolDataType.Long: return typeof(long);
                case BinaryProtocolDataType.ULong: return typeof(ulong);
                case BinaryProtocolDataType.Float: return typeof(float);
                case BinaryProtocolDataType.Double: return typeof(double);
                case BinaryProtocolDataType.Decimal: return typeof(decimal);
                case BinaryProtocolDataType.Bool: return typeof(bool);
                case BinaryProtocolDataType.Char: return typeof(char);
                case BinaryProtocolDataType.String: return typeof(string);
                case BinaryProtocolDataType.DateTime: return typeof(DateTime);
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataType), $"Unsupported data type: {dataType}");
            }
        }

        /// <summary>
        /// The bytes WriteObject writes for a value of a fixed-size tag, not counting the type and
        /// presence bytes; strings are sized by their callers.
        /// </summary>
        public static int GetByteSize(this BinaryProtocolDataType dataType)
        {
            switch (dataType)
            {
                case BinaryProtocolDataType.Byte:
                case BinaryProtocolDataType.SByte:
                case BinaryProtocolDataType.Bool:
                    return 1;
                case BinaryProtocolDataType.Short:
                case BinaryProtocolDataType.UShort:
                case BinaryProtocolDataType.Char:
                    return 2;
                case BinaryProtocolDataType.Int:
                case BinaryProtocolDataType.UInt:
                case BinaryProtocolDataType.Float:
                    return 4;
                case BinaryProtocolDataType.Long:
                case BinaryProtocolDataType.ULong:
                case BinaryProtocolDataType.Double:
                case BinaryProtocolDataType.DateTime:
                    return 8;
                case BinaryProtocolDataType.Decimal:
                    return 16;
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataType), $"Data type {dataType} has no fixed size.");
            }
        }
    }
}
