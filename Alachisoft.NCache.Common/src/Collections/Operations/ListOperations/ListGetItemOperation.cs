/*
 * Reads one item from a distributed list, either from an end or at an index, chosen by an
 * operation byte. Index is written after the byte even when the byte names an end.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Collections.Operations.ListOperations
{
    public class ListGetItemOperation : ListOperationBase
    {
        public ListGetItemOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.List, lockId, lockTimeout)
        {
        }
        public int Index { get; set; }

        public override ListOperationType ListOperationBaseType
        {
            get { return ListOperationType.Get; }
        }

        /// <summary>
        /// Get and GetFromIndex both equal Index (3), GetHead equals First (1), and GetTail equals
        /// Last (2).
        /// </summary>
        public enum OpType : byte
        {
            First = 1,
            Last,
            Index,
            GetHead = First,
            GetTail = Last,
            GetFromIndex = Index,
            Get = Index,
        }
        public OpType OperationType { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (OpType)reader.ReadByte();
            // Index is always present in the stream, so it is read whatever the operation byte is.
            Index = reader.ReadInt32();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            writer.Write(Index);
        }
    }
}
