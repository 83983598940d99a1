/*
 * Searches a distributed list for one JSON value, sent as a self-describing object after the base
 * fields.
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
    public class ListSearchOperation : ListOperationBase
    {
        public ListSearchOperation(string name, string lockId,
        TimeSpan lockTimeout) : base(name, DistributedDataType.List, lockId, lockTimeout)
        {
        }

        public ExtendedJsonValueBase Item { get; set; }

        public override ListOperationType ListOperationBaseType
        {
            get { return ListOperationType.Search; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The object is cast back to ExtendedJsonValueBase, and a different non-null type in
            // the stream makes the cast throw.
            Item = (ExtendedJsonValueBase)reader.ReadObject();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.WriteObject(Item);
        }
    }
}
