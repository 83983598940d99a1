/*
 * Describes adding one or more JSON values to a distributed queue. After the base fields it writes
 * the operation byte, the clustered list of values, a millisecond timeout and a TimeSpan timeout.
 * Deserialize reads the same four fields in the same order.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations.QueueOperations
{
    public class QueueEnqueueOperation : QueueOperationBase
    {
        public QueueEnqueueOperation(string name,
        string lockId,
        TimeSpan lockTimeout) :
        base(name,
        DistributedDataType.Queue,
        lockId, lockTimeout)
        {

        }

        /// <summary>
        /// OpType here is the enum nested in QueueOperationBase, with codes 1 to 4 for the enqueue
        /// forms.
        /// </summary>
        public OpType OperationType { get; set; }

        public ClusteredList<ExtendedJsonValueBase> Collection { get; set; }
        public int MillisecondsTimeout { get; set; }
        public TimeSpan Timeout { get; set; }

        public override QueueOperationType QueueOperationBaseType
        {
            get { return QueueOperationType.Enqueue; }
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            OperationType = (OpType)reader.ReadByte();
            Collection = SerializationUtility.DeserializeClusteredList<ExtendedJsonValueBase>(reader);
            MillisecondsTimeout = reader.ReadInt32();
            // Timeout is read last as an object and unboxed to TimeSpan, matching WriteObject in
            // Serialize.
            Timeout = (TimeSpan)reader.ReadObject();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write((byte)OperationType);
            SerializationUtility.SerializeClusteredList(Collection, writer);
            writer.Write(MillisecondsTimeout);
            writer.WriteObject(Timeout);
        }
    }
}
