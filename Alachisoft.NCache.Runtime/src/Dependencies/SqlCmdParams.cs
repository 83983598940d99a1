/*
 * Holds one SQL Server command parameter and writes its settings in a fixed order: type,
 * direction, the value in the layout its type selects, then size, nullability, locale, offset,
 * precision, scale, source column, null mapping, the two type names, source version and compare
 * options. TotalSize counts those same fields, and Deserialize reads them in that order.
 */
using System;
using System.Data;
using Alachisoft.NCache.Runtime.BinaryProtocol;
using Alachisoft.NCache.Runtime.BinaryProtocol.Dependencies;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// One parameter of a SQL dependency's command. The value is written in the layout of its
    /// CmdParamsType; SqlValue is kept in memory only.
    /// </summary>
    public class SqlCmdParams : IBinaryProtocolSerializable
    {
        public CmdParamsType Type { get; set; }
        public SqlParamDirection Direction { get; set; }
        public object Value { get; set; }
        public int Size { get; set; }
        public bool IsNullable { get; set; }
        public int LocaleID { get; set; }
        public int Offset { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public string SourceColumn { get; set; }
        public bool SourceColumnNullMapping { get; set; }
        /// <summary>
        /// Neither written by Serialize nor counted by TotalSize, so Deserialize leaves it
        /// untouched.
        /// </summary>
        public object SqlValue { get; set; }
        public string TypeName { get; set; }
        public string UdtTypeName { get; set; }
        public SqlDataRowVersion SourceVersion { get; set; }
        public SqlCmpOptions CompareInfo { get; set; }

        /// <summary>
        /// Another name for SourceVersion: both read and write the same stored value.
        /// </summary>
        public SqlDataRowVersion SrcVersion
        {
            get => SourceVersion;
            set => SourceVersion = value;
        }

        /// <summary>
        /// Seven 4-byte fields (type, direction, Size, LocaleID, Offset, SourceVersion,
        /// CompareInfo) and four 1-byte fields (IsNullable, Precision, Scale, null mapping) make 32
        /// bytes. Each string adds 4 plus its bytes, and the value adds what GetSizeInBytes
        /// reports; casting to SqlDbType works because CmdParamsType copies its numbers. An 8-byte
        /// value with strings of 3, 5 and 4 bytes gives 32 + 8 + 24 = 64.
        /// </summary>
        public int TotalSize =>
            4 + 4 + DependencyTypesHelper.GetSizeInBytes(Value, (SqlDbType)(int)Type)
            + 4 + 1 + 4 + 4 + 1 + 1
            + CacheDependency.StringSize(SourceColumn) + 1
            + CacheDependency.StringSize(TypeName) + CacheDependency.StringSize(UdtTypeName)
            + 4 + 4;

        public void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.Write(ref buffer, (int)Type);
            BinaryProtocolUtils.Write(ref buffer, (int)Direction);
            // The value is laid out for its CmdParamsType, which is why Type is written before it.
            BinaryProtocolUtils.WriteSqlValue(ref buffer, Value, Type);
            BinaryProtocolUtils.Write(ref buffer, Size);
            BinaryProtocolUtils.Write(ref buffer, IsNullable);
            BinaryProtocolUtils.Write(ref buffer, LocaleID);
            BinaryProtocolUtils.Write(ref buffer, Offset);
            BinaryProtocolUtils.Write(ref buffer, Precision);
            BinaryProtocolUtils.Write(ref buffer, Scale);
            BinaryProtocolUtils.WriteString(ref buffer, SourceColumn);
            BinaryProtocolUtils.Write(ref buffer, SourceColumnNullMapping);
            BinaryProtocolUtils.WriteString(ref buffer, TypeName);
            BinaryProtocolUtils.WriteString(ref buffer, UdtTypeName);
            BinaryProtocolUtils.Write(ref buffer, (int)SourceVersion);
            BinaryProtocolUtils.Write(ref buffer, (int)CompareInfo);
        }

        public void Deserialize(ref Span<byte> buffer)
        {
            // Reads strictly in Serialize's order: moving a field in one method and not the other
            // shifts every later read.
            Type = (CmdParamsType)BinaryProtocolUtils.ReadInt(ref buffer);
            Direction = (SqlParamDirection)BinaryProtocolUtils.ReadInt(ref buffer);
            Value = BinaryProtocolUtils.ReadSqlValue(ref buffer, Type);
            Size = BinaryProtocolUtils.ReadInt(ref buffer);
            IsNullable = BinaryProtocolUtils.ReadBool(ref buffer);
            LocaleID = BinaryProtocolUtils.ReadInt(ref buffer);
            Offset = BinaryProtocolUtils.ReadInt(ref buffer);
            Precision = BinaryProtocolUtils.ReadByte(ref buffer);
            Scale = BinaryProtocolUtils.ReadByte(ref buffer);
            SourceColumn = BinaryProtocolUtils.ReadString(ref buffer);
            SourceColumnNullMapping = BinaryProtocolUtils.ReadBool(ref buffer);
            TypeName = BinaryProtocolUtils.ReadString(ref buffer);
            UdtTypeName = BinaryProtocolUtils.ReadString(ref buffer);
            SourceVersion = (SqlDataRowVersion)BinaryProtocolUtils.ReadInt(ref buffer);
            CompareInfo = (SqlCmpOptions)BinaryProtocolUtils.ReadInt(ref buffer);
        }
    }
}
