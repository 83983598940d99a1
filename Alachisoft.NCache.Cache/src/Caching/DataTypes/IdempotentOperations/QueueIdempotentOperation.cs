/*
 * Names one replayable queue change by its queue op code and always reports the QueueOp type.
 * Serialization writes the base fields, then the op code as one byte, and Deserialize reads them
 * back in that order. PersistenceQueueIdempotentOperation appends an adjacent element id after
 * that byte.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Caching.DataTypes.Operations;

namespace Alachisoft.NCache.Caching.DataTypes.IdempotentOperations
{
    /// <summary>
    /// Queue Idempotent Operation
    /// </summary>
    public class QueueIdempotentOperation : IdempotentOperationBase
    {
        public QueueOpCodes OpCode { get; private set; }

        public QueueIdempotentOperation(QueueOpCodes opCode, int version, DataTypesOperationBase dataTypeOp, OperationContext context)

            : base(version, dataTypeOp, context)
        {
            this.OpCode = opCode;
        }

        public override IdempotentOpType OperationType
        {
            get
            {
                return IdempotentOpType.QueueOp;
            }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OpCode = (QueueOpCodes)reader.ReadByte();

        }

        /// <summary>
        /// The single op code byte must come right after the base fields, because subclasses append
        /// their own fields after it.
        /// </summary>
        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OpCode);

        }
    }
}
