/*
 * Holds one Oracle command parameter and writes it as type, direction, then value. The value's
 * layout and size are chosen by its OracleCmdParamsType, so Type has to be known before Value is
 * written or read.
 */
using System;
using Alachisoft.NCache.Runtime.BinaryProtocol;
using Alachisoft.NCache.Runtime.BinaryProtocol.Dependencies;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// One parameter of an Oracle dependency's command: its type, direction and value, the value
    /// written in the layout of its type.
    /// </summary>
    public class OracleCmdParams : IBinaryProtocolSerializable
    {
        public OracleCmdParamsType Type { get; set; }
        public OracleParameterDirection Direction { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// 4 bytes each for type and direction, plus the value size DependencyTypesHelper gives for
        /// this Type.
        /// </summary>
        public int TotalSize => 4 + 4 + DependencyTypesHelper.GetOracleCmdParamsTypeSize(Value, Type);

        public void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.Write(ref buffer, (int)Type);
            BinaryProtocolUtils.Write(ref buffer, (int)Direction);
            BinaryProtocolUtils.WriteOracleValue(ref buffer, Value, Type);
        }

        public void Deserialize(ref Span<byte> buffer)
        {
            Type = (OracleCmdParamsType)BinaryProtocolUtils.ReadInt(ref buffer);
            Direction = (OracleParameterDirection)BinaryProtocolUtils.ReadInt(ref buffer);
            // Type has just been read from the stream, and ReadOracleValue picks the value layout
            // from it.
            Value = BinaryProtocolUtils.ReadOracleValue(ref buffer, Type);
        }
    }
}
