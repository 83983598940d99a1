using System.Collections;
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.DataTypes;

namespace Alachisoft.NCache.Caching.DataTypes.IdempotentOperations
{
    /// <summary>
    /// Collection operation when all elements in a collection object are cleared.
    /// </summary>
    public class ClearCollectionIdempotentOperation : CollectionIdempotentOperation
    {

        /// <summary>
        /// Keys touched by the clear. Not written by this type's Serialize, so it does not travel
        /// with the record.
        /// </summary>
        public ArrayList AffectedKeys { get; set; }

        /// <summary>
        /// The op code is passed in by the caller rather than fixed here, so it must match the code
        /// the replaying entry switches on.
        /// </summary>
        public ClearCollectionIdempotentOperation(CollectionOpCodes opCode, int version, DataTypesOperationBase dataTypeOp, OperationContext context)
            : base(opCode, version, dataTypeOp, context)
        {

        }
    }
}
