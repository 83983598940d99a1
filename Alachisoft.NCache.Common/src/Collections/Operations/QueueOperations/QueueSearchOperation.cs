/*
 * Searches a distributed queue for one JSON value, written as an object after the base fields and
 * read back with a cast.
 */
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.QueueOperations
{
    public class QueueSearchOperation : QueueOperationBase
    {

        public QueueSearchOperation(string name,
        string lockId,
        TimeSpan lockTimeout) :
        base(name,
        DistributedDataType.Queue,
        lockId, lockTimeout)
        {

        }

        public ExtendedJsonValueBase Item { get; set; }

        public override QueueOperationType QueueOperationBaseType
        {
            get { return QueueOperationType.Search; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The item is the only field after the base ones, so Serialize and Deserialize stay
            // aligned as long as each handles exactly this one object.
            Item = (ExtendedJsonValueBase)reader.ReadObject();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.WriteObject(Item);
        }
    }
}
