/*
 * Requests a range of a distributed list as a start index and a count, both written as 32-bit
 * integers after the base fields.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Collections.Operations.ListOperations
{
    public class ListGetBulkOperation : ListOperationBase
    {
        public ListGetBulkOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.List, lockId, lockTimeout)
        {
        }

        /// <summary>
        /// Index and Count are not checked here, so negative values pass through serialization
        /// unchanged.
        /// </summary>
        public int Index { get; set; }
        public int Count { get; set; }

        public override ListOperationType ListOperationBaseType
        {
            get { return ListOperationType.GetRange; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // Index is read before Count, in the order Serialize writes them.
            Index = reader.ReadInt32();
            Count = reader.ReadInt32();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(Index);
            writer.Write(Count);
        }
    }
}
