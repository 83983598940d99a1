/*
 * Requests a peek on a distributed queue. It adds no fields, so only the base fields are
 * serialized.
 */
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.QueueOperations
{
    public class QueuePeekOperation : QueueOperationBase
    {
        public QueuePeekOperation(string name,
        string lockId,
        TimeSpan lockTimeout) :
        base(name,
        DistributedDataType.Queue,
        lockId, lockTimeout)
        {

        }
        public override QueueOperationType QueueOperationBaseType
        {
            get { return QueueOperationType.Peek; }
        }

        /// <summary>
        /// Both overrides only defer to the base, so the stream layout is the base layout.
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
