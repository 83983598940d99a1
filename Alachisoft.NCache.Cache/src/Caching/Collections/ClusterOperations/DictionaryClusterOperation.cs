/*
 * Wraps a dictionary operation and its context for sending across the cluster, and tags it with a
 * dictionary opcode.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Common.DataTypes;

namespace Alachisoft.NCache.Caching.Collections.ClusterOperations
{
    /// <summary>A call on a dictionary, sent to the node that holds it.</summary>
    public class DictionaryClusterOperation : ClusterDataTypesOperationBase
    {
        public DictionaryClusterOperation()
        {
        }

        public DictionaryClusterOperation(DictionaryOpCodes opCode, DataTypesOperationBase operation, OperationContext context)
            : base(operation, context)
        {
            // Stored as a byte in the shared base field, and OpCode casts it back to the
            // dictionary enum.
            _opCode = (byte)opCode;
        }

        public DictionaryOpCodes OpCode => (DictionaryOpCodes)_opCode;
    }
}
