/*
 * Response types for collection operations. CollectionResponseBase adds a list of JSON values
 * after the fields written by DataTypesResponseBase, and CollectionResponse<T> appends one typed
 * result. Each Deserialize reads in the same order its Serialize writes: base fields, then values,
 * then result.
 */
#region Using

using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.DataTypes.Collection;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

#endregion

namespace Alachisoft.NCache.Caching.DataTypes.Responses
{
    public class CollectionResponse<T> : CollectionResponseBase
    {
        public T Result { get; set; }

        #region ICompactSerializable

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            // The result is read as an object and cast to T, so the stored type must match T.
            Result = (T)reader.ReadObject();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.WriteObject(Result);
        }

        #endregion
    }

    public class CollectionResponseBase : DataTypesResponseBase
    {
        public IList<ExtendedJsonValueBase> Values { get; set; }

        #region ICompactSerializable

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            Values = SerializationUtility.DeserializeClusteredList<ExtendedJsonValueBase>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            // As in CollectionGetResponse, a Values list that is not a ClusteredList is passed on
            // as null.
            SerializationUtility.SerializeClusteredList(Values as ClusteredList<ExtendedJsonValueBase>, writer);
        }

        #endregion
    }
}
