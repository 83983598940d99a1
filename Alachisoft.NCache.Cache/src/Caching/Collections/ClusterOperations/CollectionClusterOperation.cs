using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Common.DataTypes;

namespace Alachisoft.NCache.Caching.Collections.ClusterOperations
{
    /// <summary>A call on any collection (clear, count, chunks), sent to the node that holds it.</summary>
    public class CollectionClusterOperation : ClusterDataTypesOperationBase
    {
        public CollectionClusterOperation()
        {
        }

        public CollectionClusterOperation(CollectionOpCodes opCode, DataTypesOperationBase operation, OperationContext context)
            : base(operation, context)
        {
            _opCode = (byte)opCode;
        }

        public CollectionOpCodes OpCode => (CollectionOpCodes)_opCode;
    }
}
