/*
 * Adds a one-byte operation code to the common data type operation fields, written and read after
 * the base fields.
 */
using System;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Collections.Operations
{
    public class CollectionOperation : DataTypesOperationBase
    {
        public CollectionOperation(string name, DistributedDataType type, string lockId, TimeSpan lockTimeout) : base(name, type, lockId, lockTimeout)
        {
        }

        public enum OpType : byte
        {
            Contains = 1,
            Count,
            Clear,
            GetChunk,
            /// <summary>
            /// GetCount shares the value 2 with Count, so after a round trip the two names cannot
            /// be told apart.
            /// </summary>
            GetCount = Count,
        }
        public OpType OperationType { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The byte is cast to OpType without a range check, so 0 or a value above 4 becomes an
            // unnamed member.
            OperationType = (OpType)reader.ReadByte();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
        }
    }
}
