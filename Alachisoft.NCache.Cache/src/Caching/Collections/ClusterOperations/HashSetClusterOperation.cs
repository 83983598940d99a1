/*
 * Wraps a hash set operation and its context for the cluster, and tags it with a hash set opcode.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Common.DataTypes;

namespace Alachisoft.NCache.Caching.Collections.ClusterOperations
{
    /// <summary>A call on a hash set, sent to the node that holds it.</summary>
    public class HashSetClusterOperation : ClusterDataTypesOperationBase
    {
        public HashSetClusterOperation()
        {
        }

        public HashSetClusterOperation(HashSetOpCodes opCode, DataTypesOperationBase operation, OperationContext context)
            : base(operation, context)
        {
            // The byte sits in the base field that the other cluster operation types also use, and
            // OpCode casts it back.
            _opCode = (byte)opCode;
        }

        public HashSetOpCodes OpCode => (HashSetOpCodes)_opCode;
    }
}
