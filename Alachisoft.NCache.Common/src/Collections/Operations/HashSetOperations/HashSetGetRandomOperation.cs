/*
 * Requests random members from a distributed set, sending only a 32-bit count after the base
 * fields.
 */
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.HashSetOperations
{
    public class HashSetGetRandomOperation : HashSetOperationBase
    {
        public HashSetGetRandomOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.Set, lockId, lockTimeout)
        {
        }

        /// <summary>
        /// Count is sent as given, and nothing here checks that it is positive.
        /// </summary>
        public int Count { get; set; }

        public override HashSetOperationType HashSetOperationBaseType
        {
            get { return HashSetOperationType.GetRandom; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            Count = reader.ReadInt32();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(Count);
        }
    }
}
