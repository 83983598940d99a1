/*
 * Wraps a list operation and its context for the cluster, and tags it with a list opcode.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Common.DataTypes;

namespace Alachisoft.NCache.Caching.Collections.ClusterOperations
{
    /// <summary>A call on a list, sent to the node that holds it.</summary>
    public class ListClusterOperation : ClusterDataTypesOperationBase
    {
        public ListClusterOperation()
        {
        }

        public ListClusterOperation(ListOpCodes opCode, DataTypesOperationBase operation, OperationContext context)
            : base(operation, context)
        {
            // Kept as a byte in the base class, and OpCode casts it back to the list opcode enum.
            _opCode = (byte)opCode;
        }

        public ListOpCodes OpCode => (ListOpCodes)_opCode;
    }
}
