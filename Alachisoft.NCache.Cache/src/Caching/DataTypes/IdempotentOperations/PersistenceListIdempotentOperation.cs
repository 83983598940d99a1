/*
 * Adds two pieces of element detail to a list operation: an adjacent element id and a list of
 * removed item ids. Each constructor sets only one of them. With the removed-items constructor,
 * the adjacent id keeps its default of int.MinValue. With the adjacent-id constructor,
 * RemovedItems stays unset. Both fields are always serialized, with the id as an Int32 followed by
 * the list, after the base fields and the op code.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.DataTypes.IdempotentOperations
{
    class PersistenceListIdempotentOperation : ListIdempotentOperation
    {
        public int AdjacentElementId { get { return _adjacentElementId; } }
        public IList<int> RemovedItems { get; set; }

        /// <summary>
        /// int.MinValue is the adjacent id whenever no constructor argument sets it.
        /// </summary>
        private int _adjacentElementId = int.MinValue;
        public PersistenceListIdempotentOperation(ListOpCodes opCode, int version, DataTypesOperationBase dataTypeOp, int adjacentElementId,
                                                                OperationContext context) : base(opCode, version, dataTypeOp, context)
        {
            _adjacentElementId = adjacentElementId;
        }

        public PersistenceListIdempotentOperation(ListOpCodes opCode, int version, DataTypesOperationBase dataTypeOp, IList<int> removedItems, OperationContext context) : base(opCode, version, dataTypeOp, context)
        {
            RemovedItems = removedItems;
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The id is read before the list, matching the order in Serialize.
            _adjacentElementId = reader.ReadInt32();
            this.RemovedItems = SerializationUtility.DeserializeList<int>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(_adjacentElementId);
            SerializationUtility.SerializeList(this.RemovedItems, writer);
        }
    }
}
