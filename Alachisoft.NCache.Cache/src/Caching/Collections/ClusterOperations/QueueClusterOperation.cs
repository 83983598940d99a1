/*
 * Wraps a queue operation and its context for the cluster, and tags it with a queue opcode.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Common.DataTypes;

namespace Alachisoft.NCache.Caching.Collections.ClusterOperations
{
    /// <summary>A call on a queue, sent to the node that holds it.</summary>
    public class QueueClusterOperation : ClusterDataTypesOperationBase
    {
        public QueueClusterOperation()
        {
        }

        public QueueClusterOperation(QueueOpCodes opCode, DataTypesOperationBase operation, OperationContext context)
            : base(operation, context)
        {
            // The parameterless constructor leaves this byte unset; here it takes the queue
            // opcode, which OpCode casts back.
            _opCode = (byte)opCode;
        }

        public QueueOpCodes OpCode => (QueueOpCodes)_opCode;
    }
}
