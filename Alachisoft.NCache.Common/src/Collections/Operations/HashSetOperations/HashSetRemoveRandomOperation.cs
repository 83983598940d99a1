/*
 * Asks a distributed set to remove a random member. It adds no fields, so its stream holds only
 * the base fields, and its kind comes from HashSetOperationBaseType.
 */
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.HashSetOperations
{
    public class HashSetRemoveRandomOperation : HashSetOperationBase
    {
        public HashSetRemoveRandomOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.Set, lockId, lockTimeout)
        {
        }

        public override HashSetOperationType HashSetOperationBaseType
        {
            get { return HashSetOperationType.RemoveRandom; }
        }

        /// <summary>
        /// This override only defers to the base, so the wire form is the base form.
        /// </summary>
        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
        }
    }
}
