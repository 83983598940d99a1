/*
 * Asks whether a distributed set holds one JSON value. The value is written as a self-describing
 * object after the base fields and read back with ReadObject.
 */
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.HashSetOperations
{
    public class HashSetContainsOperation : HashSetOperationBase
    {
        public HashSetContainsOperation(string name, string lockId, TimeSpan lockTimeout) : base(name, DistributedDataType.Set, lockId, lockTimeout)
        {
        }

        public ExtendedJsonValueBase Item { get; set; }

        public override HashSetOperationType HashSetOperationBaseType
        {
            get { return HashSetOperationType.Contains; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // ReadObject returns an object, so the cast fails at run time if the stream holds
            // something that is not an ExtendedJsonValueBase.
            Item = (ExtendedJsonValueBase)reader.ReadObject();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.WriteObject(Item);
        }
    }
}
