/*
 * Carries the values read from a collection back to the caller and writes them with the compact
 * serializer as a clustered list. Serialize casts Values to ClusteredList with as, so a list of
 * any other type is handed on as null.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.DataTypes.Responses
{
    public class CollectionGetResponse : ICompactSerializable
    {
        public IList<ExtendedJsonValueBase> Values { get; set; }

        #region ICompactSerializable

        public void Deserialize(CompactReader reader)
        {
            Values = SerializationUtility.DeserializeClusteredList<ExtendedJsonValueBase>(reader);
        }

        public void Serialize(CompactWriter writer)
        {
            var values = this.Values as ClusteredList<ExtendedJsonValueBase>;
            SerializationUtility.SerializeClusteredList(values, writer);
        }
        #endregion
    }
}
