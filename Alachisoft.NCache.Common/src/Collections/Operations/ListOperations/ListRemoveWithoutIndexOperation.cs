/*
 * Removes items from a distributed list by value. A clustered list of JSON values follows the base
 * fields directly, with no operation byte, and is written and read through the matching helpers.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Collections.Operations.ListOperations
{
    public class ListRemoveWithoutIndexOperation : ListOperationBase
    {
        public ListRemoveWithoutIndexOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.List, lockId, lockTimeout)
        {
        }

        public ClusteredList<ExtendedJsonValueBase> Collection { get; set; }

        public override ListOperationType ListOperationBaseType
        {
            get { return ListOperationType.RemoveWithoutIndex; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The values are read right after the base fields; the layout matches the bulk index
            // removal, but with JSON values in place of integers.
            Collection = SerializationUtility.DeserializeClusteredList<ExtendedJsonValueBase>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            SerializationUtility.SerializeClusteredList(Collection, writer);
        }
    }
}
