/*
 * Describes a dequeue from a distributed queue in one of four forms chosen by an operation byte.
 * Every field is written for every form: the byte, the item, the millisecond timeout, the TimeSpan
 * timeout and the maximum item count. Deserialize reads them back in exactly that order.
 */
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.QueueOperations
{
    public class QueueDequeueOperation : QueueOperationBase
    {
        public QueueDequeueOperation(string name,
        string lockId,
        TimeSpan lockTimeout) :
        base(name,
        DistributedDataType.Queue,
        lockId, lockTimeout)
        {

        }

        /// <summary>
        /// This nested OpType hides the OpType declared in QueueOperationBase, so inside this class
        /// OpType means the dequeue codes 1 to 4.
        /// </summary>
        public enum OpType : byte
        {
            Dequeue = 1,
            TryDequeueMilliSeconds = 2,
            TryDequeueTimespan = 3,
            DequeueBulk = 4
        }
        public OpType OperationType { get; set; }

        public ExtendedJsonValueBase Item { get; set; }

        public int MillisecondsTimeout { get; set; }
        public TimeSpan Timeout { get; set; }
        public int MaxItems { get; set; }

        public override QueueOperationType QueueOperationBaseType
        {
            get { return QueueOperationType.Dequeue; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (OpType)reader.ReadByte();
            Item = (ExtendedJsonValueBase)reader.ReadObject();
            MillisecondsTimeout = reader.ReadInt32();
            // Timeout goes through WriteObject and ReadObject as a boxed TimeSpan rather than as a
            // fixed-width value, and is unboxed here.
            Timeout = (TimeSpan)reader.ReadObject();
            MaxItems = reader.ReadInt32();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            writer.WriteObject(Item);
            writer.Write(MillisecondsTimeout);
            writer.WriteObject(Timeout);
            writer.Write(MaxItems);
        }
    }
}
