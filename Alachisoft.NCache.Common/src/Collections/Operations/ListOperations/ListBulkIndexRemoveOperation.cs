/*
 * Removes list entries by position. It carries a clustered list of integer indexes, written
 * straight after the base fields with no operation byte and read back with the matching helper.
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
    public class ListBulkIndexRemoveOperation : ListOperationBase
    {
        public ListBulkIndexRemoveOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.List, lockId, lockTimeout)
        {
        }

        /// <summary>
        /// The indexes keep the order the caller gave; nothing here sorts them, removes duplicates
        /// or checks their range.
        /// </summary>
        public ClusteredList<int> Indexes { get; set; }

        public override ListOperationType ListOperationBaseType
        {
            get { return ListOperationType.BulkIndexRemove; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            Indexes = SerializationUtility.DeserializeClusteredList<int>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            SerializationUtility.SerializeClusteredList(Indexes, writer);
        }
    }
}
