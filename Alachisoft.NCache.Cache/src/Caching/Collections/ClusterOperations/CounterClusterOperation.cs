/*
 * Wraps a counter operation and its context so the cluster can route it, and tags it with a
 * counter opcode.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Common.DataTypes;

namespace Alachisoft.NCache.Caching.Collections.ClusterOperations
{
    /// <summary>A call on a counter, sent to the node that holds it.</summary>
    public class CounterClusterOperation : ClusterDataTypesOperationBase
    {
        public CounterClusterOperation()
        {
        }

        public CounterClusterOperation(CounterOpCodes opCode, DataTypesOperationBase operation, OperationContext context)
            : base(operation, context)
        {
            // The opcode lives in the base class's byte field, and OpCode casts it back.
            _opCode = (byte)opCode;
        }

        public CounterOpCodes OpCode => (CounterOpCodes)_opCode;
    }
}
