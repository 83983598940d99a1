/*
 * Names one replayable dictionary change by its dictionary op code and always reports the
 * DictionaryOp type. It serializes the base fields and then the op code as one byte, and
 * Deserialize reads them back in the same order. PersistenceDictionaryIdempotentOperation extends
 * this layout with its updated keys.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Caching.DataTypes.Operations;

namespace Alachisoft.NCache.Caching.DataTypes.IdempotentOperations
{
    /// <summary>
    /// Dictionary Idempotent Operation
    /// </summary>
    public class DictionaryIdempotentOperation : IdempotentOperationBase
    {
        public DictionaryOpCodes OpCode { get; private set; }


        public DictionaryIdempotentOperation(DictionaryOpCodes opCode, int version, DataTypesOperationBase dataTypeOp, OperationContext context)
            : base(version, dataTypeOp, context)
        {
            this.OpCode = opCode;
        }

        public override IdempotentOpType OperationType
        {
            get
            {
                return IdempotentOpType.DictionaryOp;
            }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OpCode = (DictionaryOpCodes)reader.ReadByte();

        }

        /// <summary>
        /// The byte cast keeps only the low eight bits of the code, so codes must stay in the range
        /// 0 to 255 to survive the round trip.
        /// </summary>
        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OpCode);

        }
    }
}
