/*
 * Base of the data type responses, holding the idempotent operation used for replication and a
 * HashVector of dependent keys. Serialize writes the operation first, then the keys, and
 * Deserialize reads them in that order. Subclasses call these first and then handle their own
 * fields.
 */
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Caching.DataTypes.IdempotentOperations;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.DataTypes.Responses
{
    public class DataTypesResponseBase : ICompactSerializable
    {

        public HashVector KeysDependingOnMe { get; set; }

        public IdempotentOperationBase IdempotentOperation { get; set; }

        #region ICompactSerializable

        public virtual void Deserialize(CompactReader reader)
        {
            IdempotentOperation = (IdempotentOperationBase)reader.ReadObject();
            KeysDependingOnMe = (HashVector)reader.ReadObject();
        }

        public virtual void Serialize(CompactWriter writer)
        {
            writer.WriteObject(IdempotentOperation);
            writer.WriteObject(KeysDependingOnMe);
        }
        #endregion
    }
}
