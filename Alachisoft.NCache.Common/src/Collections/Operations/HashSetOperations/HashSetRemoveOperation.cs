/*
 * Carries a set of JSON values to remove from a distributed set. Unlike the add operation it has
 * no operation byte, so the set follows the base fields directly. The set is written and read
 * through the custom hash set helpers.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.HashSetOperations
{
    public class HashSetRemoveOperation : HashSetOperationBase
    {
        public HashSetRemoveOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.Set, lockId, lockTimeout)
        {
        }

        public IHashSet<ExtendedJsonValueBase> Collection { get; set; }

        public override HashSetOperationType HashSetOperationBaseType
        {
            get { return HashSetOperationType.Remove; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // No mode byte comes before the set here, and reading one would misalign the stream
            // against Serialize.
            Collection = SerializationUtility.DeserializeCustomHashSet<ExtendedJsonValueBase>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            SerializationUtility.SerializedCustomHashSet<ExtendedJsonValueBase>(Collection, writer);
        }
    }
}
