/*
 * Adds a set of updated dictionary keys to a dictionary operation. SerializationUtility writes the
 * set after the base fields and the op code, and Deserialize reads it back in the same position.
 * The set is assigned by reference in the constructor, so later changes to the caller's set also
 * show through UpdatedKeys.
 */
using Alachisoft.NCache.Caching.DataTypes.Enums;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.DataTypes.IdempotentOperations
{
    class PersistenceDictionaryIdempotentOperation : DictionaryIdempotentOperation
    {
        public HashSet<string> UpdatedKeys { get; private set; }

        public PersistenceDictionaryIdempotentOperation(DictionaryOpCodes opCode, int version, DataTypesOperationBase dataTypeOp, HashSet<string> updatedKeys, OperationContext context)
            : base(opCode, version, dataTypeOp, context)
        {
            this.UpdatedKeys = updatedKeys;
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The set is read only after the base fields and the op code, matching the order in
            // Serialize.
            UpdatedKeys = SerializationUtility.DeserializeHashSet<string>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            SerializationUtility.SerializeHashSet(UpdatedKeys, writer);
        }
    }
}
