/*
 * A counter change request: after the base fields it carries an operation byte and a 64-bit value,
 * in that order.
 */
using System;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.DataTypes.Counter.Operations
{
    /// <summary>
    /// Changes a counter: adds Value to it, subtracts Value from it, or sets it to Value.
    /// </summary>
    public class CounterOperation : CounterOperationBase
    {
        public CounterOperation(string name, string lockId, TimeSpan lockTimeout)
            : base(name, lockId, lockTimeout)
        {
        }

        public enum OpType : byte
        {
            Add = 1,
            Subtract,
            Set,
            Create,
            Delete,
            /// <summary>
            /// Increment has Add's value 1, so both are written as the same byte and read back as
            /// the same value.
            /// </summary>
            Increment = Add,
        }
        public OpType OperationType { get; set; }

        public long Value { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // This must follow Serialize exactly: base fields first, then the type byte, then the
            // value. Any other order misreads the stream.
            OperationType = (OpType)reader.ReadByte();
            Value = reader.ReadInt64();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            writer.Write(Value);
        }
    }
}
