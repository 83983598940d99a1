/*
 * Converts cache dependencies to and from a compact binary form, and computes byte sizes for that
 * form and for the SQL, Oracle and plain parameter values those dependencies carry.
 * SerializeDependency writes a one-byte DependencyType tag and then passes the same span to the
 * dependency, or to its extensible serializer, to write the body. DeserializeDependency reads that
 * tag, and FromBuffer creates an empty instance of the matching class that then reads its own
 * body. GetDependencySize counts the same tag byte plus the same body size that
 * SerializeDependency writes. The other size helpers add a fixed width per value, and for strings
 * and byte arrays a 4-byte length prefix plus the payload bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.Runtime.BinaryProtocol.Dependencies
{
    /// <summary>
    /// <remarks>This class provides helper methods for dependency types serialization and deserialization</remarks>
    /// </summary>
    public static class DependencyTypesHelper
    {
        /// <summary>
        /// <example>
        /// SqlCacheDependency
        /// ------------------
        /// | DependencyType |
        /// ------------------
        /// |    1 Byte      |
        /// ------------------
        /// | ConnectionId   |
        /// ------------------
        /// |  4 Byte header |
        /// -----------------
        /// |     Variable   |
        /// -----------------
        ///</example>
        ///
        /// <example>
        /// KeyDependency
        /// ---------------------------
        /// | Dependency | Dependency |
        /// |   Type     |   Count    |
        /// ---------------------------
        /// | 1 Byte     |  4 Byte    |
        /// ---------------------------
        /// | KeyCount   |   SubKeys  |
        /// ---------------------------
        /// |   Key      |
        /// ------------------
        /// |   Variable     |
        /// ------------------
        /// </example>
        /// <example>
        /// FileDependency
        /// ---------------------------
        /// | Dependency |   Filename   |
        /// |    Type    |   Length     |
        /// ---------------------------
        /// | 1 Byte     |     4 Byte   |
        /// ---------------------------
        /// | Filename   | StartOption  |
        /// ---------------------------
        /// |  Filename  |   4 byte
        /// ------------------
        /// |  Variable  |
        /// ------------------
        /// </example>
        /// <example>
        /// CacheDependency
        /// -----------------
        /// | Dependency    |
        /// |      Type     |
        /// -----------------
        /// | 1 Byte        |
        /// -------------------
        /// | Json-String-Len |
        /// -----------------
        /// | 4 Byte    |
        /// -----------------
        /// | Variable  |
        /// -----------------
        /// </example>
        ///
        /// <example>
        /// AggregateDependency
        /// ---------------------------
        /// | Dependency |  Dependency |
        /// |    Type    |  Count      |
        /// ---------------------------
        /// | 1 Byte     |   4 Byte    |
        /// ---------------------------
        /// | AggrC.Type | DepC.Type
        /// ---------------------------
        /// | 1 Byte     | 1 Byte
        /// ---------------------------
        /// | JsonString-Len AggrC.Data
        /// ---------------------------
        /// |    4 Byte  | Variable
        /// ---------------------------
        /// |           DepC.Data      |
        /// ----------------------------
        /// |      Variable            |
        /// ----------------------------
        /// </example>
        /// </summary>
        public static void SerializeDependency(ref Span<byte> buffer, CacheDependency dependency)
        {
            // The tag byte must come first because DeserializeDependency uses it to choose the
            // concrete class before it reads any body bytes.
            BinaryProtocolUtils.Write(ref buffer, (byte) dependency.DependencyType);
            // Extensible dependencies write through their attached serializer. Every other type is
            // cast to IBinaryProtocolSerializable, and a dependency that does not implement that
            // interface fails the cast with InvalidCastException.
            if (dependency.DependencyType == DependencyType.ExtensibleDependency)
            {
                ((ISerializableExtensibleDependency) dependency).Serializer.Serialize(ref buffer);
            }
            else
            {
                ((IBinaryProtocolSerializable) dependency).Serialize(ref buffer);
            }
        }

        /// <summary>
        /// Reads in the same order SerializeDependency writes: tag byte, then body. The span is
        /// passed by ref, so the caller continues reading from just past this dependency.
        /// </summary>
        public static CacheDependency DeserializeDependency(ref Span<byte> buffer)
        {
            byte dependencyType;
            
            BinaryProtocolUtils.ReadByte(ref buffer, out dependencyType);
            // Any byte value converts to the enum here. Values with no case in FromBuffer throw
            // NotSupportedException after the tag byte has already been consumed.
            return FromBuffer((DependencyType) dependencyType, ref buffer);
        }

        /// <summary>
        /// Returns the tag byte plus the body size, using the same branch as SerializeDependency.
        /// For example, a key dependency whose TotalSize is 20 gives 21.
        /// </summary>
        public static int GetDependencySize(CacheDependency dependency)
        {
            int totalSize = 1 /*DependencyType*/;
            if (dependency.DependencyType == DependencyType.ExtensibleDependency)
            {
                totalSize += ((ISerializableExtensibleDependency) dependency).Serializer.TotalSize;
            }
            else
            {
                totalSize += ((IBinaryProtocolSerializable) dependency).TotalSize;
            }

            return totalSize;
        }

        /// <summary>
        /// Creates an empty instance for the tag and then fills it from the buffer. This keeps the
        /// per-type wire layout inside each dependency class.
        /// </summary>
        private static CacheDependency FromBuffer(DependencyType dependencyType, ref Span<byte> buffer)
        {
            CacheDependency cacheDependency = null;
            switch (dependencyType)
            {
                case DependencyType.CacheDependency:
                    cacheDependency = new CacheDependency();
                    break;
                case DependencyType.KeyDependency:
                    cacheDependency = new KeyDependency();
                    break;
                case DependencyType.SqlDependency:
                    cacheDependency = new SqlCacheDependency();
                    break;
                case DependencyType.FileDependency:
                    cacheDependency = new FileDependency();
                    break;
                case DependencyType.AggregateDependency:
                    cacheDependency = new AggregateCacheDependency();
                    break;
                case DependencyType.CustomDependency:
                    cacheDependency = new CustomDependency();
                    break;
                case DependencyType.DBCacheDependency:
                    cacheDependency = new DBCacheDependency();
                    break;
                // The extensible serializer reads its own body and supplies the finished
                // dependency, so the shared Deserialize call below is skipped for this case.
                case DependencyType.ExtensibleDependency:
                    ExtensibleDependencySerializer serializer = new ExtensibleDependencySerializer();
                    serializer.Deserialize(ref buffer);
                    cacheDependency = serializer.Dependency;
                    break;
                case DependencyType.OracleDependency:
                    cacheDependency = new OracleCacheDependency();
                    break;
                // An unknown tag stops decoding, because the body length of an unknown type cannot
                // be known and the rest of the buffer could not be read.
                default:
                    throw new NotSupportedException($"Dependency type '{dependencyType}' is not supported.");
            }

            // Every type except the extensible one is read through its
            // IBinaryProtocolSerializable.Deserialize, which continues from just after the tag
            // byte.
            if (dependencyType != DependencyType.ExtensibleDependency)
            {
                ((IBinaryProtocolSerializable) cacheDependency).Deserialize(ref buffer);
            }

            return cacheDependency;
        }
        
        /// <summary>
        /// Gets the total size of an IDictionary<string, OracleCmdParams> 
        /// </summary>
        public static int GetSize(IDictionary<string, OracleCmdParams> parameters)
        {
            // 4 bytes for the entry count. Each entry adds the key's byte count, 4 bytes for its
            // length, and the parameter's own TotalSize. For example, one key of 5 bytes with a
            // value TotalSize of 10 gives 4 + 9 + 10 = 23, and an empty dictionary gives 4.
            int totalSize = 4;

            foreach (var kv in parameters)
            {
                totalSize += BinaryProtocolUtils.GetByteCountUnsafe(kv.Key) + 4;
                totalSize += kv.Value.TotalSize;
            }

            return totalSize;
        }

        /// <summary>
        /// Gets the total size of an IDictionary<string, SqlCmdParams>
        /// </summary>
        public static int GetSize(IDictionary<string, SqlCmdParams> parameters)
        {
            // Same layout as the Oracle overload: a 4-byte count, then for each entry the key
            // bytes, a 4-byte key length and the value's TotalSize.
            int totalSize = 4;

            foreach (var kv in parameters)
            {
                totalSize += BinaryProtocolUtils.GetByteCountUnsafe(kv.Key) + 4;
                totalSize += kv.Value.TotalSize;
            }

            return totalSize;
        }

        /// <summary>
        /// Gets the size of a single SqlDbType in bytes
        /// </summary>
        public static int GetSizeInBytes(object value, SqlDbType sqlDbType)
        {
            // A leading byte marks whether the value is null. A null value therefore costs 1 byte
            // for any SqlDbType, and the switch is never reached.
            int size = 1; // Checking if value is of type null

            if (value == null)
                return size;

            switch (sqlDbType)
            {
                case SqlDbType.BigInt:
                    size += sizeof(long);
                    break;

                case SqlDbType.Binary:
                case SqlDbType.Image:
                case SqlDbType.VarBinary:
                    // A byte array costs its length plus a 4-byte prefix. For example, 10 bytes
                    // gives 1 + 10 + 4 = 15. A value that is not a byte[] adds nothing, not even
                    // the prefix, so it totals 1.
                    size += (value as byte[])?.Length + 4 /*length of byte array*/ ?? 0;
                    break;

                case SqlDbType.Bit:
                    size += sizeof(bool);
                    break;

                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.VarChar:
                case SqlDbType.Xml:
                    // Text types are sized from value.ToString(), so any non-null object is
                    // measured by the byte count of its string form plus a 4-byte length.
                    size += 4 /*length of string*/ + BinaryProtocolUtils.GetByteCountUnsafe(value.ToString());
                    break;

                // All four date and time types are counted at a fixed 8 bytes, whatever precision
                // the SQL type has.
                case SqlDbType.DateTime:
                case SqlDbType.SmallDateTime:
                case SqlDbType.Date:
                case SqlDbType.DateTime2:
                    size += 8;
                    break;

                case SqlDbType.Decimal:
                    size += 16; // Decimal is 128 bits
                    break;

                case SqlDbType.Float:
                    size += sizeof(double);
                    break;

                case SqlDbType.Int:
                    size += sizeof(int);
                    break;

                // Money and SmallMoney are counted at the same 16 bytes as Decimal.
                case SqlDbType.Money:
                case SqlDbType.SmallMoney:
                    size += 16;
                    break;

                case SqlDbType.Real:
                    size += sizeof(float);
                    break;

                case SqlDbType.SmallInt:
                    size += sizeof(short);
                    break;

                case SqlDbType.TinyInt:
                    size += sizeof(byte);
                    break;

                case SqlDbType.Timestamp:
                    size += sizeof(ulong); // Timestamp is an 8-byte unique binary number
                    break;

                case SqlDbType.UniqueIdentifier:
                    size += 16; // GUID is 128 bits
                    break;

                case SqlDbType.Time:
                    size += sizeof(long);
                    break;

                // These three types throw NotSupportedException, while a type with no case throws
                // ArgumentException, so callers can tell an explicit refusal from an unknown type.
                case SqlDbType.Variant:
                case SqlDbType.Udt:
                case SqlDbType.Structured:
                    throw new NotSupportedException($"SQL type {sqlDbType} is not supported for size calculation.");

                default:
                    throw new ArgumentException($"Unsupported SqlDbType: {sqlDbType}");
            }

            return size;
        }
        
        /// <summary>
        /// Gets the size of a single OracleDbType in bytes
        /// </summary>
        public static int GetOracleCmdParamsTypeSize(object value, OracleCmdParamsType dbType)
        {
            // As in GetSizeInBytes, one byte marks null, and a null value returns 1 for every
            // type.
            int totalSize = 1; // Checking if value is of type null

            if (value == null)
                return totalSize;
            switch (dbType)
            {
                case OracleCmdParamsType.Byte:
                    totalSize += 1;
                    break;
                case OracleCmdParamsType.Int16:
                    totalSize += 2;
                    break;
                case OracleCmdParamsType.Int32:
                    totalSize += 4;
                    break;
                case OracleCmdParamsType.Int64:
                    totalSize += 8;
                    break;
                case OracleCmdParamsType.Single:
                    totalSize += 4;
                    break;
                case OracleCmdParamsType.Double:
                    totalSize += 8;
                    break;
                case OracleCmdParamsType.Decimal:
                    totalSize += 16;
                    break;
                case OracleCmdParamsType.Char:
                case OracleCmdParamsType.Clob:
                case OracleCmdParamsType.Long:
                case OracleCmdParamsType.LongRaw:
                case OracleCmdParamsType.NChar:
                case OracleCmdParamsType.NClob:
                case OracleCmdParamsType.NVarchar2:
                case OracleCmdParamsType.Varchar2:
                    // Only a string payload is counted. A non-string value in a text type adds
                    // just the 4-byte length, giving 5 in total.
                    totalSize += 4 + (value as string is not null ? BinaryProtocolUtils.GetByteCountUnsafe(value as string) : 0);
                    break;
                case OracleCmdParamsType.Blob: //Byte Array
                case OracleCmdParamsType.Raw:  //Byte Array
                    // A byte[] adds its length plus 4. Any other value adds only the 4-byte
                    // prefix.
                    totalSize += 4 + ((value as byte[])?.Length ?? 0);
                    break;
                case OracleCmdParamsType.Date: //DateTime
                case OracleCmdParamsType.TimeStamp: //DateTime
                case OracleCmdParamsType.TimeStampLTZ: //DateTime
                case OracleCmdParamsType.TimeStampTZ: //DateTime
                    totalSize += 8;
                    break;
                case OracleCmdParamsType.RefCursor:
                    // IntPtr.Size follows the process bitness: 8 bytes in a 64-bit process and 4
                    // bytes in a 32-bit one, so this size differs between the two.
                    totalSize += IntPtr.Size;
                    break;
                case OracleCmdParamsType.BFile:
                case OracleCmdParamsType.XmlType:
                    totalSize += IntPtr.Size;
                    break;
                case OracleCmdParamsType.IntervalDS:
                case OracleCmdParamsType.IntervalYM:
                    totalSize += 8;
                    break;
                default:
                    throw new ArgumentException($"Unsupported OracleCmdParamsType: {dbType}");
            }


            return totalSize;
        }


        /// <summary>
        /// Gets the size Dictionary<String,object>
        /// </summary>
        public static int GetParametersDictionarySize(Dictionary<string, object> parameters)
        {
            // 4 bytes for the count. Each entry adds its key bytes plus 4, and then a width chosen
            // from the value's runtime type. For example, one key of 2 bytes mapped to an int
            // gives 4 + 6 + 4 = 14.
            int totalSize = 4;

            foreach (var kv in parameters)
            {
                totalSize += BinaryProtocolUtils.GetByteCountUnsafe(kv.Key) + 4;
                object value = kv.Value;
                // The checks go from 4-byte to 1-byte primitive types, with DateTime at 8, char at
                // 2 and bool at 1. Decimal is 16, and a string costs its bytes plus a 4-byte
                // length.
                if (value is int || value is uint || value is float)
                {
                    totalSize += 4;
                }
                else if (value is long || value is ulong || value is double || value is DateTime)
                {
                    totalSize += 8;
                }
                else if (value is short || value is ushort || value is char)
                {
                    totalSize += 2;
                }
                else if (value is byte || value is sbyte || value is bool)
                {
                    totalSize += 1;
                }
                else if (value is decimal)
                {
                    totalSize += 16;
                }
                else if (value is string s)
                {
                    totalSize += BinaryProtocolUtils.GetByteCountUnsafe(s) + 4;
                }
                else
                {
                    // Any other runtime type, such as a nested collection, throws
                    // NotSupportedException, so the whole dictionary cannot be sized.
                    throw new NotSupportedException($"Type {value.GetType()} is not supported.");
                }
            }

            return totalSize;
        }
    }
}
