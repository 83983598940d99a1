/*
 * Shared base for queue operations that forwards its constructor arguments to the common base and
 * makes each subclass report its queue operation kind.
 */
using System;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Common.DataTypes;

namespace Alachisoft.NCache.Common.Collections.Operations.QueueOperations
{

    public abstract class QueueOperationBase : DataTypesOperationBase
    {
        /// <summary>
        /// These enqueue codes are inherited by every queue operation, but the dequeue operation
        /// declares its own enum of the same name.
        /// </summary>
        public enum OpType : byte
        {
            Enqueue = 1,
            TryEnqueueMilliSeconds = 2,
            TryEnqueueTimespan = 3,
            EnqueueBulk = 4
        }

        public QueueOperationBase(string name,
        DistributedDataType collectionType,
        string lockId, TimeSpan lockTimeout) :
        base(name, collectionType, lockId, lockTimeout)
        {

        }

        /// <summary>
        /// Each subclass overrides this with a constant kind.
        /// </summary>
        public abstract QueueOperationType QueueOperationBaseType
        {
            get;
        }
    }
}
