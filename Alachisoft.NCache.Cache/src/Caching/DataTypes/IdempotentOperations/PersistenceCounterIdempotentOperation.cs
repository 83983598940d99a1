/*
 * Adds the counter's value after the change to a counter operation, for use when persistence is
 * enabled. CounterEntry fills it with response.Value. The value is written as an Int64 after the
 * base fields and the op code, and read back in the same position.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.DataTypes.IdempotentOperations
{
    class PersistenceCounterIdempotentOperation : CounterIdempotentOperation
    {
        public long Value { get; set; }

        public PersistenceCounterIdempotentOperation(CounterOpCodes opCode, int version, DataTypesOperationBase dataTypeOp, long value, OperationContext context)
            : base(opCode, version, dataTypeOp, context)
        {
            // For example, an increment of 3 on a counter of 10 stores 13 here.
            this.Value = value;
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            this.Value = reader.ReadInt64();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(this.Value);
        }
    }
}
