/*
 * Adds an adjacent element id to a queue operation. It is written as an Int32 after the base
 * fields and the op code, and Deserialize reads it back in the same position. The id is only
 * readable through AdjacentElementId, since the field behind it is set only by the constructor and
 * Deserialize.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.DataTypes.IdempotentOperations
{
    class PersistenceQueueIdempotentOperation : QueueIdempotentOperation
    {
        public int AdjacentElementId { get { return _adjacentElementId; } }

        /// <summary>
        /// The constructor overwrites this default of int.MinValue with the given id.
        /// </summary>
        private int _adjacentElementId = int.MinValue;
        public PersistenceQueueIdempotentOperation(QueueOpCodes opCode, int version, DataTypesOperationBase dataTypeOp, int adjacentElementId,
                                                                OperationContext context) : base(opCode, version, dataTypeOp, context)
        {
            _adjacentElementId= adjacentElementId;
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _adjacentElementId = reader.ReadInt32();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(_adjacentElementId);
        }
    }
}
