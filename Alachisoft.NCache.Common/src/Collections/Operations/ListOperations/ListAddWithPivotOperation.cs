/*
 * Inserts one JSON value into a distributed list next to an existing pivot value. After the base
 * fields it writes the position byte, then the pivot, then the value as objects. Deserialize must
 * read the same three fields in that order.
 */
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.ListOperations
{
    public class ListAddWithPivotOperation : ListOperationBase
    {
        public ListAddWithPivotOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.List, lockId, lockTimeout)
        {

        }

        public ExtendedJsonValueBase Pivot { get; set; }
        public ExtendedJsonValueBase Value { get; set; }

        /// <summary>
        /// InsertAfter is 1 and InsertBefore is 2, and 0 is not a named value.
        /// </summary>
        public enum OpType : byte
        {
            InsertAfter = 1,
            InsertBefore
        }
        public OpType OperationType { get; set; }

        public override ListOperationType ListOperationBaseType
        {
            get { return ListOperationType.AddWithPivot; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (OpType)reader.ReadByte();
            // Pivot is read before Value; since both have the same type, swapping these lines
            // would exchange their roles without any error.
            Pivot = (ExtendedJsonValueBase)reader.ReadObject();
            Value = (ExtendedJsonValueBase)reader.ReadObject();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            writer.WriteObject(Pivot);
            writer.WriteObject(Value);
        }
    }
}
