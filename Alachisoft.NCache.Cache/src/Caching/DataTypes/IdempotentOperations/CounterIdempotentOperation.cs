/*
 * Names one replayable counter change by its counter op code and always reports the CounterOp
 * type. It serializes the base fields first and the op code last as a single byte, and Deserialize
 * reads them in the same order.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Caching.DataTypes.Operations;

namespace Alachisoft.NCache.Caching.DataTypes.IdempotentOperations
{
    /// <summary>
    /// Idempotent operation representing Counter operation
    /// </summary>
    public class CounterIdempotentOperation : IdempotentOperationBase
    {
        public CounterOpCodes OpCode { get; private set; }


        public CounterIdempotentOperation(CounterOpCodes opCode, int version, DataTypesOperationBase dataTypeOp, OperationContext context)
            : base(version, dataTypeOp, context)
        {
            // CounterEntry records subtractions and sets under the increment code too. On replay,
            // CounterEntry.Apply decides the real change from the payload.
            this.OpCode = opCode;
        }

        public override IdempotentOpType OperationType
        {
            get
            {
                return IdempotentOpType.CounterOp;
            }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OpCode = (CounterOpCodes)reader.ReadByte();

        }

        /// <summary>
        /// The op code goes out as one byte after the base fields.
        /// PersistenceCounterIdempotentOperation appends its value after this byte.
        /// </summary>
        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OpCode);

        }
    }
}
