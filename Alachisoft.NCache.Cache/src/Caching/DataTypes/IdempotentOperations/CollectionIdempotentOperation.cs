/*
 * Names one replayable collection change by its collection op code, on top of the base idempotent
 * operation's version, payload and context. The operation type always reports CollectionOp.
 * Serialization writes the base fields first and then the op code as a single byte, and
 * Deserialize reads them back in that order. A code above 255 would be cut short by the byte cast.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Common.Collections.Operations;

namespace Alachisoft.NCache.Caching.DataTypes.IdempotentOperations
{
    /// <summary>
    /// Collection Idempotent Operation
    /// </summary>
    public class CollectionIdempotentOperation : IdempotentOperationBase
    {
        public CollectionOpCodes OpCode { get; private set; }

        public CollectionIdempotentOperation(CollectionOpCodes opCode, int version, DataTypesOperationBase dataTypeOp, OperationContext context)

            : base(version, dataTypeOp, context)
        {
            // The op code is what ExecuteCollectionIdempotentOperation switches on when the
            // operation is replayed.
            this.OpCode = opCode;
        }

        public override IdempotentOpType OperationType
        {
            get
            {
                return IdempotentOpType.CollectionOp;
            }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OpCode = (CollectionOpCodes)reader.ReadByte();

        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OpCode);

        }
    }
}
